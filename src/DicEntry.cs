/*
 * Parses one dictionary text line into Tag, VR and Name. A blank line, a line starting with '#',
 * or one with fewer than three fields leaves Name as "NotEntry" and Tag and VR null.
 */
using System;

namespace DICOMCommon
{
    public class DicEntry
    {
        public String Tag;
        public String VR;
        public String Name;

        public DicEntry(String FromLine)
        {
            this.Name = "NotEntry";
            if (FromLine == null || FromLine.Trim().Length == 0 || FromLine.Trim()[0] == '#')
                return;

            String[] SplitedLine = FromLine.Split(new string[] { "\t" }, StringSplitOptions.RemoveEmptyEntries);
            // A single piece after the tab split makes it retry on spaces, so "0010,0010 PN
            // PatientName" still yields three fields; any fields past the third are ignored.
            if (SplitedLine.Length == 1) //this.. trying with spaces
                SplitedLine = FromLine.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

            if (SplitedLine.Length < 3)  //this.. tag vr name then comment.. optional
                return;

            this.Tag = SplitedLine[0].Trim();
            this.VR = SplitedLine[1].Trim();
            this.Name = SplitedLine[2].Trim();
        }
    }
}
