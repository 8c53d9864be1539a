/*
 * Checks the library's DICOM data jobs against dcmtk. Input files are built with dump2dcm or
 * img2dcm and passed to the anonymizer, the XML structure editor, the rzdcx object or the query
 * entry types. Each result is then read back with dcmdump, so every value is compared outside the
 * code under test. Each test makes its own temporary folder through Dcmtk.TempFolder, so tests
 * share no files. The archive test needs no files: it drives LocalArchiveDataHandler through
 * filter, sort and page calls in the order a caller makes them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using DICOMCommon;
using rzdcxLib;
using Xunit;

namespace DICOMCommon.Tests
{
    /// <summary>
    /// Jobs on DICOM data: anonymize, edit tags, query entries, and the toolkit rules they rest on.
    /// Inputs are made by dcmtk, and what the stand-in writes is read back by dcmdump.
    /// </summary>
    public class DataTests
    {
        /// <summary>
        /// Two private elements and their creator, in dcmdump text; group 0009 is odd, so all three
        /// are private, and EditableFile swaps the OB bytes for its own.
        /// </summary>
        const string PrivateTags =
            "(0009,0010) LO [ACME 1.0]\n(0009,1001) LO [secret]\n(0009,1002) OB 01\\02\\03\\04\n";

        /// <summary>A JPEG image made by img2dcm (encapsulated pixel data) with a private block.</summary>
        static string DcmtkImage(string folder, string name, string patient, string more = "")
        {
            // The JPEG sits next to the DICOM output, which keeps the bare name with no extension;
            // that path is what callers hand to the anonymizer and to dcmdump.
            string jpg = Path.Combine(folder, name + ".jpg"), dcm = Path.Combine(folder, name);
            using (Bitmap bmp = new Bitmap(16, 8))
            {
                // One red pixel on a 16 by 8 bitmap gives the JPEG some content, and every image
                // built here has the same size.
                bmp.SetPixel(3, 3, Color.Red);
                bmp.Save(jpg, ImageFormat.Jpeg);
            }
            // The keys file carries the patient, study and private elements that img2dcm adds to
            // the image; more is appended last, so a caller can add an element such as the
            // patient's age.
            string keys = Dcmtk.FromDump(folder, name + ".keys",
                "(0008,0060) CS [OT]\n(0010,0010) PN [" + patient + "]\n(0010,0020) LO [ID-" + patient + "]\n" +
                "(0010,0030) DA [19800131]\n(0020,000d) UI [1.2.3.4.5]\n(0018,0015) CS [CHEST]\n" + PrivateTags + more);
            Dcmtk.Run("img2dcm", "-q", "-df", keys, jpg, dcm);
            return dcm;
        }

        [Fact]
        public void AnonymizeKeepsStandardTagsAndMapsPatientsAndUIDsConsistently()
        {
            string folder = Dcmtk.TempFolder();
            string a = DcmtkImage(folder, "a", "Doe^John"), b = DcmtkImage(folder, "b", "Doe^John");
            // a and b share one patient and study UID; c has another patient and an explicit age,
            // so both branches of the age handling are reached.
            string c = DcmtkImage(folder, "c", "Roe^Jane", "(0010,1010) AS [045Y]\n");
            // a's dump before anonymizing is the reference for every unchanged tag, and a and c
            // come from the same bitmap and keys apart from the patient, so it serves for c too;
            // the even-group loop below reads the group as hex, so (0010,0010) gives 0x0010 and
            // must appear in c's dump, while (0009,1001) gives 0x0009, odd, and is skipped.
            string before = Dcmtk.Dump(a);

            // a and b go through one call that keeps private tags (false); c goes through a second
            // call that removes them (true), as the private-tag asserts below show.
            Anonymizer.AnonymizeDICOMFiles(new List<string> { a, b }, false);
            Anonymizer.AnonymizeDICOMFiles(new List<string> { c }, true);

            string da = Dcmtk.Dump(a), db = Dcmtk.Dump(b), dc = Dcmtk.Dump(c);
            Assert.NotEqual("Doe^John", Dcmtk.Value(da, "0010,0010"));
            // Within one call the same patient maps to the same new name and ID and the same study
            // UID to the same new UID, while a different patient gets a different name.
            Assert.Equal(Dcmtk.Value(da, "0010,0010"), Dcmtk.Value(db, "0010,0010"));
            Assert.Equal(Dcmtk.Value(da, "0010,0020"), Dcmtk.Value(db, "0010,0020"));
            Assert.NotEqual(Dcmtk.Value(da, "0010,0010"), Dcmtk.Value(dc, "0010,0010"));
            Assert.NotEqual("1.2.3.4.5", Dcmtk.Value(da, "0020,000d"));
            Assert.Equal(Dcmtk.Value(da, "0020,000d"), Dcmtk.Value(db, "0020,000d"));
            // The SOP Instance UID is replaced and the file meta Media Storage SOP Instance UID
            // (0002,0003) follows it; (0012,0062), Patient Identity Removed, is set to YES.
            Assert.NotEqual(Dcmtk.Value(before, "0008,0018"), Dcmtk.Value(da, "0008,0018"));
            Assert.Equal(Dcmtk.Value(da, "0008,0018"), Dcmtk.Value(da, "0002,0003"));
            Assert.Equal("YES", Dcmtk.Value(da, "0012,0062"));
            // An age in the file is kept; without one it is computed from the birth date.
            Assert.Equal("045Y", Dcmtk.Value(dc, "0010,1010"));
            // a has no age element, so its value is derived: three digits followed by Y.
            Assert.Matches(@"^\d{3}Y$", Dcmtk.Value(da, "0010,1010"));
            // Every standard data set tag stays even when private tags are removed, and these keep
            // their values; private ones go only when asked.
            foreach (string line in before.Split('\n'))
                if (line.StartsWith("(") && !line.StartsWith("(0002") && (Convert.ToInt32(line.Substring(1, 4), 16) & 1) == 0)
                    Assert.Contains(line.Substring(0, 11), dc);
            // Modality, body part, rows and lossy image compression keep their values in c, even
            // though c lost its private tags and patient data.
            foreach (string tag in new[] { "0008,0060", "0018,0015", "0028,0010", "0028,2110" })
                Assert.Equal(Dcmtk.Value(before, tag), Dcmtk.Value(dc, tag));
            // Private data stays in a, which was anonymized with false, while both the private
            // element and its creator are gone from c.
            Assert.Equal("secret", Dcmtk.Value(da, "0009,1001"));
            Assert.Null(Dcmtk.Value(dc, "0009,1001"));
            Assert.Null(Dcmtk.Value(dc, "0009,0010"));
            // c keeps the JPEG transfer syntax UID that img2dcm wrote.
            Assert.Equal("1.2.840.10008.1.2.4.50", Dcmtk.Value(dc, "0002,0010"));
        }

        /// <summary>A file to edit, explicit or implicit VR, with an ICC profile, an icon, private
        /// elements and nested sequences; its binary values are the given bytes.</summary>
        static string EditableFile(string folder, string name, string bytes, bool implicitVR)
        {
            // The given bytes go into the ICC profile (0028,2000), the icon pixel data inside the
            // (0088,0200) item and the private OB element, and the two files use different bytes.
            // Both sequences have undefined lengths, and (0040,0275) holds a nested (0040,0008)
            // sequence two levels deep.
            string file = Dcmtk.FromDump(folder, name,
                "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [1.2.3.9]\n(0008,0060) CS [OT]\n" +
                "(0010,0010) PN [Doe^John]\n(0010,0020) LO [P1]\n(0028,0030) DS [0.5\\0.25]\n(0028,2000) OB " + bytes + "\n" +
                "(0040,0275) SQ (Sequence with undefined length #=1)\n(fffe,e000) na (Item with undefined length #=2)\n" +
                "(0040,0007) LO [Step]\n(0040,0008) SQ (Sequence with undefined length #=1)\n(fffe,e000) na (Item with undefined length #=1)\n" +
                "(0008,0100) SH [CODE1]\n(fffe,e00d) na (ItemDelimitationItem)\n(fffe,e0dd) na (SequenceDelimitationItem)\n" +
                "(fffe,e00d) na (ItemDelimitationItem)\n(fffe,e0dd) na (SequenceDelimitationItem)\n" +
                "(0088,0200) SQ (Sequence with undefined length #=1)\n(fffe,e000) na (Item with undefined length #=9)\n" +
                "(0028,0002) US 1\n(0028,0004) CS [MONOCHROME2]\n(0028,0010) US 2\n(0028,0011) US 2\n(0028,0100) US 8\n" +
                "(0028,0101) US 8\n(0028,0102) US 7\n(0028,0103) US 0\n(7fe0,0010) OB " + bytes + "\n" +
                "(fffe,e00d) na (ItemDelimitationItem)\n(fffe,e0dd) na (SequenceDelimitationItem)\n" +
                PrivateTags.Replace("01\\02\\03\\04", bytes));
            // The explicit file is the dump2dcm output as written with explicit VR little endian
            // (+te).
            if (!implicitVR)
                return file;
            // dcmconv +ti writes an implicit VR little endian copy to a second path, leaving the
            // explicit file in place.
            Dcmtk.Run("dcmconv", "-q", "+ti", file, file + ".implicit");
            return file + ".implicit";
        }

        /// <summary>The data set lines of a dump as tag and value, nested ones indented; VRs,
        /// lengths, sequence and item lines and the given tags left out.</summary>
        static List<string> DataSetValues(string dump, params string[] except)
        {
            // Starting at the '# Dicom-Data-Set' header drops the file meta group. Group 1 is the
            // indent plus the tag, group 2 the bare tag checked against except, and group 3 the
            // value up to the whitespace before dcmdump's '#' column. Lines whose VR is SQ or na
            // fail the lookahead. For example, '    (0040,0007) LO [Step]   # 4, 1' becomes '
            // (0040,0007) [Step]', so depth and order survive.
            return dump.Substring(dump.IndexOf("# Dicom-Data-Set")).Split('\n')
                .Select(line => Regex.Match(line, @"^(\s*\((\w{4},\w{4})\)) (?!SQ|na)\S\S (.*?)\s+#"))
                .Where(m => m.Success && !except.Contains(m.Groups[2].Value))
                .Select(m => m.Groups[1].Value + " " + m.Groups[3].Value).ToList();
        }

        [Fact]
        public void EditedTagsAreSavedAndEveryOtherValueIsKept()
        {
            string folder = Dcmtk.TempFolder();
            // One file stays explicit VR and the other is converted to implicit, each with its own
            // bytes, so their dumps cannot match by chance.
            string[] files = { EditableFile(folder, "explicit", "01\\02\\03\\04", false), EditableFile(folder, "implicit", "05\\06\\07\\08", true) };
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // The working directory becomes the test's base directory, and the first dicom.dic
            // found under /usr/share is copied into it under the same name, overwriting any
            // earlier copy.
            File.Copy(Directory.GetFiles("/usr/share", "dicom.dic", SearchOption.AllDirectories)[0], "dicom.dic", true);
            string[] before = files.Select(Dcmtk.Dump).ToArray();
            // In the implicit file dcmdump shows the icon pixel data as 16-bit words: bytes 05 06
            // 07 08 read little endian give 0x0605 and 0x0807. The four-space indent marks the
            // element as one item deep.
            Assert.Contains("    (7fe0,0010) 0605\\0807", DataSetValues(before[1]));

            // Both are loaded before either is saved, within the same second.
            XmlDocument[] docs = files.Select(f => DICOMStructure.LoadStructure(f, true)).ToArray();
            for (int i = 0; i < files.Length; i++)
            {
                XmlDocument doc = docs[i];
                // One value is changed, one element removed and one added at the top level (parent
                // null), all on the loaded XmlDocument; SaveStructure then writes it back to the
                // same path.
                DICOMStructure.SetItemNodeValue((int)DICOM_TAGS_ENUM.PatientName, "Roe^Jane", doc.DocumentElement);
                DICOMStructure.DeleteItemNode((int)DICOM_TAGS_ENUM.PatientID, doc, doc.DocumentElement);
                DICOMStructure.CreateNodeFromTag((int)DICOM_TAGS_ENUM.InstitutionName, doc, null, "General Hospital");
                DICOMStructure.SaveStructure(doc, files[i]);
            }

            for (int i = 0; i < files.Length; i++)
            {
                string dump = Dcmtk.Dump(files[i]);
                Assert.Equal("Roe^Jane", Dcmtk.Value(dump, "0010,0010"));
                Assert.Null(Dcmtk.Value(dump, "0010,0020"));
                Assert.Equal("General Hospital", Dcmtk.Value(dump, "0008,0080"));
                // With the changed tags left out on each side (name and ID before; name and
                // institution after), the lists must match element by element, in order and with
                // indent. So every nested, binary and private value, in either VR encoding, comes
                // back unchanged.
                Assert.Equal(DataSetValues(before[i], "0010,0010", "0010,0020"), DataSetValues(dump, "0010,0010", "0008,0080"));
            }
            // FindInDicByTag takes the tag in '(gggg,eeee)' form, and the entry it gives has the
            // keyword as Name.
            Assert.Equal("PatientName", DICOMStructure.FindInDicByTag("(0010,0010)").Name);
        }

        [Fact]
        public void ElementsAreCopiedOnInsertAndMissingOnesDifferByCall()
        {
            DCXOBJ obj = new DCXOBJClass();
            DCXELM el = new DCXELMClass();
            el.Init((int)DICOM_TAGS_ENUM.PatientName);
            el.Value = "Doe^John";
            // el is reused after each insertElement; the asserts below show that the object keeps
            // its own copy.
            obj.insertElement(el);
            el.Init((int)DICOM_TAGS_ENUM.PatientID);
            el.Value = "P1";
            obj.insertElement(el);
            el.Init((int)DICOM_TAGS_ENUM.PatientName);
            el.Value = "Roe^Jane";
            // A second PatientName insert replaces the first rather than adding another element.
            obj.insertElement(el);

            Assert.Equal("Roe^Jane", obj.GetElement((int)DICOM_TAGS_ENUM.PatientName).Value);
            // PatientID stays P1 even though el was reinitialized and given new values after it
            // was inserted.
            Assert.Equal("P1", obj.GetElement((int)DICOM_TAGS_ENUM.PatientID).Value);
            // A missing tag behaves differently by call: GetElement gives null, while
            // getElementByTag throws a COMException.
            Assert.Null(obj.GetElement((int)DICOM_TAGS_ENUM.Modality));
            Assert.Throws<System.Runtime.InteropServices.COMException>(() => obj.getElementByTag((int)DICOM_TAGS_ENUM.Modality));
            string text = Path.Combine(Dcmtk.TempFolder(), "not.dcm");
            File.WriteAllText(text, new string('x', 200));
            // 200 'x' characters are not a DICOM file, and openFile reports this with a
            // COMException.
            Assert.Throws<System.Runtime.InteropServices.COMException>(() => obj.openFile(text));
        }

        [Fact]
        public void QueryEntriesAreBuiltFromResponseObjects()
        {
            string folder = Dcmtk.TempFolder();
            DCXOBJ worklist = new DCXOBJClass();
            // A worklist response whose (0040,0100) sequence has one scheduled step holding
            // modality, start date and start time.
            worklist.openFile(Dcmtk.FromDump(folder, "wl",
                "(0008,0005) CS [ISO_IR 100]\n(0010,0010) PN [DOE^JOHN]\n(0010,0030) DA [19800131]\n(0020,000d) UI [1.2.3]\n" +
                "(0040,0100) SQ (Sequence with explicit length #=1)\n(fffe,e000) na (Item with explicit length #=3)\n" +
                "(0008,0060) CS [US]\n(0040,0002) DA [20261214]\n(0040,0003) TM [093000]\n" +
                "(fffe,e00d) na (ItemDelimitationItem for re-encoding)\n(fffe,e0dd) na (SequenceDelimitationItem for re-encod.)\n"));
            MWQueryEntry step = new MWQueryEntry(worklist);
            // MWQueryEntry splits the person name at '^' into last and first name.
            Assert.Equal("DOE", step.LastName);
            Assert.Equal("JOHN", step.FirstName);
            // Dates come back as the current culture's short date string, so the expected value is
            // formatted the same way.
            Assert.Equal(new DateTime(1980, 1, 31).ToShortDateString(), step.PatientBirthDate);
            Assert.Equal("US", step.Modality);
            // The start date is read from inside the (0040,0100) item.
            Assert.Equal(new DateTime(2026, 12, 14).ToShortDateString(), step.ProcedureStartDate);

            DCXOBJ study = DicomQueryEntry.CreateQueryObject();
            // The trailing backslash makes an empty third modality; the entry gives CT\MR without
            // it.
            DCXFunctions.InsertElement(study, DICOM_TAGS_ENUM.ModalitiesInStudy, false, "CT\\MR\\");
            DCXFunctions.InsertElement(study, DICOM_TAGS_ENUM.PatientName, false, "Roe^Jane");
            // Saving and reopening makes the entry read the object as parsed from a file.
            study.saveFile(Path.Combine(folder, "study.dcm"));
            study.openFile(Path.Combine(folder, "study.dcm"));
            DicomQueryEntry entry = new DicomQueryEntry(study);
            Assert.Equal("CT\\MR", entry.ModalitiesInStudy);
            Assert.Equal("Roe^Jane", entry.PatientName);
            // The entry reports one related series, though the test inserted no such element.
            Assert.Equal("1", entry.NumberOfStudyRelatedSeries);
        }

        /// <summary>
        /// Studies differ only by id, name and study date; the other fields are fixed or built from
        /// the id.
        /// </summary>
        static ArchiveItem Study(int id, string name, string date)
        {
            return new ArchiveItem(id, "ID" + id, name, "F", "19800101", "1.2." + id, date, "", DateTime.Now, "ACC" + id,
                "AE", "localhost", 104, "Clinic", 1, 1, "Study " + id, "US", "CHEST");
        }

        [Fact]
        public void LocalArchiveIsFilteredSortedAndPaged()
        {
            // Five studies: four named Doe, one dated before the filter's start, and one whose
            // date cannot be parsed.
            LocalArchiveDataHandler handler = new LocalArchiveDataHandler(() => new BindingList<ArchiveItem>
            {
                Study(1, "Doe^John", "20260101"), Study(2, "Roe^Jane", "20260301"), Study(3, "Doe^Anna", "20260201"),
                Study(4, "Doe^Carl", "20250101"), Study(5, "Doe^Bert", "bad date")
            });
            // The name filter 'Doe' drops Roe^Jane and the start date drops Doe^Carl. Doe^John,
            // dated on the start itself, Doe^Anna and Doe^Bert with the bad date all pass, so
            // three remain.
            handler.ReloadAllStudies(new ArchiveFilter { Patient_Name = "Doe", checkDateFrom = true, dateStartDate = new DateTime(2026, 1, 1) });
            Assert.Equal(3, handler.AllStudiesCount);
            // Sorting the same column twice flips the order to descending.
            handler.SortResults("Patient_Name");
            handler.SortResults("Patient_Name");
            Assert.Equal("DESC", handler.CurrentSortOrder);
            // With three results this gives two pages, the first holding two studies.
            handler.SetPaging(50);
            Assert.Equal(2, handler.TotalPageCount);
            // Pages are filled only by LoadCurrentPage, so it follows every page change;
            // descending by name gives John, then Bert, then Anna.
            handler.LoadCurrentPage();
            Assert.Equal(new[] { "Doe^John", "Doe^Bert" }, new[] { handler.CurrentPageStudies[0].Patient_Name, handler.CurrentPageStudies[1].Patient_Name });
            handler.NextPage();
            handler.LoadCurrentPage();
            Assert.Equal("Doe^Anna", handler.CurrentPageStudies[0].Patient_Name);
            // Going back returns to the first page and its two studies.
            handler.PreviousPage();
            handler.LoadCurrentPage();
            Assert.Equal(2, handler.CurrentPageStudies.Count);
        }
    }
}
