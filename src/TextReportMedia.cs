/*
 * Report made from text, not from a file, written as a PDF report or a structured report depending
 * on MyFormat, which MediaStudy sets. For SR the content is built into the object when it is
 * created. For PDF an empty object is created and the report is inserted during ToDICOM.
 */
using rzdcxLib;
using System.IO;

namespace DICOMCommon
{
    public class TextReportMedia : BaseMedia
    {
        private ReportFormat _MyFormat;
        private string _ReportText;
        private string _ReportTitle;

        public ReportFormat MyFormat
        {
            get { return _MyFormat; }
            set { _MyFormat = value; }
        }

        public string ReportText
        {
            get { return _ReportText; }
            set { _ReportText = value; }
        }

        public string ReportTitle
        {
            get { return _ReportTitle; }
            set { _ReportTitle = value; }
        }

        public TextReportMedia(string reportText, bool useUnicode)
        {
            // No comment is set, so BaseMedia never adds ImageComments for a report.
            _UseUnicode = useUnicode;
            _Type = MediaTypes.TextReport;
            _ReportText = reportText;
        }

        public override void ToDICOM(DCXOBJ output)
        {
            if (_MyFormat == ReportFormat.PDF)
            {
                // OutputPath is the series folder at this point, because MediaStudy sets it before
                // calling ToDICOM.
                DICOMFileWriter.CreatePDFReport(output, _ReportTitle, _ReportText, this.OutputPath);
            }
            base.ToDICOM(output);
        }

        public override DCXOBJ CreateOutputDICOM()
        {
            if (_MyFormat == ReportFormat.PDF)
                return new DCXOBJClass();
            else
                return DICOMFileWriter.CreateSRReport(_ReportText, this.ReportTitle);
        }

        /// <summary>
        /// instanceNum is not used. DICOMDIR mode gives REPORT, local archive mode gives the SOP
        /// instance UID plus .dcm, and otherwise the name is REPORT.dcm for PDF format or
        /// BasicTextSR.dcm for SR.
        /// </summary>
        public override string BuildFileName(int instanceNum, bool createDICOMDIR, bool useLocalArchive)
        {
            string output = OutputPath + System.IO.Path.DirectorySeparatorChar;

            if (createDICOMDIR)
                output += "REPORT";
            else if (useLocalArchive)
                output += SOPInstanceUID + ".dcm";
            else
                output += (_MyFormat == ReportFormat.PDF) ? "REPORT.dcm" : "BasicTextSR.dcm";

            return output;
        }

    }
}
