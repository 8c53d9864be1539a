/*
 * Holds process-wide settings and state, plus the start-up and shut-down housekeeping around them.
 * OnStart prepares the per-machine data folders and seeds the database file and the contrast
 * presets from copies beside the program when they are absent. It also creates the log and
 * exchange folders. IsFromCD inspects a DICOMDIR file to decide whether the program runs as a
 * viewer only. Finishing and DeleteOldTakenImages clear files from working folders under the
 * user's documents, emptying some folders and removing others outright.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DICOMIZERInterfaces;
using rzdcxLib;

namespace DICOMCommon
{
    public static class GlobalObjects
    {
        public static string PathToLogs;
        public static string PathToSnapShots;
        public static bool DataBaseAvailable = true;
        public static bool ViewerOnly = false;
        public static bool FromCDViewer = false;
        public static bool IsSnapShotVersion;
        public static bool IsStartFromQueryVersion;
        public static bool HasLicense= true;
        /// <summary>
        /// Lists the folders that Finishing empties or removes; Finishing also appends two fixed
        /// folders to it when they exist.
        /// </summary>
        public static List<string> TakenImageFolders = new List<string>();
        public static DicomQueryEntry StartQueryParameters;
        public static IProcedure CurrentProcedure = null;
        public static LOG_LEVEL LogLevel;
        public static DicomMove _dicomMove;
        public static Task _moveTask;
        public static DicomQueryEntry MoveQuery = null;
        public static string MoveDestinationFolder = "";
        public static bool UseListener;
        /// <summary>
        /// Holds this initializer until OnStart runs, which replaces it with the database file path
        /// under the common application data folder.
        /// </summary>
        public static string DBPath= "Data Source=C:\\ProgramData\\DALVONEX\\MODALIZERDB.db; Version=3";

        public static void OnStart(string ProductName, string SubFolderName)
        {
            // The database folder sits under common application data, named by SubFolderName, and
            // is created if absent.
            DBPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALVONEX\\"+SubFolderName);
            if (!Directory.Exists(DBPath))
            {
                Directory.CreateDirectory(DBPath);
            }
            DBPath = Path.Combine(DBPath, "MODALIZERDB.db");

            if (!File.Exists(DBPath))
            {
                // A seed database in the working directory is preferred; otherwise the copy one
                // folder down is used, and File.Copy throws if neither exists.
                if (File.Exists("MODALIZERDB.db"))
                {
                    File.Copy("MODALIZERDB.db", DBPath);
                }
                else
                {
                    File.Copy("MODALIZERPLUS\\MODALIZERDB.db", DBPath);
                }


            }

            PathToLogs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MODALIZERPLUS\\LOGS"); if (!Directory.Exists(PathToLogs)) { Directory.CreateDirectory(PathToLogs); }
            string PathEXAPExchange = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALVONEX\\EXAP");
            if (!Directory.Exists(PathEXAPExchange))
            {
                Directory.CreateDirectory(PathEXAPExchange);
            }

            string pPresetFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            pPresetFilePath = Path.Combine(pPresetFilePath, ProductName);
            if (!Directory.Exists(pPresetFilePath)) { Directory.CreateDirectory(pPresetFilePath); }
            pPresetFilePath = Path.Combine(pPresetFilePath, "ContrastPresets.xml");
            if (!File.Exists(pPresetFilePath))
            {
                // The presets source is read from the folder of the assembly that called OnStart.
                // An existing presets file is never overwritten.
                File.Copy(Path.Combine(new FileInfo(Assembly.GetCallingAssembly().Location).DirectoryName, "ContrastPresets.xml"), pPresetFilePath);
            }
        }

        /// <summary>
        /// ViewerOnly is reset first and set only when the path names a DICOMDIR file that exists,
        /// has file meta information and has a FileSetID whose upper-cased text contains a fixed
        /// marker. FromCDViewer is set here but never cleared. Any toolkit exception leaves
        /// ViewerOnly false.
        /// </summary>
        public static void IsFromCD(string PathToView)
        {
            GlobalObjects.ViewerOnly = false;
            if (PathToView.Contains("DICOMDIR"))
            {
                DCXOBJ obj = new DCXOBJClass();
                try
                {
                    if (File.Exists(PathToView))
                    {
                        obj.openFile(PathToView); if (obj.FileMetaInfoExists)
                        {
                            DCXELM tag = obj.GetElement((int)DICOM_TAGS_ENUM.FileSetID);
                            if (tag != null)
                            {
                                if (tag.Value != null)
                                {
                                    if (tag.Value.ToString().ToUpper().Contains("MODALIZERPLUS"))
                                    {
                                        GlobalObjects.ViewerOnly = true;
                                        GlobalObjects.FromCDViewer = true;
                                    }
                                }
                            }
                        }
                    }}
                catch (Exception) { }
            }
        }

        public static void Finishing()
        {
            try
            {

                string strPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MODALIZERPLUS\\EXTRACTED_PDF");
                if (Directory.Exists(strPath)) { TakenImageFolders.Add(strPath); }
                strPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MODALIZERPLUS\\EDITED");
                if (Directory.Exists(strPath)) { TakenImageFolders.Add(strPath); }
                if (TakenImageFolders.Count > 0)
                {
                    // A full collection with finalizers run, then a one-second pause, comes before
                    // deletion and gives objects still holding these files a chance to release
                    // them.
                    GC.GetTotalMemory(true);
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    System.Threading.Thread.Sleep(1000);
                    foreach (string pFolder in TakenImageFolders)
                    {
                        if (Directory.Exists(pFolder))
                        {
                            string[] allFilePaths = Directory.GetFiles(pFolder, "*.*", System.IO.SearchOption.AllDirectories);
                            foreach (string filepath in allFilePaths) { try { File.Delete(filepath); } catch (Exception) { } }
                            if (pFolder.Contains("EDITED"))
                            {
                                // Directory.Delete without recursion only removes empty folders,
                                // so a subfolder still holding a file stays. The list is reversed
                                // so that subfolders go before the folders that hold them.
                                string[] strPaths = Directory.GetDirectories(pFolder, "*.*", System.IO.SearchOption.AllDirectories);
                                Array.Reverse(strPaths);
                                foreach (string path in strPaths) { try { Directory.Delete(path); } catch (Exception) { } }
                            }
                            // Folders whose path contains EXTRACTED_PDF, ACTIONS or EDITED are
                            // kept but emptied; any other listed folder is removed with its
                            // contents. Failures are ignored.
                            if (!pFolder.Contains("EXTRACTED_PDF") && !pFolder.Contains("ACTIONS") && !pFolder.Contains("EDITED")) try { Directory.Delete(pFolder, true); } catch (Exception ex) { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Empties the three fixed working folders and removes every top-level subfolder of the
        /// taken-images folder whole. Unlike Finishing, it neither forces a collection nor removes
        /// empty subfolders of EDITED. Any file or folder that cannot be deleted is skipped.
        /// </summary>
        public static void DeleteOldTakenImages()
        {
            List<string> folders = new List<string>();
            folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MODALIZERPLUS\\EXTRACTED_PDF"));
            folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MODALIZERPLUS\\ACTIONS"));
            folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MODALIZERPLUS\\EDITED"));
            string takendir= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MODALIZERPLUS\\TAKEN_IMAGES");
            if (Directory.Exists(takendir))
            {
                foreach(string s in Directory.GetDirectories(takendir, "*.*", System.IO.SearchOption.TopDirectoryOnly))
                {
                    folders.Add(s);
                }
            }
            if (folders.Count > 0)
            {
                foreach (string pFolder in folders)
                {
                    if (Directory.Exists(pFolder))
                    {
                        string[] allFilePaths = Directory.GetFiles(pFolder, "*.*", System.IO.SearchOption.AllDirectories);
                        foreach (string filepath in allFilePaths) { try { File.Delete(filepath); } catch (Exception ex) { } }
                        if (!pFolder.Contains("EXTRACTED_PDF") && !pFolder.Contains("ACTIONS") && !pFolder.Contains("EDITED")) try { Directory.Delete(pFolder, true); } catch (Exception ex) { }
                    }
                }
            }
        }
    }
}
