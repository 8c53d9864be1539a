/*
 * Scans a folder tree of DICOM files and prepares it for a DICOMDIR. BuildBins groups every
 * readable file into DICOMBin entries that share patient, study, series, image size, type and
 * orientation, then folds the bins into one PatientFolderInfo per patient name for display.
 * RebuildFolder separately copies or moves each file into a PTnnn/STnnn/SEnnn tree keyed by
 * Patient ID, Study Instance UID and Series Instance UID, with files named IMGnnnnn in the order
 * met; the Dest classes hand out these numbers. CreateDICOMDIR then has the library index the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rzdcxLib;
using System.IO;

namespace DICOMCommon
{
    /// <summary>
    /// One group of DICOM objects that agree on the eight descriptive fields below; the fields come
    /// from the first object added and are compared by DICOMBinsCollection.
    /// </summary>
    public class DICOMBin
    {
        private List<DCXOBJ> _DICOMObjects;
        public int Files_Count { get { return _DICOMObjects.Count; } }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for an index outside 0 to Files_Count - 1.
        /// </summary>
        public DCXOBJ GetByIndex(int Idx)
        {
            return _DICOMObjects[Idx];
        }

        private string _PatientName;
        public string Patient_Name
        {
            set { _PatientName = value; }
            get { return _PatientName; }
        }

        private string _PatientID;
        public string Patient_ID
        {
            set { _PatientID= value; }
            get { return _PatientID; }
        }

        private string _StudyInstanceUID;
        public string Study_Instance_UID
        {
            set { _StudyInstanceUID = value; }
            get { return _StudyInstanceUID; }
        }

        private string _SeriesInstanceUID;
        public string Series_Instance_UID
        {
            set { _SeriesInstanceUID = value; }
            get { return _SeriesInstanceUID; }
        }

        private string _Columns;
        public string Columns
        {
            set { _Columns = value; }
            get { return _Columns; }
        }
        private string _Rows;
        public string Rows
        {
            set { _Rows = value; }
            get { return _Rows; }
        }
        private string _ImageType;
        public string Image_Type
        {
            set { _ImageType = value; }
            get { return _ImageType; }
        }
        private string _ImageOrientationPatient;
        public string Image_Orientation_Patient
        {
            set { _ImageOrientationPatient = value; }
            get { return _ImageOrientationPatient; }
        }

        public DICOMBin()
        {
            _DICOMObjects = new List<DCXOBJ>();
        }

        public void AddDICOMObject(DCXOBJ newObj)
        {
            _DICOMObjects.Add(newObj);
        }

        private static int CompareDICOMObjectsByImagePositionPatientZvalue(DCXOBJ x, DCXOBJ y)
        {
            return GetImagePositionPatientZvalue(x).CompareTo(GetImagePositionPatientZvalue(y));
        }

        /// <summary>
        /// Takes the last backslash-separated component of Image Position (Patient), which holds
        /// x\y\z, so "10\20\-35.5" gives -35.5. A value that fails to parse with the current
        /// culture's number format yields 0, so such objects sort among those at z = 0.
        /// </summary>
        public static double GetImagePositionPatientZvalue(DCXOBJ obj)
        {
            string s = obj.GetElement((int)DICOM_TAGS_ENUM.ImagePositionPatient).Value.ToString();

            int idx = s.LastIndexOf("\\");
            if (idx >= 0)
            {
                s = s.Substring(idx + 1);
            }

            double val = 0;
            double.TryParse(s, out val);
            return val;
        }
        /// <summary>
        /// Orders the objects by ascending z. List.Sort is not stable, so objects with equal z may
        /// end in any order.
        /// </summary>
        public void SortDICOMObjects()
        {
            _DICOMObjects.Sort(new Comparison<DCXOBJ>(CompareDICOMObjectsByImagePositionPatientZvalue));
        }
    }

    /// <summary>
    /// Although it derives from Comparer, Compare is used as an equality test: HandleFolder checks
    /// for 1 to pick the bin a new object joins.
    /// </summary>
    public class DICOMBinsCollection : Comparer<DICOMBin>
    {
        private List<DICOMBin> _Bins;
        public List<DICOMBin> Bins { get { return _Bins; } }

        public DICOMBinsCollection()
        {
            _Bins = new List<DICOMBin>();
        }

        public override int Compare(DICOMBin x, DICOMBin y)
        {
            // Any difference among the eight fields gives 0. A result of 1 means all eight strings
            // are equal, including pairs that are both null.
            if ((x.Patient_Name != y.Patient_Name) || (x.Patient_ID != y.Patient_ID) || 
                (x.Study_Instance_UID != y.Study_Instance_UID) || (x.Series_Instance_UID != y.Series_Instance_UID) ||
                (x.Columns != y.Columns) || (x.Rows != y.Rows) || (x.Image_Type != y.Image_Type) || (x.Image_Orientation_Patient != y.Image_Orientation_Patient))
                return 0;
                
            return 1;
        }


        public void Clear()
        {
            _Bins.Clear();
        }
        /// <summary>
        /// Each file except one named exactly DICOMDIR is opened, described by
        /// GetInfoFromDICOMObject and added to the first bin whose fields all match, or else starts
        /// a new bin. Any exception while doing so drops that file silently. Files are handled
        /// before subfolders, and all calls share _Bins, so files of one series spread over several
        /// folders still end in one bin.
        /// </summary>
        public void HandleFolder(string InputFolder)
        {
            string[] Files;
            DICOMBin newBin = null;
            DCXOBJ newObj = null;
            bool Found;
            // got all the files and analyze them
            Files = Directory.GetFiles(InputFolder);
            foreach (string s in Files)
            {
                if (Path.GetFileName(s) != "DICOMDIR") // Ignore DICOMDIR file if exist
                {
                    try
                    {
                        newObj = new DCXOBJ();

                        try
                        {
                            newObj.openFile(s);
                        }
                        catch (Exception)
                        {
                            newObj.getElementByTag((int)DICOM_TAGS_ENUM.SOPClassUID);
                        }

                        // newBin is a fresh description of this object; it is kept only if no
                        // existing bin matches.
                        newBin = GetInfoFromDICOMObject(newObj);
                        Found = false;
                        foreach (DICOMBin b in _Bins)
                        {
                            if (Compare(b, newBin) == 1)
                            {
                                b.AddDICOMObject(newObj);
                                Found = true;
                                break;
                            }
                        }

                        if (!Found)
                        {
                            newBin.AddDICOMObject(newObj);
                            _Bins.Add(newBin);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // now scan all the sub folders
            string[] Folders = Directory.GetDirectories(InputFolder);
            foreach (string subfolder in Folders)
            {
                HandleFolder(subfolder);
            }
        }
        /// <summary>
        /// Reads the eight fields as trimmed strings. If any read throws, the remaining fields stay
        /// null and the partial bin is still returned.
        /// </summary>
        private DICOMBin GetInfoFromDICOMObject(DCXOBJ obj)
        {
            DICOMBin newBin = new DICOMBin();
            try
            {
                // When Specific Character Set contains "192", patient name and ID are decoded as
                // UTF-8, otherwise with the default code page. The UIDs, sizes, type and
                // orientation are always read with the default code page.
                bool UseUnicode =  DCXFunctions.GetElementValueAsString(obj, (int)DICOM_TAGS_ENUM.SpecificCharacterSet,false).Contains("192");
                newBin.Patient_Name = DCXFunctions.GetElementValueAsString(obj, (int)DICOM_TAGS_ENUM.PatientName, UseUnicode);
                newBin.Patient_ID = DCXFunctions.GetElementValueAsString(obj, (int)DICOM_TAGS_ENUM.PatientID,UseUnicode);
                newBin.Study_Instance_UID = DCXFunctions.GetElementValueAsString(obj, (int)DICOM_TAGS_ENUM.StudyInstanceUID,false);
                newBin.Series_Instance_UID = DCXFunctions.GetElementValueAsString(obj, (int)DICOM_TAGS_ENUM.SeriesInstanceUID,false);
                newBin.Columns = DCXFunctions.GetElementValueAsString(obj, (int)DICOM_TAGS_ENUM.Columns,false);
                newBin.Rows = DCXFunctions.GetElementValueAsString(obj, (int)DICOM_TAGS_ENUM.Rows,false);
                newBin.Image_Type = DCXFunctions.GetElementValueAsString(obj, (int)DICOM_TAGS_ENUM.ImageType,false);
                newBin.Image_Orientation_Patient = DCXFunctions.GetElementValueAsString(obj, (int)DICOM_TAGS_ENUM.ImageOrientationPatient,false);
            }
            catch (Exception)
            {
            }

            return newBin;
        }

    }

    /// <summary>
    /// Destination folder for one Patient ID during RebuildFolder. Count is its 1-based position,
    /// so the first patient gets PT001.
    /// </summary>
    public class PatientDest
    {
        public string PatientID;
        public string PatientFolder;
        public string PatientPath;
        public List<StudyDest> Studies;

        public PatientDest(int Count, string pPatientID, string DestFolder)
        {
            Studies = new List<StudyDest>();
            PatientID = pPatientID;
            PatientFolder = "PT" + Count.ToString("000");
            PatientPath = Path.Combine(DestFolder, PatientFolder);
        }

        /// <summary>
        /// Returns the study with this UID, or appends a new one numbered one past the current
        /// count. Studies are therefore numbered ST001, ST002 and so on in the order first met
        /// under this patient.
        /// </summary>
        public StudyDest FindStudyInDestList(string ToFind, string DestFldr)
        {
            for (int i = 0; i < Studies.Count; i++)
            {
                if (Studies[i].StudyID == ToFind)
                {
                    return Studies[i];
                }
            }

            // if we are here it means the item doesn't exist in the list
            Studies.Add(new StudyDest(Studies.Count + 1, ToFind, DestFldr));
            // return the last item added
            return Studies[Studies.Count - 1];
        }
    }
    /*****************************************************/
    public class StudyDest
    {
        public string StudyID;
        public string StudyFolder;
        public string StudyPath;
        public List<SeriesDest> Series;
        public StudyDest(int Count, string pStudyID, string DestFolder)
        {
            Series = new List<SeriesDest>();
            StudyID = pStudyID;
            StudyFolder = "ST" + Count.ToString("000");
            StudyPath = Path.Combine(DestFolder, StudyFolder);
        }

        /// <summary>
        /// Same scheme for series, giving SE001, SE002 in first-met order within the study.
        /// </summary>
        public SeriesDest FindSeriesInDestList(string ToFind, string DestFldr)
        {
            for (int i = 0; i < Series.Count; i++)
            {
                if (Series[i].SeriesID == ToFind)
                {
                    return Series[i];
                }
            }
            // if we are here it means the item doesn't exist in the list
            Series.Add(new SeriesDest(Series.Count + 1, ToFind, DestFldr));
            // return the last item added
            return Series[Series.Count - 1];
        }
    }
    /*****************************************************/
    public class SeriesDest
    {
        public string SeriesID;
        public string SeriesFolder;
        public string SeriesPath;

        /// <summary>
        /// Counts names handed out and is never reset, so file names stay unique within the series
        /// folder.
        /// </summary>
        private int ImgCounter;
        public SeriesDest(int Count, string pSeriesID, string DestFolder)
        {
            ImgCounter = 0;
            SeriesID = pSeriesID;
            SeriesFolder = "SE" + Count.ToString("000");
            SeriesPath = Path.Combine(DestFolder, SeriesFolder);
        }

        /// <summary>
        /// The first call gives IMG00001; past 99999 the number simply gets wider.
        /// </summary>
        public string GetNextImageName()
        {
            ImgCounter++;
            return "IMG" + ImgCounter.ToString("00000");
        }
    }
    /// <summary>
    /// Per-patient summary built from bins for display: the distinct study and series UIDs and the
    /// total number of images.
    /// </summary>
    public class PatientFolderInfo
    {
        private List<string> _ListOfStudies;
        private List<string> _ListOfSeries;
        private string _PatientName;
        private string _PatientID;
        private int _NumberOfImages;

        public List<string> ListOfStudies
        {
            get { return _ListOfStudies; }
            set { _ListOfStudies = value; }
        }
        public List<string> ListOfSeries
        {
            get { return _ListOfSeries; }
            set { _ListOfSeries = value; }
        }

        public string Patient_Name
        {
            set { _PatientName = value; }
            get { return _PatientName; }
        }
        public string Patient_ID
        {
            set { _PatientID = value; }
            get { return _PatientID; }
        }
        public int NumberOfStudies 
        { 
            get { return _ListOfStudies.Count; } 
        }
        public int NumberOfSeries 
        { 
            get { return _ListOfSeries.Count; } 
        }
        public int NumberOfImages
        {
            get { return _NumberOfImages; }
            set { _NumberOfImages = value; }
        }

        /// <summary>
        /// Seeds the lists with the bin's own study and series, so both counts start at 1.
        /// </summary>
        public PatientFolderInfo(DICOMBin bin)
        {
            _PatientName = bin.Patient_Name;
            _PatientID = bin.Patient_ID;
            _NumberOfImages = bin.Files_Count;

            _ListOfStudies = new List<string>();
            _ListOfStudies.Add(bin.Study_Instance_UID);
            _ListOfSeries = new List<string>();
            _ListOfSeries.Add(bin.Series_Instance_UID);
        }

        /// <summary>
        /// Returns true if the UID is already listed; otherwise appends it and returns false, so
        /// calling it is how new studies get counted.
        /// </summary>
        public bool FindStudyInList(string StudyUID)
        {
            foreach (string s in _ListOfStudies)
            {
                if (s == StudyUID)
                {
                    return true;
                }
            }
            // if we are here it means it didn't find it in the list - add it and return false
            _ListOfStudies.Add(StudyUID);
            return false;
        }

        /// <summary>
        /// Series are kept in one list for the whole patient, so NumberOfSeries counts distinct
        /// series UIDs across all studies.
        /// </summary>
        public bool FindSeriesInList(string SeriesUID)
        {
            foreach (string s in _ListOfSeries)
            {
                if (s == SeriesUID)
                {
                    return true;
                }
            }
            // if we are here it means it didn't find it in the list - add it and return false
            _ListOfSeries.Add(SeriesUID);
            return false;
        }
    }
    /*****************************************/

    public class DICOMDIRHandler
    {
        /// <summary>
        /// Refilled by each BuildBins call; RebuildFolder does not use it.
        /// </summary>
        private DICOMBinsCollection _bins;
        private List<PatientFolderInfo> _PatientFolderInfoList;
        public List<PatientFolderInfo> PatientFolderInfoList
        {
            get { return _PatientFolderInfoList; }
        }

        public DICOMDIRHandler()
        {
           _bins = new DICOMBinsCollection();
           _PatientFolderInfoList = new List<PatientFolderInfo>();
        }
        
        /// <summary>
        /// Clears and refills both the bins and the patient list, so each call reflects only
        /// SrcFolder. Bins are merged by patient name, not Patient ID. For a patient already
        /// listed, the bin's study and series are added if new and its file count is added to the
        /// image total.
        /// </summary>
        public void BuildBins(string SrcFolder)
        {
            _bins.Clear();

            _bins.HandleFolder(SrcFolder);
            // now build the folder info list - used to present the folder on the main window
            _PatientFolderInfoList.Clear();
            PatientFolderInfo folderInfo = null;
            foreach (DICOMBin bin in _bins.Bins)
            {
                folderInfo = FindPatientInList(bin.Patient_Name);
                // if folderInfo == null it means that the patient doesn't exist in the list
                if (folderInfo == null)
                {
                    folderInfo = new PatientFolderInfo(bin);
                    _PatientFolderInfoList.Add(folderInfo);
                }
                else // if folderInfo != null - patien exist in the list, try to find the relevant study and series that correspond to the current bin
                {
                    folderInfo.FindStudyInList(bin.Study_Instance_UID);
                    folderInfo.FindSeriesInList(bin.Series_Instance_UID);
                    folderInfo.NumberOfImages += bin.Files_Count;
                }
            }
            
        }

        /// <summary>
        /// Linear search by exact name; null means the patient has no entry yet.
        /// </summary>
        private PatientFolderInfo FindPatientInList(string PatName)
        {
            foreach (PatientFolderInfo info in _PatientFolderInfoList)
            {
                if (info.Patient_Name == PatName)
                {
                    return info;
                }
            }
            return null;
        }
        /// <summary>
        /// A different destination copies files and leaves the source untouched. The same folder
        /// moves files into the new tree and then deletes subfolders left with no files.
        /// ListOfPatients is shared by the whole recursive walk, so numbering continues across
        /// subfolders.
        /// </summary>
        public void RebuildFolder(string SrcFldr, string DestFldr)
        {
            List<PatientDest> ListOfPatients = new List<PatientDest>();
            RenameFiles(SrcFldr, DestFldr, ListOfPatients, SrcFldr != DestFldr);
            if (SrcFldr == DestFldr)
            {
                DeleteEmptyFolders(SrcFldr);
            }
        }

        private void RenameFiles(string SrcFldr, string DestFldr, List<PatientDest> ListOfPatients, bool CopyFiles)
        {
            string[] Files = Directory.GetFiles(SrcFldr);
            // Listed before any file is moved, so the folders that this walk makes are not walked.
            string[] Folders = Directory.GetDirectories(SrcFldr);
            DCXOBJ obj = null;
            DCXELM el = null;
            PatientDest Pdest = null;
            StudyDest Sdest = null;
            SeriesDest Idest = null;
            
            foreach (string s in Files)
            {
                // The test is on the full path, so any file whose path contains "DICOMDIR"
                // anywhere, folder names included, is skipped.
                if (!s.Contains("DICOMDIR"))
                {
                    try
                    {
                        obj = new DCXOBJ();
                        obj.openFile(s);
                        try
                        {
                            el = obj.getElementByTag((int)DICOM_TAGS_ENUM.PatientID);
                            // Any failure in these lines other than an I/O or access error,
                            // including a null element or value, ends in the Patient ID error
                            // below.
                            Pdest = FindPatientInDestList(ListOfPatients, el.Value.ToString(), DestFldr);
                            if (!Directory.Exists(Pdest.PatientPath))
                                Directory.CreateDirectory(Pdest.PatientPath);
                            try
                            {
                                // A missing study or series UID, or any other non-I/O failure from
                                // here on, is swallowed, and the file stays where it is.
                                el = obj.getElementByTag((int)DICOM_TAGS_ENUM.StudyInstanceUID);
                                Sdest = Pdest.FindStudyInDestList(el.Value.ToString(), Pdest.PatientPath);
                                if (!Directory.Exists(Sdest.StudyPath))
                                    Directory.CreateDirectory(Sdest.StudyPath);
                                try
                                {
                                    // Series folders are keyed by GetMainLevelSeriesInstanceUID
                                    // rather than getElementByTag; files with no such element
                                    // share the series keyed by an empty string.
                                    string MainLevelSeriesInstanceUID = GetMainLevelSeriesInstanceUID(obj);

                                    Idest = Sdest.FindSeriesInDestList(MainLevelSeriesInstanceUID, Sdest.StudyPath);
                                    // Copy overwrites an existing target, while Move throws an
                                    // IOException if the target exists, which the filters pass on
                                    // to the caller. Either way an image number is used up before
                                    // the file operation runs.
                                    if (!Directory.Exists(Idest.SeriesPath))
                                        Directory.CreateDirectory(Idest.SeriesPath);
                                    // create the new file
                                    if (CopyFiles)
                                        File.Copy(s, Path.Combine(Idest.SeriesPath, Idest.GetNextImageName()), true);
                                    else
                                        File.Move(s, Path.Combine(Idest.SeriesPath, Idest.GetNextImageName()));
                                }
                                // A folder that cannot be made and a file that cannot be copied or
                                // moved are passed on to the caller.
                                catch (Exception ex) when (!(ex is IOException || ex is UnauthorizedAccessException))
                                { 
                                }
                            }
                            catch (Exception ex) when (!(ex is IOException || ex is UnauthorizedAccessException))
                            {
                            }
                        }
                        catch (Exception ex) when (!(ex is IOException || ex is UnauthorizedAccessException))
                        {
                            throw new Exception("Patient ID doesn't exist in DICOM files!!!");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the Patient ID error and the errors of folders and files above are
                        // passed on; files that cannot be opened are skipped. The message text
                        // must match the one thrown above.
                        if (ex.Message == "Patient ID doesn't exist in DICOM files!!!")
                        {
                            throw new Exception("Patient ID doesn't exist in DICOM files!!!");
                        }
                        if (ex is IOException || ex is UnauthorizedAccessException)
                            throw;
                    }
                }
            }
            // now scan all the sub folders
            foreach (string subfolder in Folders)
            {
                RenameFiles(subfolder, DestFldr, ListOfPatients, CopyFiles);
            }
        }

        /// <summary>
        /// Walks the elements the object's iterator yields, in order, and returns the first Series
        /// Instance UID it meets; an empty string when there is none.
        /// </summary>
        private string GetMainLevelSeriesInstanceUID(DCXOBJ obj)
        {
            DCXELMIterator it = obj.iterator(); 
            DCXELM el = null;
            while (!it.AtEnd())
            {
                el = it.Get();
                if (el.Tag == (int)DICOM_TAGS_ENUM.SeriesInstanceUID)
                {
                    return el.Value.ToString();
                }
                it.Next();
            }
            return "";
        }

        /// <summary>
        /// Same find-or-append scheme as the Dest classes: an unknown Patient ID becomes a new
        /// PatientDest numbered one past the current count.
        /// </summary>
        private PatientDest FindPatientInDestList(List<PatientDest> ListToScan, string ToFind, string DestFldr)
        {
            for (int i = 0; i < ListToScan.Count; i++)
            {
                if (ListToScan[i].PatientID == ToFind)
                {
                    return ListToScan[i];
                }
            }
            // if we are here it means the item doesn't exist in the list
            ListToScan.Add(new PatientDest(ListToScan.Count + 1, ToFind, DestFldr));
            // return the last item added
            return ListToScan[ListToScan.Count - 1];
        }

       
        /// <summary>
        /// Checks only the immediate subfolders of SrcFldr. One with no file at any depth is
        /// deleted with all its subfolders; one holding any file is kept whole, empty subfolders
        /// included.
        /// </summary>
        private void DeleteEmptyFolders(string SrcFldr)
        {
            DirectoryInfo dirInfo = new System.IO.DirectoryInfo(SrcFldr);
            System.IO.DirectoryInfo[] folders = dirInfo.GetDirectories();
            foreach (DirectoryInfo folder in folders)
            {
                if (folder.GetFiles("*.*",System.IO.SearchOption.AllDirectories).Length == 0)
                {
                    folder.Delete(true);
                }
            }
        }
        /// <summary>
        /// Has the library scan SourceFolder and write a DICOMDIR for it, using the standard CD-R
        /// application profile and a fixed file-set ID.
        /// </summary>
        public static void CreateDICOMDIR(string SourceFolder)
        {
            DCXDICOMDIR DcxDirToCreate = new DCXDICOMDIR();

            DcxDirToCreate.ScanAndCreate(SourceFolder, 
                                        APPLICATION_PROFILE.APPLICATION_PROFILE_STANDARD_84MM_CD_R, // application profile
                                        "RZ MODALIZERPLUS",// file set id
                                        false);// update an existing DICOMDIR
        }
        /// <summary>
        /// Top-level files of SrcDir go into a MODALIZERPLUS subfolder of DestDir, created if
        /// missing, and overwrite existing copies. Files whose path contains DICOMViewer.exe go to
        /// DestDir itself, except those also containing ".config", which are not copied. Paths
        /// containing ".log" are skipped.
        /// </summary>
        public static void CopyViewerToDestination(string SrcDir, string DestDir)
        {
            string newDir = DestDir + System.IO.Path.DirectorySeparatorChar + "MODALIZERPLUS" + System.IO.Path.DirectorySeparatorChar;
            if (!System.IO.Directory.Exists(newDir))
                System.IO.Directory.CreateDirectory(newDir);
            
            string[] FilesArray = System.IO.Directory.GetFiles(SrcDir, "*.*", System.IO.SearchOption.TopDirectoryOnly);
            foreach (string file in FilesArray)
            {
				try{
                    //DCMViewer.log should not be copied to CD
                    if(!file.Contains(".log"))
                    {
                        if(file.Contains("DICOMViewer.exe"))
                        {
                            if(!file.Contains(".config"))
                                File.Copy(file, DestDir  + System.IO.Path.DirectorySeparatorChar + new FileInfo(file).Name, true);
                        }
                        else
                            File.Copy(file, newDir + new FileInfo(file).Name, true);                        
                    }
				}
				catch(Exception)
				{
					// Every copy failure is reported as a locked file, whatever its cause, and the
					// first one stops the loop.
					throw new Exception("File " + file + " is locked and can not be copied");
				}
            }
        }
    }
}
