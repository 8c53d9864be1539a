/*
 * Base type for the media items written out as DICOM objects. It keeps the output path, media
 * type, converted flag, comment and default comment, plus the three UIDs. ToDICOM reads the
 * series, SOP instance and SOP class UIDs back from an already populated DCXOBJ and adds
 * ImageComments only when the comment differs from the default. CreateOutputDICOM returns null and
 * BuildFileName returns an empty string here; subclasses override both to supply the output object
 * and the file name.
 */
using System;
using rzdcxLib;

namespace DICOMCommon
{
    /// <summary>
    /// Holds metadata about the base media item which will be converted to DICOM.
    /// </summary>
    public class BaseMedia : IDicomizable
    {
        private string _FileOutputPath;
        protected MediaTypes _Type;
        protected bool _Converted = false;
        protected string _Comment;
        protected bool _UseUnicode = false;
        protected string _DefaultComment;

        public string OutputPath
        {
            get { return _FileOutputPath; }
            set { _FileOutputPath = value; }
        }

        public MediaTypes Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        public bool Converted
        {
            get { return _Converted; }
            set { _Converted = value; }
        }

        public string Comment
        {
            get { return _Comment; }
            set { _Comment = value; }
        }

        public string DefaultComment
        {
            get { return _DefaultComment; }
            set { _DefaultComment = value; }
        }

        #region DICOMIZERInterfaces.IDicomizable Members

        public string SOPClassUID { get; set; }

        public string SOPInstanceUID { get; set; }

        public string SeriesInstanceUID { get; set; }

        /// <summary>
        /// Each shown override inserts its own payload first and then calls this method, so the
        /// UIDs read back are the ones already present in output.
        /// </summary>
        public virtual void ToDICOM(DCXOBJ output)
        {
            this.SeriesInstanceUID = DCXFunctions.GetElementValueAsString(output,
                (int)DICOM_TAGS_ENUM.SeriesInstanceUID,
                false);

            this.SOPInstanceUID = DCXFunctions.GetElementValueAsString(output,
                (int)DICOM_TAGS_ENUM.SOPInstanceUID,
                false);

            this.SOPClassUID = DCXFunctions.GetElementValueAsString(output,
                (int)DICOM_TAGS_ENUM.SOPClassUID,
                false);

            // The comment is trimmed before it is compared, so a default comment with surrounding
            // spaces still counts as unchanged. FileMedia sets the default to the constructor
            // comment, so no ImageComments is written until Comment is changed.
            if (_Comment != null && _Comment.Trim() != this.DefaultComment)
            {
                DCXFunctions.InsertElement(output,
                    DICOM_TAGS_ENUM.ImageComments,
                    _UseUnicode,
                    _Comment);
            }
        }
        #endregion

        public virtual DCXOBJ CreateOutputDICOM()
        {
            return null;
        }


        public virtual string BuildFileName(int instanceNum, bool createDICOMDIR, bool useLocalArchive)
        {
            return "";
        }
    }
}
