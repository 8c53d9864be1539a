/*
 * Media item backed by a file path and extension. The constructor stores the given comment as both
 * the current and the default comment. CreateOutputDICOM supplies a fresh DCXOBJ, and
 * BuildFileName derives a file name under OutputPath.
 */
using rzdcxLib;
using System.IO;

namespace DICOMCommon
{
    public class FileMedia : BaseMedia
    {
        protected string _Extension;
        protected string _Path = "";
        public string Extension
        {
            get { return _Extension; }
            set { _Extension = value; }
        }

        public string Path
        {
            get { return _Path; }
            set { _Path = value; }
        }

        public FileMedia(string filePath, string ext, string comment, bool useUnicode)
        {
            _Path = filePath;
            _Extension = ext;
            _Comment = comment;
            _DefaultComment = comment;
            _UseUnicode = useUnicode;
        }

        public override DCXOBJ CreateOutputDICOM()
        {
            return new DCXOBJClass();
        }

        /// <summary>
        /// Names are chosen in priority order. DICOMDIR mode gives IMG plus the instance number
        /// padded to five digits, with no extension, so instance 7 becomes IMG00007. Local archive
        /// mode gives the SOP instance UID plus .dcm; that UID is filled only after ToDICOM has
        /// run. Otherwise .dcm is appended to the source name, so scan.jpg becomes scan.jpg.dcm.
        /// </summary>
        public override string BuildFileName(int instanceNum, bool createDICOMDIR, bool useLocalArchive)
        {
            FileInfo myInfo = new FileInfo(this._Path);
            string output = OutputPath + System.IO.Path.DirectorySeparatorChar;

            if (createDICOMDIR)
                output += "IMG" + instanceNum.ToString("00000");
            else if (useLocalArchive)
                output += SOPInstanceUID + ".dcm";
            else
                output += myInfo.Name + ".dcm";

            return output;
        }
    }
}
