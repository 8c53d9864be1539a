/*
 * Each test runs a ManualProcedure through PrepareStudy and WriteDICOMFiles, then reads every
 * output back with dcmtk and checks tags, file layout, counts and ProcedureInfo. Every test gets
 * its own temporary folder: the constructor creates its input subfolder and Dispose deletes the
 * whole tree. NewProcedure writes real input files (pictures, a PDF, a tiny MPEG stream) and adds
 * a report, and Parameters points the output at the shared out folder. The tests also read and set
 * static state: GlobalObjects.CurrentProcedure, GlobalObjects.ViewerOnly and the DICOMFileWriter
 * override prompt hook.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DICOMCommon;
using rzdcxLib;
using Xunit;

namespace DICOMCommon.Tests
{
    /// <summary>
    /// A procedure's media converted as a host does it, then DICOMDIR and CD folders;
    /// every file written is read back by dcmtk.
    /// </summary>
    public class ConversionTests : IDisposable
    {
        /// <summary>
        /// SOP Class UIDs expected in (0008,0016), one per kind of output, named so the expected
        /// arrays read by kind.
        /// </summary>
        const string SC = "1.2.840.10008.5.1.4.1.1.7", PDF = "1.2.840.10008.5.1.4.1.1.104.1",
            SR = "1.2.840.10008.5.1.4.1.1.88.11", Video = "1.2.840.10008.5.1.4.1.1.77.1.4.1";
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder and no output
        /// from another test can trigger the overwrite prompt.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "conv" + Guid.NewGuid().ToString("N"));

        public ConversionTests()
        {
            // Only the input folder is made here; the test does not create the out folder named by
            // Parameters.
            Directory.CreateDirectory(Path.Combine(_dir, "in"));
        }

        public void Dispose()
        {
            // The hook is static, so it is reset before anything that could throw; otherwise a
            // hook set by Convert_AgainAsksBeforeOverwriting would answer prompts in later tests.
            DICOMFileWriter._ObtainOverrideActionFromUser = null;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The three cases cover the three output layouts: plain file names, local archive folders
        /// named by UIDs, and the DICOMDIR tree (checked only without archive).
        /// </summary>
        [Theory]
        [InlineData(ConversionAction.Convert, false)]
        [InlineData(ConversionAction.Convert, true)]
        [InlineData(ConversionAction.CreateDICOMDIR, false)]
        public void Convert_WritesEveryMediaInTheLayout(ConversionAction action, bool archive)
        {
            // With video the media are a.jpg, b.png, c.pdf and d.mpg, and the report comes last;
            // the comment is set on index 1, the PNG, after it was added.
            ManualProcedure procedure = NewProcedure("P1", true);
            ((FileMedia)procedure.GetAllTakenFiles()[1]).Comment = "changed";
            ProcedureInfo info = procedure.GetProcedureInfo();
            GlobalObjects.CurrentProcedure = procedure;
            // The callback's values are collected and must be exactly 1, 2, 3.
            List<int> progress = new List<int>();

            MediaStudy study = procedure.PrepareStudy(Parameters(action, archive, ReportFormat.SR), p => progress.Add(p));
            study.WriteDICOMFiles();

            Assert.Equal(new[] { 1, 2, 3 }, progress);
            // Five instances: four media plus the SR report.
            Assert.Equal(5, info.NumOfImages);
            Assert.Equal(4, info.NumOfSeries); // the PDF report series is empty
            Assert.Equal(5, procedure.GetFilesToSend().Length);
            // Joined with "/" rather than Path.Combine, so the expected path only matches if the
            // writer joins the same way.
            string root = Path.Combine(_dir, "out") + (archive ? "/" + info.StudyInstanceUID : "");
            Assert.Equal(root, info.OutputPath);
            // These three arrays are indexed like GetAllConvertedInstances: jpg, png, pdf, mpg,
            // then the report.
            string[] expectedClass = { SC, SC, PDF, Video, SR };
            string[] dicomdirName = { "SE001/IMG00001", "SE001/IMG00002", "SE004/IMG00001", "SE005/IMG00001", "SE002/REPORT" };
            string[] plainName = { "a.jpg.dcm", "b.png.dcm", "c.pdf.dcm", "d.mpg.dcm", "BasicTextSR.dcm" };
            List<BaseMedia> media = procedure.GetAllConvertedInstances();
            for (int i = 0; i < 5; i++)
            {
                BaseMedia m = media[i];
                // In the DICOMDIR layout the PDF is SE004/IMG00001, which matches its series
                // number 4 below; in archive mode the path is the series UID folder plus SOP UID;
                // otherwise it is the input name plus .dcm, and the report is BasicTextSR.dcm.
                string expected = action == ConversionAction.CreateDICOMDIR ? root + "/PT001/ST001/" + dicomdirName[i] :
                    archive ? root + "/" + m.SeriesInstanceUID + "/" + m.SOPInstanceUID + ".dcm" : root + "/" + plainName[i];
                Assert.Equal(expected, m.OutputPath);
                string dump = Dcmtk.Dump(m.OutputPath);
                Assert.Equal("Doe^Jane", Dcmtk.Value(dump, "0010,0010"));
                Assert.Equal("P1", Dcmtk.Value(dump, "0010,0020"));
                Assert.Equal(info.StudyInstanceUID, Dcmtk.Value(dump, "0020,000d"));
                Assert.Equal(m.SeriesInstanceUID, Dcmtk.Value(dump, "0020,000e"));
                Assert.Equal(m.SOPInstanceUID, Dcmtk.Value(dump, "0008,0018"));
                Assert.Equal(expectedClass[i], Dcmtk.Value(dump, "0008,0016"));
                // Only the PNG carries Image Comments; for every other file the expected value is
                // null.
                Assert.Equal(i == 1 ? "changed" : null, Dcmtk.Value(dump, "0020,4000"));
                // Series numbers: both pictures share 1, the SR report is 2, the PDF 4 and the
                // video 5; no file carries 3.
                Assert.Equal(new[] { "1", "1", "4", "5", "2" }[i], Dcmtk.Value(dump, "0020,0011"));
            }
            // Rows of the PNG instance must be 4, the height Picture gave it.
            Assert.Equal("4", Dcmtk.Value(Dcmtk.Dump(media[1].OutputPath), "0028,0010"));
            // Converting the JPEG instance to an image checks that dcmtk can decode its pixel data
            // as well as its header.
            Dcmtk.Run("dcm2pnm", media[0].OutputPath, Path.Combine(_dir, "a.ppm"));
            string video = Dcmtk.Dump(media[3].OutputPath);
            // The video's transfer syntax is read from the file meta group (0002).
            Assert.Contains("1.2.840.10008.1.2.4.100", Dcmtk.Value(video, "0002,0010"));
            // Number of Frames 25 and Frame Time 40 are the values given to SetVideoProperties in
            // NewProcedure.
            Assert.Equal("25", Dcmtk.Value(video, "0028,0008"));
            Assert.Equal("40", Dcmtk.Value(video, "0018,1063"));
            string report = Dcmtk.Dump(media[4].OutputPath);
            Assert.Equal("SR", Dcmtk.Value(report, "0008,0060"));
            // dcmtk prints values in brackets, so these find the title and the report text as
            // whole values.
            Assert.Contains("[Findings title]", report);
            Assert.Contains("[The report text]", report);
        }

        [Fact]
        public void Convert_MultiframeWithPDFReportAndTemplates()
        {
            // Without video only the JPEG (8x6) and the PNG (5x4) are added, so the multiframe has
            // two frames.
            ManualProcedure procedure = NewProcedure("P2", false);
            ((FileMedia)procedure.GetAllTakenFiles()[1]).Comment = "second";
            // The general template sets OT and an institution; the image template sets only XC.
            string general = Template("general.dcm", "OT", "Template Hospital");
            string images = Template("images.dcm", "XC", null);
            ConversionParameters parameters = Parameters(ConversionAction.Convert, false, ReportFormat.PDF);
            parameters.isMultiframe = true;
            parameters.useTemplate = true;
            parameters.templatePath = general;
            parameters.imageTemplatePath = images;
            // The SR template path does not exist; with PDF reports the conversion is still
            // expected to succeed.
            parameters.SRTemplatePath = Path.Combine(_dir, "missing.dcm");

            procedure.PrepareStudy(parameters, null).WriteDICOMFiles();

            string[] files = procedure.GetFilesToSend();
            Assert.Equal(2, files.Length); // the multiframe object and the report
            Assert.Equal(2, procedure.GetProcedureInfo().NumOfImages);
            string frames = Dcmtk.Dump(files[0]);
            Assert.Equal("1.2.840.10008.5.1.4.1.1.7.4", Dcmtk.Value(frames, "0008,0016"));
            Assert.Equal("2", Dcmtk.Value(frames, "0028,0008"));
            // Rows 6 is the JPEG's height, not the PNG's 4.
            Assert.Equal("6", Dcmtk.Value(frames, "0028,0010"));
            // The second picture's comment reaches the multiframe object's Image Comments.
            Assert.Equal("second", Dcmtk.Value(frames, "0020,4000"));
            // The image template's XC applies to images while the institution still comes from the
            // general template, since the image template sets none.
            Assert.Equal("XC", Dcmtk.Value(frames, "0008,0060"));
            Assert.Equal("Template Hospital", Dcmtk.Value(frames, "0008,0080"));
            // +Fa makes dcm2pnm write every frame, so both frames must decode.
            Dcmtk.Run("dcm2pnm", "+Fa", files[0], Path.Combine(_dir, "frame"));
            // The template's institution also reaches ProcedureInfo.
            Assert.Equal("Template Hospital", procedure.GetProcedureInfo().InstitutionName);

            string report = Dcmtk.Dump(files[1]);
            Assert.Equal(PDF, Dcmtk.Value(report, "0008,0016"));
            // The PDF report takes OT from the general template, not XC from the image template.
            Assert.Equal("OT", Dcmtk.Value(report, "0008,0060"));
            Assert.Equal("Findings title", Dcmtk.Value(report, "0042,0010"));
            // A temporary tmp.pdf in the output folder must not be left behind after embedding.
            Assert.False(File.Exists(Path.Combine(_dir, "out", "tmp.pdf")));
            string pdfOut = Path.Combine(_dir, "report.pdf");
            Dcmtk.Run("dcm2pdf", files[1], pdfOut);
            // The extracted PDF is generated from the report text (c.pdf is not in this
            // procedure): version header, Helvetica font, and the text shown with the PDF '
            // operator.
            string pdf = File.ReadAllText(pdfOut);
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.Contains("/BaseFont /Helvetica", pdf);
            Assert.Contains("(The report text) '", pdf);
        }

        [Fact]
        public void Convert_AgainAsksBeforeOverwriting()
        {
            ManualProcedure procedure = NewProcedure("P3", false);
            ConversionParameters parameters = Parameters(ConversionAction.Convert, false, ReportFormat.SR);
            // The first run fills the out folder, so every file of the second run already exists.
            procedure.PrepareStudy(parameters, null).WriteDICOMFiles();
            string first = Path.Combine(_dir, "out", "a.jpg.dcm");
            string before = Dcmtk.Value(Dcmtk.Dump(first), "0008,0018");
            List<string> asked = new List<string>();
            // a.jpg.dcm is answered No and b.png.dcm YesToAll; the report file is never asked
            // about, so only two prompts are expected.
            Queue<OverrideAction> answers = new Queue<OverrideAction>(new[] { OverrideAction.No, OverrideAction.YesToAll });
            DICOMFileWriter._ObtainOverrideActionFromUser = f => { asked.Add(Path.GetFileName(f)); return answers.Dequeue(); };

            procedure.PrepareStudy(parameters, null).WriteDICOMFiles();

            Assert.Equal(new[] { "a.jpg.dcm", "b.png.dcm" }, asked);
            // a.jpg.dcm was skipped and keeps the old SOP Instance UID, while the PNG file was
            // rewritten with the new instance's UID.
            Assert.Equal(before, Dcmtk.Value(Dcmtk.Dump(first), "0008,0018"));
            BaseMedia png = procedure.GetAllConvertedInstances()[1];
            Assert.Equal(png.SOPInstanceUID, Dcmtk.Value(Dcmtk.Dump(png.OutputPath), "0008,0018"));
            Assert.Equal(2, procedure.GetProcedureInfo().NumOfImages); // the skipped file is not counted

            // On Cancel, the -1 sentinel must survive, which shows the image count is not written
            // back.
            DICOMFileWriter._ObtainOverrideActionFromUser = f => OverrideAction.Cancel;
            procedure.GetProcedureInfo().NumOfImages = -1;
            procedure.PrepareStudy(parameters, null).WriteDICOMFiles();
            Assert.Equal(-1, procedure.GetProcedureInfo().NumOfImages);
            Assert.Equal(before, Dcmtk.Value(Dcmtk.Dump(first), "0008,0018"));
        }

        [Fact]
        public void DICOMDIR_CreatedBinnedRebuiltAndViewerCopied()
        {
            ManualProcedure procedure = NewProcedure("P4", true);
            // The DICOMDIR layout is written first; the DICOMDIR file itself is made by the
            // separate CreateDICOMDIR call.
            procedure.PrepareStudy(Parameters(ConversionAction.CreateDICOMDIR, false, ReportFormat.SR), null).WriteDICOMFiles();
            string cd = procedure.GetProcedureInfo().OutputPath;

            DICOMDIRHandler.CreateDICOMDIR(cd);
            string dicomdir = Dcmtk.Dump(Path.Combine(cd, "DICOMDIR"));
            // The file-set ID that CreateDICOMDIR writes.
            Assert.Equal("RZ_MODALIZERPLUS", Dcmtk.Value(dicomdir, "0004,1130"));
            // Counts (0004,1430) record types: one IMAGE, ENCAP DOC or SR DOCUMENT record for each
            // of the five instances.
            Assert.Equal(5, Regex.Matches(dicomdir, @"\(0004,1430\) CS \[(IMAGE|ENCAP DOC|SR DOCUMENT)").Count);
            // Referenced file IDs use backslashes, whatever separator the folders were written
            // with.
            Assert.Contains(@"[PT001\ST001\SE005\IMG00001]", dicomdir);
            // Opening the DICOMDIR through IsFromCD must switch the static ViewerOnly flag on.
            GlobalObjects.IsFromCD(Path.Combine(cd, "DICOMDIR"));
            Assert.True(GlobalObjects.ViewerOnly);

            DICOMDIRHandler handler = new DICOMDIRHandler();
            handler.BuildBins(cd);
            // BuildBins groups by patient: one patient, one study, four series, five images.
            PatientFolderInfo patient = Assert.Single(handler.PatientFolderInfoList);
            Assert.Equal("P4", patient.Patient_ID);
            Assert.Equal(1, patient.NumberOfStudies);
            Assert.Equal(4, patient.NumberOfSeries);
            Assert.Equal(5, patient.NumberOfImages);

            string copy = Path.Combine(_dir, "copy");
            // The copy holds the five instances only; the CD folder has six files, the five plus
            // DICOMDIR.
            handler.RebuildFolder(cd, copy);
            // Exactly one IMG00002 exists under PT001/ST001: the PNG, second picture of SE001.
            Assert.Single(Directory.GetFiles(Path.Combine(copy, "PT001/ST001"), "IMG00002", SearchOption.AllDirectories));
            Assert.Equal(5, Directory.GetFiles(copy, "*", SearchOption.AllDirectories).Length);
            Assert.Equal(6, Directory.GetFiles(cd, "*", SearchOption.AllDirectories).Length);

            string plain = Path.Combine(_dir, "plain");
            Directory.CreateDirectory(plain);
            File.Copy(Path.Combine(cd, "PT001/ST001/SE001/IMG00001"), Path.Combine(plain, "x.dcm"));
            // Rebuilding a folder into itself moves x.dcm (the JPEG) to its tree path and leaves
            // nothing else behind.
            handler.RebuildFolder(plain, plain);
            Assert.Equal("PT001/ST001/SE001/IMG00001",
                Assert.Single(Directory.GetFiles(plain, "*", SearchOption.AllDirectories)).Substring(plain.Length + 1));
            // A file that cannot be moved, its place being taken, is reported as an error.
            File.Copy(Path.Combine(cd, "PT001/ST001/SE001/IMG00002"), Path.Combine(plain, "x.dcm"));
            Assert.ThrowsAny<IOException>(() => handler.RebuildFolder(plain, plain));
            File.Delete(Path.Combine(plain, "x.dcm"));

            // An object with only a SOP Class UID has no Patient ID, so RebuildFolder must throw a
            // plain Exception (exact type) with this message.
            DCXOBJ anonymous = new DCXOBJClass();
            DCXFunctions.InsertElement(anonymous, DICOM_TAGS_ENUM.SOPClassUID, SC);
            anonymous.saveFile(Path.Combine(plain, "PT001", "y.dcm"));
            Exception error = Assert.Throws<Exception>(() => handler.RebuildFolder(plain, Path.Combine(_dir, "none")));
            Assert.Equal("Patient ID doesn't exist in DICOM files!!!", error.Message);

            string viewer = Path.Combine(_dir, "viewer");
            Directory.CreateDirectory(viewer);
            // Four files, of which only the executable and view.dll are expected at the
            // destination.
            foreach (string name in new[] { "DICOMViewer.exe", "DICOMViewer.exe.config", "view.dll", "DCMViewer.log" })
                File.WriteAllText(Path.Combine(viewer, name), name);
            DICOMDIRHandler.CopyViewerToDestination(viewer, cd);
            Assert.True(File.Exists(Path.Combine(cd, "DICOMViewer.exe")));
            // The viewer's config and log are not copied at all.
            Assert.Equal("view.dll", Path.GetFileName(Assert.Single(Directory.GetFiles(Path.Combine(cd, "MODALIZERPLUS")))));
            Assert.False(File.Exists(Path.Combine(cd, "DICOMViewer.exe.config")));
        }

        /// <summary>A JPEG (8x6), a PNG (5x4), with video a PDF and a tiny MPEG-2 stream; a report.</summary>
        ManualProcedure NewProcedure(string patientID, bool withVideo)
        {
            ProcedureInfo info = new ProcedureInfo();
            info.PatientInfo.Patient_Name = "Doe^Jane";
            info.PatientInfo.Patient_ID = patientID;
            info.PatientInfo.PatientSex = "F";
            info.AccNo = "ACC" + patientID;
            ManualProcedure procedure = new ManualProcedure(info);
            string input = Path.Combine(_dir, "in");
            Picture(Path.Combine(input, "a.jpg"), 8, 6, ImageFormat.Jpeg);
            Picture(Path.Combine(input, "b.png"), 5, 4, ImageFormat.Png);
            File.WriteAllText(Path.Combine(input, "c.pdf"), "%PDF-1.0\n%%EOF\n");
            // sequence header (16x16, square pixels, 25 frames/s) and sequence end
            File.WriteAllBytes(Path.Combine(input, "d.mpg"), new byte[] { 0, 0, 1, 0xB3, 1, 0, 0x10, 0x13, 0xFF, 0xFF, 0xE0, 0x18, 0, 0, 1, 0xB7 });
            foreach (string name in withVideo ? new[] { "a.jpg", "b.png", "c.pdf", "d.mpg" } : new[] { "a.jpg", "b.png" })
                procedure.AddMedia(MediaFactory.CreateFromFile(Path.Combine(input, name), false));
            // FirstOrDefault gives null when withVideo is false, hence the guard.
            VideoMedia video = procedure.GetAllTakenFiles().OfType<VideoMedia>().FirstOrDefault();
            if (video != null)
                video.SetVideoProperties(40, 16, 16, 25, 1, 1, VideoFormat.MPEG2);
            // This text is looked for in both the SR and the PDF outputs.
            procedure.AddReport("The report text", false);
            return procedure;
        }

        ConversionParameters Parameters(ConversionAction action, bool archive, ReportFormat format)
        {
            // Every test writes to the same out folder, which Convert_AgainAsksBeforeOverwriting
            // relies on to hit existing files.
            return new ConversionParameters
            {
                conversionAction = action, outputFolder = Path.Combine(_dir, "out"), useLocalArchive = archive,
                repFormat = format, reportTitle = "Findings title", templatePath = ""
            };
        }

        static void Picture(string path, int width, int height, ImageFormat format)
        {
            // Width and height are what the tests read back as Rows (6 for the JPEG, 4 for the
            // PNG).
            using (Bitmap bmp = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(Color.OrangeRed);
                bmp.Save(path, format);
            }
        }

        /// <summary>A template file that sets Modality and, when given, Institution Name.</summary>
        string Template(string name, string modality, string institution)
        {
            DCXOBJ obj = new DCXOBJClass();
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.Modality, modality);
            if (institution != null)
                DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.InstitutionName, institution);
            string path = Path.Combine(_dir, name);
            obj.saveFile(path);
            return path;
        }
    }
}
