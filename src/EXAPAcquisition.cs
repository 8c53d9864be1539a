/*
 * Runs an external acquisition program for one procedure and collects the files it leaves behind.
 * StartAcquisitionProcess builds an exchange file through TemplateBuilder from the template, the
 * procedure info and the shared input folder, then launches the program with that file's path as
 * its argument and blocks until it exits. EndAcquisitionProcess then moves every other file from
 * the shared folder tree into the output folder and tells the end handler whether any were found.
 * The executable path, input folder, output folder and patient info must be set before starting.
 * The camera-related interface members return fixed empty values.
 */
using System;
using System.IO;
using DICOMIZERInterfaces;
using System.Diagnostics;

namespace DICOMCommon
{
    public class EXAPAcquisition : IAcquisition
    {
        private string _pathToEXE;
        private string _sharedFolder;
        private ProcedureInfo _procInfo;
        private string _ImagesPath;
        private OnAcquisitionProcessEnd _OnAcquisitionProcessEndHandler;
        private string _PathToTemplate;
        /// <summary>
        /// Holds the exchange file's name, set by BuildEXAPExchangeFile. LoadAcquiredImages uses it
        /// to tell that file apart from acquired ones.
        /// </summary>
        private string outFile = "";

        public string PathToExternalExecutable
        {
            set { _pathToEXE = value; }
        }

        public string InputFolder
        {
            set { _sharedFolder = value; }
        }

        public object InputPatientInfo
        {
            set
            {
                // A value that is not a ProcedureInfo leaves the field null instead of throwing.
                _procInfo = value as ProcedureInfo;
            }
        }

        public string OutputFolder
        {
            set { _ImagesPath = value; }
        }

        public object VideoStreamOutput {
            set { }
        }

        public OnAcquisitionProcessEnd OnAcquisitionProcessEndHandler
        {
            get
            {
                return _OnAcquisitionProcessEndHandler;
            }
            set
            {
                _OnAcquisitionProcessEndHandler = value;
            }
        }

        public OnAcquisitionProcessStart OnAcquisitionProcessStartHandler { get; set; }
        public OnFileAcquisitionStart OnFileAcquisitionStartHandler { get; set; }
        public OnFileAcquisitionEnd OnFileAcquisitionEndHandler { get; set; }
        public OnFileAcquisitionError OnFileAcquisitionErrorHandler { get; set; }

        public bool IsCamera => false;

        public int CameraResolutionX => 0;
        public int CameraResolutionY => 0;
        public string SourceName => "";
        public int SourcesCount => 0;

        public EXAPAcquisition(string PathToTemplate) 
        {
            _PathToTemplate = PathToTemplate;
        }

        public void StartAcquisitionProcess() 
        {
            StartExternalProcess(BuildEXAPExchangeFile(_PathToTemplate));
        }

        /// <summary>
        /// StartExternalProcess calls this once the program exits. The handler, if set, gets true
        /// only when files besides the exchange file were moved.
        /// </summary>
        public void EndAcquisitionProcess()
        {
            bool HasImages = LoadAcquiredImages();
            if (_OnAcquisitionProcessEndHandler != null)
            {
                _OnAcquisitionProcessEndHandler(HasImages);
            }
        }

        public void AcquireFile()
        {
        }

        public string GetSourceName(short SourceIndex) => "";

        public bool SetImageSource(int SourceIndex, out string ErrorMessage) 
        {
            ErrorMessage = "";
            return true;
        }

        public void ResizeVideoWindow(int left, int top, int width, int height)
        {
        }

        public void RemoveImage()
        {
        }

        public void RemoveAllImages()
        {
        }

        public string BuildEXAPExchangeFile(string PathToTemplate)
        {
            FileInfo fileInfo= new FileInfo(PathToTemplate);
            // The name keeps the template's extension, so a template ending in .xml gives
            // PatientData.xml.
            outFile = "PatientData" + fileInfo.Extension;
            return TemplateBuilder.ReplaceParametersAndSave(PathToTemplate, _procInfo, _sharedFolder, outFile, false);
        }

        private void StartExternalProcess(string pathToXML)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = _pathToEXE;
                process.StartInfo.Arguments = pathToXML;
                process.Start();
                // This blocks the calling thread until the external program closes, so files are
                // collected only after it finishes.
                process.WaitForExit();
            }
            EndAcquisitionProcess();
        }

        public bool LoadAcquiredImages()
        {
            if (!Directory.Exists(_ImagesPath))
            {
                Directory.CreateDirectory(_ImagesPath);
            }
            string[] allImageFilePaths = Directory.GetFiles(_sharedFolder, "*.*",System.IO.SearchOption.AllDirectories);
            // A single file in the tree is taken to be the exchange file alone, meaning nothing
            // was acquired.
            if (allImageFilePaths.Length == 1)
            {
                File.Delete(Path.Combine(_sharedFolder, outFile));
                return false;
            }
            foreach (string filepath in allImageFilePaths)
            {
                if (filepath == Path.Combine(_sharedFolder, outFile))
                    continue;
                // Files from subfolders land flat in the output folder under their own names.
                // File.Copy does not overwrite, so a name already present there throws; copying
                // and then deleting acts as a move.
                String newDestination = _ImagesPath + "\\" + new FileInfo(filepath).Name;
                File.Copy(filepath, newDestination);
                File.Delete(filepath);
            }
            // The exchange file, left behind by the loop, is deleted here.
            File.Delete(Path.Combine(_sharedFolder, outFile));
            return true;
        }


    }
}
