/*
 * Fills toolkit DICOM objects with the elements of each kind of output: patient, study, series and
 * instance data, then the content of one picture, a multiframe set of pictures, an MPEG video
 * stream, an attached PDF, a PDF made from report text, or a Basic Text SR document. Each method
 * only adds elements to the DCXOBJ it is given, so a full object comes from calling several of
 * them on the same object; CreateSRReport is the one that makes and returns its own object. Every
 * text element goes through InsertText, and every sequence built here holds a single item.
 * Pictures are decoded with System.Drawing and repacked as 8-bit interleaved RGB. A template
 * file's elements can be copied onto an object, and some of its values are handed back through ref
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using rzdcxLib;

namespace DICOMCommon
{
    /// <summary>
    /// Writes the patient, study, series and instance elements and the media content into the
    /// objects that MediaStudy saves.
    /// </summary>
    public static class DICOMFileWriter
    {
        /// <summary>
        /// Asked when an output file exists; null never asks and overwrites.
        /// </summary>
        public static ObtainOverrideActionFromUser _ObtainOverrideActionFromUser;

        /// <summary>
        /// SOP Class UIDs written by the content methods below; the two transfer syntax constants
        /// are used only by InsertVideo, chosen by the video's format.
        /// </summary>
        private const string SecondaryCaptureSOPClass = "1.2.840.10008.5.1.4.1.1.7";
        private const string MultiframeTrueColorSOPClass = "1.2.840.10008.5.1.4.1.1.7.4";
        private const string EncapsulatedPDFSOPClass = "1.2.840.10008.5.1.4.1.1.104.1";
        private const string BasicTextSRSOPClass = "1.2.840.10008.5.1.4.1.1.88.11";
        private const string VideoPhotographicSOPClass = "1.2.840.10008.5.1.4.1.1.77.1.4.1";
        private const string MPEG2TransferSyntax = "1.2.840.10008.1.2.4.100";
        private const string MPEG4TransferSyntax = "1.2.840.10008.1.2.4.102";

        #region patient, study, series and instance

        /// <summary>
        /// Text is written as DCXFunctions writes it without Unicode (Encoding.Default), so the
        /// character set named is the one of those bytes: UTF-8 (as under Mono) or Latin-1.
        /// </summary>
        public static void InsertPatientsElements(DCXOBJ obj, PatientInfo patient)
        {
            // Code page 65001 is UTF-8; every other default code page gets the Latin-1 term.
            InsertText(obj, DICOM_TAGS_ENUM.SpecificCharacterSet,
                Encoding.Default.CodePage == 65001 ? "ISO_IR 192" : "ISO_IR 100");
            InsertText(obj, DICOM_TAGS_ENUM.PatientName, patient.Patient_Name);
            InsertText(obj, DICOM_TAGS_ENUM.PatientID, patient.Patient_ID);
            // Sex and birth date are inserted even when empty, since InsertText writes empty
            // values too.
            InsertText(obj, DICOM_TAGS_ENUM.PatientSex, patient.PatientSex);
            InsertText(obj, DICOM_TAGS_ENUM.PatientBirthDate, patient.PatientBirthDate);
        }

        /// <summary>
        /// The worklist's procedure and step identifiers go into one Request Attributes item, and
        /// only when the procedure has any.
        /// </summary>
        public static void InsertStudyElements(DCXOBJ obj, ProcedureInfo procedure)
        {
            // These study elements are inserted even when empty; the requested procedure
            // description fills both the Study Description and the Requested Procedure
            // Description.
            InsertText(obj, DICOM_TAGS_ENUM.StudyInstanceUID, procedure.StudyInstanceUID);
            InsertText(obj, DICOM_TAGS_ENUM.StudyDate, procedure.StudyDate);
            InsertText(obj, DICOM_TAGS_ENUM.StudyTime, procedure.StudyTime);
            InsertText(obj, DICOM_TAGS_ENUM.StudyID, procedure.StudyId);
            InsertText(obj, DICOM_TAGS_ENUM.AccessionNumber, procedure.AccNo);
            InsertText(obj, DICOM_TAGS_ENUM.Modality, procedure.Modality);
            InsertText(obj, DICOM_TAGS_ENUM.ReferringPhysicianName, procedure.ReferringPhysiciansName);
            InsertText(obj, DICOM_TAGS_ENUM.StudyDescription, procedure.RequestedProcedureDescription);
            InsertText(obj, DICOM_TAGS_ENUM.RequestedProcedureDescription, procedure.RequestedProcedureDescription);
            // Institution, body part and station are left out entirely when empty, unlike the
            // elements above.
            if (!string.IsNullOrEmpty(procedure.InstitutionName))
                InsertText(obj, DICOM_TAGS_ENUM.InstitutionName, procedure.InstitutionName);
            if (!string.IsNullOrEmpty(procedure.BodyPartExamined))
                InsertText(obj, DICOM_TAGS_ENUM.BodyPartExamined, procedure.BodyPartExamined);
            if (!string.IsNullOrEmpty(procedure.StationName))
                InsertText(obj, DICOM_TAGS_ENUM.StationName, procedure.StationName);
            // Either identifier alone is enough; the item then carries all three values, a missing
            // one as an empty element.
            if (!string.IsNullOrEmpty(procedure.RequestedProcedureID) ||
                !string.IsNullOrEmpty(procedure.ScheduledProcedureStepID))
            {
                DCXOBJ item = new DCXOBJClass();
                InsertText(item, DICOM_TAGS_ENUM.RequestedProcedureID, procedure.RequestedProcedureID);
                InsertText(item, DICOM_TAGS_ENUM.ScheduledProcedureStepID, procedure.ScheduledProcedureStepID);
                InsertText(item, DICOM_TAGS_ENUM.ScheduledProcedureStepDescription, procedure.ScheduledProcedureStepDescription);
                InsertSequence(obj, DICOM_TAGS_ENUM.RequestAttributesSequence, item);
            }
        }

        public static void InsertSeriesElements(DCXOBJ obj, MediaSeries series)
        {
            InsertText(obj, DICOM_TAGS_ENUM.SeriesInstanceUID, series.SeriesInstanceUID);
            InsertText(obj, DICOM_TAGS_ENUM.SeriesNumber, series.SeriesNumber);
            // Manufacturer is present but empty.
            InsertText(obj, DICOM_TAGS_ENUM.Manufacturer, "");
        }

        /// <summary>
        /// Every call makes a new SOP Instance UID; the content date and time are now.
        /// </summary>
        public static void InsertInstanceElements(DCXOBJ obj, int instanceNumber)
        {
            // Read once, so the creation and content stamps agree even across a second or midnight
            // boundary; times are HHmmss, e.g. 20:05:09 becomes 200509.
            DateTime now = DateTime.Now;
            InsertText(obj, DICOM_TAGS_ENUM.InstanceNumber, instanceNumber.ToString());
            // The UID comes from the toolkit at each call, never from a caller value.
            InsertText(obj, DICOM_TAGS_ENUM.SOPInstanceUID, new DCXUIDClass().CreateUID((UID_TYPE)3));
            InsertText(obj, DICOM_TAGS_ENUM.InstanceCreationDate, now.ToString("yyyyMMdd"));
            InsertText(obj, DICOM_TAGS_ENUM.InstanceCreationTime, now.ToString("HHmmss"));
            InsertText(obj, DICOM_TAGS_ENUM.ContentDate, now.ToString("yyyyMMdd"));
            InsertText(obj, DICOM_TAGS_ENUM.ContentTime, now.ToString("HHmmss"));
        }

        #endregion

        #region images

        public static void InsertOneImage(DCXOBJ obj, string path)
        {
            int rows, columns;
            byte[] pixels;
            // The image is disposed before the elements are written; its own size becomes rows and
            // columns, so ToRGB only repacks it.
            using (Image img = Image.FromFile(path))
            {
                rows = img.Height;
                columns = img.Width;
                pixels = ToRGB(img, columns, rows);
            }
            // Passing 0 frames leaves Number of Frames out, as a single-frame object needs.
            InsertText(obj, DICOM_TAGS_ENUM.SOPClassUID, SecondaryCaptureSOPClass);
            InsertImagePixels(obj, rows, columns, 0, pixels);
        }

        /// <summary>
        /// Every file becomes one frame, in the series' order; frames take the first picture's
        /// size, so a picture of another size is scaled to it. The changed comments become the
        /// Image Comments, one line each.
        /// </summary>
        public static void InsertMultiframeImage(DCXOBJ obj, string[] paths, List<string> comments, string folder)
        {
            int rows = 0, columns = 0;
            // All frames go into one stream back to back, each rows × columns × 3 bytes, e.g.
            // three 640×480 pictures give 3 × 921600 bytes.
            MemoryStream frames = new MemoryStream();
            foreach (string path in paths)
            {
                using (Image img = Image.FromFile(path))
                {
                    // True only for the first picture, since every written frame lengthens the
                    // stream; later pictures are stretched to its size without keeping their
                    // aspect ratio.
                    if (frames.Length == 0)
                    {
                        rows = img.Height;
                        columns = img.Width;
                    }
                    byte[] frame = ToRGB(img, columns, rows);
                    frames.Write(frame, 0, frame.Length);
                }
            }
            InsertText(obj, DICOM_TAGS_ENUM.SOPClassUID, MultiframeTrueColorSOPClass);
            // The frame count is the number of paths, one frame written for each.
            InsertImagePixels(obj, rows, columns, paths.Length, frames.ToArray());
            // One second a frame: the frames are pictures, not a motion.
            InsertText(obj, DICOM_TAGS_ENUM.FrameTime, "1000");
            // The pointer names Frame Time as the element that steps from frame to frame.
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.FrameIncrementPointer, (int)DICOM_TAGS_ENUM.FrameTime);
            // Null or empty comments are dropped, so the remaining lines no longer line up with
            // frame numbers; with none left the element is not written.
            List<string> changed = comments.FindAll(c => !string.IsNullOrEmpty(c));
            if (changed.Count > 0)
                InsertText(obj, DICOM_TAGS_ENUM.ImageComments, string.Join("\r\n", changed));
        }

        /// <summary>
        /// The picture drawn on white at the given size, as 8-bit RGB triplets row by row.
        /// </summary>
        private static byte[] ToRGB(Image img, int columns, int rows)
        {
            // Packed without row padding: 3 bytes a pixel, columns × rows pixels.
            byte[] pixels = new byte[rows * columns * 3];
            using (Bitmap bmp = new Bitmap(columns, rows, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // White shows through any transparent part, since the 24-bit bitmap has no
                    // alpha.
                    g.Clear(Color.White);
                    // Drawn scaled to exactly columns × rows, whatever the picture's own size.
                    g.DrawImage(img, 0, 0, columns, rows);
                }
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, columns, rows),
                    ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                // A row can be padded beyond 3 × columns bytes, e.g. 3 columns take 9 bytes in a
                // 12-byte stride; the whole stride is copied, and its absolute value sizes the
                // buffer because a stride can be negative.
                byte[] line = new byte[Math.Abs(data.Stride)];
                for (int y = 0; y < rows; y++)
                {
                    // Each row is addressed from Scan0 by its stride, which also holds for a
                    // negative stride.
                    Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), line, 0, line.Length);
                    // GDI+ keeps blue, green, red
                    for (int x = 0; x < columns; x++)
                    {
                        int o = (y * columns + x) * 3;
                        // Bytes 2, 1 and 0 of each source pixel become red, green and blue.
                        pixels[o] = line[x * 3 + 2];
                        pixels[o + 1] = line[x * 3 + 1];
                        pixels[o + 2] = line[x * 3];
                    }
                }
                bmp.UnlockBits(data);
            }
            return pixels;
        }

        /// <summary>
        /// The Image Pixel module of 8-bit RGB, colour-by-pixel, and the SC Equipment module;
        /// frames 0 for a single-frame object.
        /// </summary>
        private static void InsertImagePixels(DCXOBJ obj, int rows, int columns, int frames, byte[] pixels)
        {
            // WSD and Burned In Annotation NO are written for every picture object, single or
            // multiframe.
            InsertText(obj, DICOM_TAGS_ENUM.ConversionType, "WSD");
            if (frames > 0)
                InsertText(obj, DICOM_TAGS_ENUM.NumberOfFrames, frames.ToString());
            InsertText(obj, DICOM_TAGS_ENUM.BurnedInAnnotation, "NO");
            InsertColourPixelModule(obj, rows, columns, "RGB");
            DCXELM el = new DCXELMClass();
            el.Init((int)DICOM_TAGS_ENUM.PixelData);
            // OB holding the raw interleaved bytes uncompressed, so their length is rows × columns
            // × 3 for each frame.
            el.ValueRepresentation = VR_CODE.VR_CODE_OB;
            el.Value = pixels;
            obj.insertElement(el);
        }

        private static void InsertColourPixelModule(DCXOBJ obj, int rows, int columns, string photometric)
        {
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.SamplesPerPixel, 3);
            InsertText(obj, DICOM_TAGS_ENUM.PhotometricInterpretation, photometric);
            // Planar configuration 0 is colour-by-pixel, the R, G, B order ToRGB produces; samples
            // are 8 bits stored, high bit 7, unsigned.
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.PlanarConfiguration, 0);
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.Rows, rows);
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.Columns, columns);
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.BitsAllocated, 8);
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.BitsStored, 8);
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.HighBit, 7);
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.PixelRepresentation, 0);
        }

        #endregion

        #region video

        /// <summary>
        /// The stream is kept as it is, one fragment of encapsulated pixel data under the
        /// transfer syntax of its format, which saveFile keeps.
        /// </summary>
        public static void InsertVideo(DCXOBJ obj, string path, ENCAPSULATED_VIDEO_PROPS props)
        {
            DCXELM ts = new DCXELMClass();
            ts.Init((int)DICOM_TAGS_ENUM.TransferSyntaxUID);
            // Only the MP2 format maps to the MPEG-2 syntax; every other format is labelled
            // MPEG-4.
            ts.Value = props.VideoFormat == VIDEO_FORMAT.VIDEO_FORMAT_MP2 ? MPEG2TransferSyntax : MPEG4TransferSyntax;
            // Goes into the file meta information rather than the data set, where a transfer
            // syntax is kept.
            obj.FileMetaInfo.insertElement(ts);

            InsertText(obj, DICOM_TAGS_ENUM.SOPClassUID, VideoPhotographicSOPClass);
            InsertText(obj, DICOM_TAGS_ENUM.NumberOfFrames, props.NumberOfFrames.ToString());
            InsertText(obj, DICOM_TAGS_ENUM.FrameTime, props.FrameDurationMiliSec.ToString());
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.FrameIncrementPointer, (int)DICOM_TAGS_ENUM.FrameTime);
            // Written only when both parts are positive, with the Y value first.
            if (props.PixelAspectRatioX > 0 && props.PixelAspectRatioY > 0)
                InsertText(obj, DICOM_TAGS_ENUM.PixelAspectRatio, props.PixelAspectRatioY + "\\" + props.PixelAspectRatioX);
            // 01 marks the data as lossy compressed.
            InsertText(obj, DICOM_TAGS_ENUM.LossyImageCompression, "01");
            // Names the stream's YBR 4:2:0 interpretation and its size; the pixel bytes themselves
            // stay compressed as the file holds them.
            InsertColourPixelModule(obj, props.Height, props.width, "YBR_PARTIAL_420");

            DCXELM el = new DCXELMClass();
            el.Init((int)DICOM_TAGS_ENUM.PixelData);
            el.ValueRepresentation = VR_CODE.VR_CODE_OB;
            // The whole file is read from offset 0; the length passed is half its byte count
            // rounded up, e.g. a 1001-byte file gives 501.
            el.SetValueFromFile(path, 0, (int)((new FileInfo(path).Length + 1) / 2));
            obj.insertElement(el);
        }

        #endregion

        #region documents and reports

        public static void InsertPDF(DCXOBJ obj, string path)
        {
            // The PDF is not parsed; only its file name and bytes are used.
            InsertText(obj, DICOM_TAGS_ENUM.SOPClassUID, EncapsulatedPDFSOPClass);
            InsertText(obj, DICOM_TAGS_ENUM.ConversionType, "WSD");
            // YES for documents, against NO for pictures.
            InsertText(obj, DICOM_TAGS_ENUM.BurnedInAnnotation, "YES");
            // The file name without extension, e.g. scan.pdf gives scan; CreatePDFReport writes
            // its own title after this.
            InsertText(obj, DICOM_TAGS_ENUM.DocumentTitle, Path.GetFileNameWithoutExtension(path));
            // Inserted as a sequence with no items.
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.ConceptNameCodeSequence, new DCXOBJIteratorClass());
            InsertText(obj, DICOM_TAGS_ENUM.MIMETypeOfEncapsulatedDocument, "application/pdf");
            DCXELM el = new DCXELMClass();
            el.Init((int)DICOM_TAGS_ENUM.EncapsulatedDocument);
            // The same whole-file read as InsertVideo, with no value representation set here.
            el.SetValueFromFile(path, 0, (int)((new FileInfo(path).Length + 1) / 2));
            obj.insertElement(el);
        }

        /// <summary>
        /// The title and the text on A4 pages in the standard Helvetica, written to folder/tmp.pdf
        /// and embedded as an attached PDF. Characters outside Latin-1 print as '?'.
        /// </summary>
        public static void CreatePDFReport(DCXOBJ obj, string title, string text, string folder)
        {
            const int linesPerPage = 60, charsPerLine = 95;
            List<string> lines = new List<string>();
            // Line breaks split paragraphs and null text counts as empty; every paragraph gives at
            // least one line, so an empty one stays a blank line and there is always at least one
            // page.
            foreach (string paragraph in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string rest = paragraph;
                do
                {
                    int cut = Math.Min(rest.Length, charsPerLine);
                    // Example: in a 100-character paragraph whose last space before position 95 is
                    // at 90, the first line gets 90 characters and the 9 after the trimmed space
                    // form the next; a run with no space is cut hard at 95, and a space at
                    // position 0 is not used as a break.
                    if (cut < rest.Length && rest.LastIndexOf(' ', cut) > 0)
                        cut = rest.LastIndexOf(' ', cut);
                    lines.Add(rest.Substring(0, cut));
                    rest = rest.Substring(cut).TrimStart(' ');
                } while (rest.Length > 0);
            }
            // Rounded up: 130 lines make 3 pages, 60 lines make 1.
            int pages = (lines.Count + linesPerPage - 1) / linesPerPage;

            // Objects: 1 catalog, 2 page tree, 3 font, then a page and its content per page.
            List<string> objects = new List<string>();
            // Page p is object 4 + 2p and its content stream 5 + 2p, so two pages give Kids 4 0 R
            // 6 0 R.
            string kids = "";
            for (int p = 0; p < pages; p++)
                kids += (4 + 2 * p) + " 0 R ";
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pages + " >>");
            // Object 3, referenced as F1 by every page.
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int p = 0; p < pages; p++)
            {
                // The title is set at 16 points from (50, 800) with 13 points of leading; only
                // page 1 shows it, other pages show an empty string.
                StringBuilder content = new StringBuilder("BT /F1 16 Tf 50 800 Td 13 TL (");
                // T* T* leaves a blank line under the title, and each body line uses the '
                // operator, which moves to the next line before showing.
                content.Append(p == 0 ? PDFString(title ?? "") : "").Append(") Tj /F1 10 Tf T* T*");
                for (int i = p * linesPerPage; i < Math.Min(lines.Count, (p + 1) * linesPerPage); i++)
                    content.Append(" (").Append(PDFString(lines[i])).Append(") '");
                content.Append(" ET");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents "
                    + (5 + 2 * p) + " 0 R >>");
                // The length is a character count, equal to the byte count only because each
                // character is later written as one byte.
                objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            }

            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // Taken before the object is appended, so object i + 1 starts at offsets[i].
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // Object 0 is listed as free, then each object gets a 20-byte entry with its offset
            // padded to ten digits, e.g. 9 becomes 0000000009.
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n")
                .Append(xref).Append("\n%%EOF\n");

            // One byte a character, so the offsets above are byte offsets.
            byte[] bytes = new byte[pdf.Length];
            for (int i = 0; i < pdf.Length; i++)
                bytes[i] = pdf[i] < 256 ? (byte)pdf[i] : (byte)'?';
            // Every call writes the same tmp.pdf in the folder, overwriting the previous one.
            string pdfPath = Path.Combine(folder, "tmp.pdf");
            File.WriteAllBytes(pdfPath, bytes);
            InsertPDF(obj, pdfPath);
            // Written after InsertPDF, which titled the document tmp from the file name; a null
            // title gives an empty one.
            InsertText(obj, DICOM_TAGS_ENUM.DocumentTitle, title ?? "");
        }

        private static string PDFString(string s)
        {
            // Backslashes are escaped first, so those added for parentheses are not doubled; a(b)
            // becomes a\(b\), and tabs become spaces.
            return s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\t", " ");
        }

        /// <summary>
        /// A Basic Text SR document: the title is the root container's concept name, the text one
        /// TEXT item in it.
        /// </summary>
        public static DCXOBJ CreateSRReport(string text, string title)
        {
            // A new object; patient, study, series and instance elements are not added here.
            DCXOBJ obj = new DCXOBJClass();
            InsertText(obj, DICOM_TAGS_ENUM.SOPClassUID, BasicTextSRSOPClass);
            InsertText(obj, DICOM_TAGS_ENUM.Modality, "SR");
            InsertText(obj, DICOM_TAGS_ENUM.ValueType, "CONTAINER");
            InsertSequence(obj, DICOM_TAGS_ENUM.ConceptNameCodeSequence,
                Code("18748-4", "LN", string.IsNullOrEmpty(title) ? "Diagnostic imaging report" : title));
            InsertText(obj, DICOM_TAGS_ENUM.ContinuityOfContent, "SEPARATE");
            InsertText(obj, DICOM_TAGS_ENUM.CompletionFlag, "COMPLETE");
            InsertText(obj, DICOM_TAGS_ENUM.VerificationFlag, "UNVERIFIED");
            // Both sequences are inserted with no items.
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.ReferencedPerformedProcedureStepSequence, new DCXOBJIteratorClass());
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.PerformedProcedureCodeSequence, new DCXOBJIteratorClass());

            DCXOBJ item = new DCXOBJClass();
            InsertText(item, DICOM_TAGS_ENUM.RelationshipType, "CONTAINS");
            InsertText(item, DICOM_TAGS_ENUM.ValueType, "TEXT");
            // The single TEXT item becomes the one entry of the root's Content Sequence; null text
            // is written as empty.
            InsertSequence(item, DICOM_TAGS_ENUM.ConceptNameCodeSequence, Code("121071", "DCM", "Finding"));
            InsertText(item, DICOM_TAGS_ENUM.TextValue, text ?? "");
            InsertSequence(obj, DICOM_TAGS_ENUM.ContentSequence, item);
            return obj;
        }

        private static DCXOBJ Code(string value, string scheme, string meaning)
        {
            // Value, scheme and meaning, each written through InsertText.
            DCXOBJ code = new DCXOBJClass();
            InsertText(code, DICOM_TAGS_ENUM.CodeValue, value);
            InsertText(code, DICOM_TAGS_ENUM.CodingSchemeDesignator, scheme);
            InsertText(code, DICOM_TAGS_ENUM.CodeMeaning, meaning);
            return code;
        }

        #endregion

        #region templates

        /// <summary>
        /// The template's elements replace the object's, except the UIDs that name the study,
        /// series and instance, which BaseMedia has already read back. Missing values hand back
        /// "".
        /// </summary>
        public static void InsertTemplate(DCXOBJ obj, string templatePath, ref string modality, ref string institutionName, ref string bodyPart, ref string requestedProcedureDescription)
        {
            // With no path or no such file nothing is inserted, and the ref values keep what the
            // caller passed.
            if (string.IsNullOrEmpty(templatePath) || !File.Exists(templatePath))
                return;
            DCXOBJ template = new DCXOBJClass();
            template.openFile(templatePath);
            DCXELMIterator it = template.iterator();
            for (; !it.AtEnd(); it.Next())
            {
                DCXELM el = it.Get();
                // SOP class, SOP instance, study and series UIDs are skipped; every other element
                // of the template is inserted into the object.
                if (el.Tag != (int)DICOM_TAGS_ENUM.SOPClassUID && el.Tag != (int)DICOM_TAGS_ENUM.SOPInstanceUID &&
                    el.Tag != (int)DICOM_TAGS_ENUM.StudyInstanceUID && el.Tag != (int)DICOM_TAGS_ENUM.SeriesInstanceUID)
                    obj.insertElement(el);
            }
            // The character set is read without Unicode decoding; if it contains 192, as ISO_IR
            // 192 does, the four values below are decoded as Unicode.
            bool unicode = DCXFunctions.GetElementValueAsString(template, (int)DICOM_TAGS_ENUM.SpecificCharacterSet, false).Contains("192");
            modality = DCXFunctions.GetElementValueAsString(template, (int)DICOM_TAGS_ENUM.Modality, unicode);
            institutionName = DCXFunctions.GetElementValueAsString(template, (int)DICOM_TAGS_ENUM.InstitutionName, unicode);
            bodyPart = DCXFunctions.GetElementValueAsString(template, (int)DICOM_TAGS_ENUM.BodyPartExamined, unicode);
            requestedProcedureDescription = DCXFunctions.GetElementValueAsString(template,
                (int)DICOM_TAGS_ENUM.RequestedProcedureDescription, unicode);
        }

        #endregion

        /// <summary>
        /// An empty value still inserts the element, as type 2 elements need.
        /// </summary>
        private static void InsertText(DCXOBJ obj, DICOM_TAGS_ENUM tag, string value)
        {
            // Null is written as an empty value, so the element is present either way.
            DCXFunctions.InsertElement(obj, tag, false, value ?? "");
        }

        private static void InsertSequence(DCXOBJ obj, DICOM_TAGS_ENUM tag, DCXOBJ item)
        {
            // Every sequence built here gets exactly one item.
            DCXOBJIterator items = new DCXOBJIteratorClass();
            items.Insert(item);
            DCXFunctions.InsertElement(obj, tag, items);
        }
    }
}
