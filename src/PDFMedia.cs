/*
 * PDF file media with the fixed default comment "Attached PDF". ToDICOM inserts the PDF before the
 * base class adds the UIDs and the comment.
 */
using rzdcxLib;

namespace DICOMCommon
{
    public class PDFMedia : FileMedia
    {
        public PDFMedia(string filePath, string ext, bool useUnicode)
            : base(filePath, ext, "Attached PDF", useUnicode)
        {
            _Type = MediaTypes.PDF;
        }

        public override void ToDICOM(DCXOBJ output)
        {
            DICOMFileWriter.InsertPDF(output, this._Path);
            base.ToDICOM(output);
        }
    }
}
