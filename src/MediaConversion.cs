/*
 * Carries conversion settings and picks a media wrapper for an input file by its extension.
 */
using System;
using System.IO;
using DICOMIZERInterfaces;

namespace DICOMCommon
{
    public class ConversionParameters
    {
        public ConversionAction conversionAction;
        public ConversionFormat convFormat;
        public string outputFolder;
        public bool isMultiframe;
        public int compressionQuality;
        public bool useTemplate;
        public string templatePath;
        public string imageTemplatePath;
        public string PDFTemplatePath;
        public string videoTemplatePath;
        public string SRTemplatePath;
        public string reportTitle;
        public ReportFormat repFormat;
        public bool useLocalArchive;
        public bool useUnicode;
    }

    public static class MediaFactory
    {
        /// <summary>
        /// The extension is taken without its dot and upper-cased, so "scan.jpg" gives "JPG". Image
        /// types are checked first, then video, then any extension containing PDF; anything else
        /// returns null.
        /// </summary>
        public static BaseMedia CreateFromFile(string filename, bool UseUnicode)
        {
            FileInfo fi = new FileInfo(filename);
            string extension = fi.Extension.Replace(".", "").ToUpper();
            if (DCXFunctions.IsFileImage(extension)) { return new ImageMedia(filename, extension, "Attached Image", UseUnicode); }
            if (DCXFunctions.IsFileVideo(extension)) { return new VideoMedia(filename, extension, UseUnicode); }
            if (extension.Contains("PDF")) { return new PDFMedia(filename, extension, UseUnicode); }
            return null;
        }
    }
}
