/*
 * Image file media that records the picture's width and height as strings when it is constructed.
 * On conversion it inserts the image into the output before the base class copies the UIDs and the
 * comment.
 */
using System;
using rzdcxLib;
using System.Drawing;
using System.IO;

namespace DICOMCommon
{
    public class ImageMedia : FileMedia
    {
        private string _Columns;
        private string _Rows;
        private ConversionFormat _ConversionFormat;

        public string Columns
        {
            get { return _Columns; }
            set { _Columns = value; }
        }

        public string Rows
        {
            get { return _Rows; }
            set { _Rows = value; }
        }

        public ConversionFormat MyConversionFormat
        {
            get { return _ConversionFormat; }
            set { _ConversionFormat = value; }
        }

        public ImageMedia(string filePath, string ext, string comment, bool useUnicode)
            : base(filePath, ext, comment, useUnicode)
        {
            _Type = MediaTypes.Image;
            // The file is opened read-only, and the image is loaded without embedded color
            // management or image data validation, only to read its dimensions; both streams are
            // disposed straight away.
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    using (Image img = Image.FromStream(fs, false, false))
                    {
                        // PhysicalDimension is used when it is positive; otherwise the pixel Width
                        // or Height is used instead. Rows follow the same rule.
                        if (img.PhysicalDimension.Width > 0)
                            _Columns = img.PhysicalDimension.Width.ToString();
                        else
                            _Columns = img.Width.ToString();

                        if (img.PhysicalDimension.Height > 0)
                            _Rows = img.PhysicalDimension.Height.ToString();
                        else
                            _Rows = img.Height.ToString();
                    }
                }
            }
            catch (Exception)
            {
                // Any failure to open or decode the file leaves the size as "0" by "0" instead of
                // failing construction.
                _Columns = "0";
                _Rows = "0";
            }
        }

        public override void ToDICOM(DCXOBJ output)
        {
            // The image goes in first, so the base call reads the UIDs from an object that already
            // holds the image.
            DICOMFileWriter.InsertOneImage(output, _Path);
            base.ToDICOM(output);
        }
    }
}
