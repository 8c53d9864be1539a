/*
 * Drives the conversion of one procedure's media into DICOM files. The constructor prepares the
 * output folders and five MediaSeries. LoadMedias sorts media into those series by type.
 * WriteDICOMFiles then builds and saves one output object per item from procedure, series,
 * instance, media and template data. Template values can overwrite fields of the shared
 * ProcedureInfo, so they carry into later files, and the user's overwrite choice is remembered
 * across files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using rzdcxLib;

namespace DICOMCommon
{
    /// <summary>
    /// Represents a media study
    /// </summary>
    public class MediaStudy
    {
        private ProcedureInfo _ProcedureInfo;
        private ConversionParameters _parameters;
        private List<MediaSeries> _MediaSeries;
        /// <summary>
        /// The five series are added to _MediaSeries in the order images, video, PDF, SR report,
        /// PDF report, which is also the order they are written in.
        /// </summary>
        private MediaSeries _ImagesSeries,
                _VideoSeries,
                _PDFSeries,
                _SRReportSeries,
                _PDFReportSeries;
        /// <summary>
        /// Holds the last answer from the overwrite prompt. Once it is YesToAll, no further prompts
        /// appear for this study.
        /// </summary>
        private OverrideAction _OverrideAction;
        private UpdateProgressBar _UpdateProgressBar;

        /// <summary>
        /// Throws ApplicationException when the output folder is missing and cannot be created. The
        /// inner throw is caught by the same handler, so both failure cases end with the "can not
        /// be created" message.
        /// </summary>
        public MediaStudy(ProcedureInfo prInfo, ConversionParameters parameters,
            UpdateProgressBar pUpdateProgressBar)
        {
            _UpdateProgressBar = pUpdateProgressBar;
            string outputFolder = parameters.outputFolder;
            if (!Directory.Exists(outputFolder))
            {
                try
                {
                    Directory.CreateDirectory(outputFolder);
                    if (!Directory.Exists(outputFolder))
                        throw new ApplicationException("Destination folder is not valid!!!");
                }
                catch (Exception)
                {
                    throw new ApplicationException("Destination folder can not be created!!!");
                }
            }
            // In local archive mode, all output goes under a folder named after the study instance
            // UID.
            if (parameters.useLocalArchive)
            {
                outputFolder = outputFolder + Path.DirectorySeparatorChar + prInfo.StudyInstanceUID;
                Directory.CreateDirectory(outputFolder);
            }
            // ProcedureInfo gets the folder before the PT001/ST001 subfolders are appended, so it
            // points at the study or archive root.
            prInfo.OutputPath = outputFolder; //  has to be after updating output path
            bool createDICOMDIR = parameters.conversionAction ==
                    ConversionAction.CreateDICOMDIR;
            if (createDICOMDIR)
            {
                outputFolder = outputFolder + Path.DirectorySeparatorChar
                    + "PT001" + Path.DirectorySeparatorChar
                    + "ST001";
                Directory.CreateDirectory(outputFolder);
            }

            _ProcedureInfo = prInfo;
            _parameters = parameters;
            _MediaSeries = new List<MediaSeries>();
            // Series numbers are offsets from the procedure's number n: images n, SR report n+1,
            // PDF report n+2, PDF n+3, video n+4. With n = 1 the video series is number 5.
            int seriesNumber = _ProcedureInfo.SeriesNumber;

            _ImagesSeries = new MediaSeries(seriesNumber, outputFolder,
                parameters.useLocalArchive, createDICOMDIR);
            _MediaSeries.Add(_ImagesSeries);

            _VideoSeries = new MediaSeries(seriesNumber + 4, outputFolder,
                parameters.useLocalArchive, createDICOMDIR);
            _MediaSeries.Add(_VideoSeries);

            _PDFSeries = new MediaSeries(seriesNumber + 3, outputFolder,
                parameters.useLocalArchive, createDICOMDIR);
            _MediaSeries.Add(_PDFSeries);

            _SRReportSeries = new MediaSeries(seriesNumber + 1, outputFolder,
                parameters.useLocalArchive, createDICOMDIR);
            _MediaSeries.Add(_SRReportSeries);

            _PDFReportSeries = new MediaSeries(seriesNumber + 2, outputFolder,
                parameters.useLocalArchive, createDICOMDIR);
            _MediaSeries.Add(_PDFReportSeries);


        }

        /// <summary>
        /// Media types not matched below are ignored. Text reports get their format here, before
        /// WriteDICOMFiles runs, because TextReportMedia's CreateOutputDICOM and BuildFileName both
        /// depend on it.
        /// </summary>
        public void LoadMedias(List<BaseMedia> AllMedias)
        {
            foreach (BaseMedia media in AllMedias)
            {
                switch (media.Type)
                {
                    case MediaTypes.Image:
                        _ImagesSeries.AddMedia(media);
                        break;
                    case MediaTypes.Video:
                        _VideoSeries.AddMedia(media);
                        break;
                    case MediaTypes.PDF:
                        // A PDF whose path contains TAKEN_IMAGES is placed in the PDF report
                        // series rather than the plain PDF series.
                        if (((PDFMedia)media).Path.Contains("TAKEN_IMAGES"))
                            _PDFReportSeries.AddMedia(media);
                        else
                            _PDFSeries.AddMedia(media);
                        break;
                    case MediaTypes.TextReport:
                        TextReportMedia trm = (TextReportMedia)media;
                        trm.MyFormat = _parameters.repFormat;
                        trm.ReportTitle = _parameters.reportTitle;
                        if (_parameters.repFormat == ReportFormat.SR)
                            _SRReportSeries.AddMedia(trm);
                        else
                            _PDFReportSeries.AddMedia(trm);
                        break;
                }
            }
        }

        public void WriteDICOMFiles()
        {
            // currProgress counts items across all series for the progress callback. NumOfImages
            // and NumOfSeries are stored on ProcedureInfo at the end.
            int currProgress = 1;
            int NumOfImages = 0;

            int NumOfSeries = 0;

            foreach (MediaSeries mediaSeries in _MediaSeries)
            {
                // Empty series are skipped and not counted, so only series with media get a folder
                // and add to NumOfSeries.
                if (mediaSeries.MediaList.Count == 0)
                    continue;

                NumOfSeries++;

                if (!Directory.Exists(mediaSeries.OutputPath))
                {
                    Directory.CreateDirectory(mediaSeries.OutputPath);
                }

                // Instance numbers restart at 1 in each series. isMultiframe is also reset per
                // series, so only the images series can set it.
                int instanceNumber = 1;
                bool isMultiframe = false;

                foreach (BaseMedia media in mediaSeries.MediaList)
                {
                    // OutputPath starts as the series folder, so CreateOutputDICOM, ToDICOM and
                    // BuildFileName can use it. After saving, it is replaced by the full file
                    // path.
                    media.OutputPath = mediaSeries.OutputPath;
                    DCXOBJ output = media.CreateOutputDICOM();

                    // Procedure, series and instance elements are written before the media's own
                    // content. media.ToDICOM then reads the UIDs back from this same object.
                    _ProcedureInfo.ToDICOM(output);
                    mediaSeries.ToDICOM(output);

                    DICOMFileWriter.InsertInstanceElements(output, instanceNumber);

                    // Text reports in SR format are additionally given the Modality value SR.
                    if (media is TextReportMedia && ((TextReportMedia)media).MyFormat == ReportFormat.SR)
                    {
                        DCXFunctions.InsertElement(output,
                            DICOM_TAGS_ENUM.Modality,
                            false,
                            "SR");
                    }

                    // In multiframe mode, the whole image series goes into this first item's
                    // object in one call, using the path and comment lists. Otherwise each
                    // ImageMedia only receives the configured conversion format.
                    if (mediaSeries == _ImagesSeries)
                    {
                        if (_parameters.isMultiframe)
                        {
                            isMultiframe = true;
                            DICOMFileWriter.InsertMultiframeImage(output,
                                mediaSeries.GetFilePaths(),
                            mediaSeries.GetComments(),
                            mediaSeries.OutputPath);
                        }
                        else if (media is ImageMedia)
                        {
                            ((ImageMedia)media).MyConversionFormat = _parameters.convFormat;
                        }
                    }
                    if (isMultiframe)
                    {
                        // For multiframe output, media.ToDICOM is skipped. The item only copies
                        // the three UIDs from the object, as BaseMedia.ToDICOM would, and gets no
                        // ImageComments element.
                        media.SeriesInstanceUID = DCXFunctions.GetElementValueAsString(output,
						    (int)DICOM_TAGS_ENUM.SeriesInstanceUID,
						    false);

				        media.SOPInstanceUID = DCXFunctions.GetElementValueAsString(output,
						    (int)DICOM_TAGS_ENUM.SOPInstanceUID,
                            false);

                        media.SOPClassUID = DCXFunctions.GetElementValueAsString(output,
						    (int)DICOM_TAGS_ENUM.SOPClassUID,
						    false);
                    }
                    else
                    {
                        media.ToDICOM(output);
                    }
                    // Templates are applied after the media content, so their values are written
                    // last.
                    HandleTemplates(output, media);

                    media.Converted = true;

                    // This runs after ToDICOM, so SOPInstanceUID is already set when local archive
                    // naming uses it.
                    string fileName = media.BuildFileName(instanceNumber,
                        _parameters.conversionAction == ConversionAction.CreateDICOMDIR,
                        _parameters.useLocalArchive);

                    // The user is asked only when the file exists, a prompt callback is registered
                    // and YesToAll has not been chosen. No skips this item without advancing the
                    // counters. Cancel ends the whole write, so NumOfImages and NumOfSeries are
                    // never set.
                    if (File.Exists(fileName) &&
                        DICOMFileWriter._ObtainOverrideActionFromUser != null &&
                        _OverrideAction != OverrideAction.YesToAll)
                    {
                        _OverrideAction = DICOMFileWriter._ObtainOverrideActionFromUser.Invoke(fileName);
                        if (_OverrideAction == OverrideAction.No)
                            continue;
                        else if (_OverrideAction == OverrideAction.Cancel)
                            return;
                    }

                    output.saveFile(fileName);
                    if (media is TextReportMedia && 
                        ((TextReportMedia)media).MyFormat == ReportFormat.PDF)
                    {
                        // After a PDF report is saved, any tmp.pdf in the saved file's folder is
                        // deleted.
                        string pdfFilePath = Path.Combine(new FileInfo(fileName).DirectoryName, "tmp.pdf");
                        if (File.Exists(pdfFilePath))
                        {
                            File.Delete(pdfFilePath);
                        }
                    }

                    media.OutputPath = fileName;
                    // In multiframe mode, the first image item is counted once and the loop leaves
                    // the series, because that object already holds every image.
                    if (isMultiframe)
                    {
                        NumOfImages++;
                        break;
                    }
                    else if (_UpdateProgressBar != null && currProgress < GlobalObjects.CurrentProcedure.FilesCount - 1)
                        _UpdateProgressBar(currProgress);
                    currProgress++;
                    instanceNumber++;
                    NumOfImages++;
                }
            }
            _ProcedureInfo.NumOfImages = NumOfImages;
            _ProcedureInfo.NumOfSeries = NumOfSeries;
        }


        /// <summary>
        /// With templates enabled, the general template is applied first, then the one for the
        /// media type. An empty type-specific path skips the second step.
        /// </summary>
        private void HandleTemplates(DCXOBJ output, BaseMedia media)
        {
            if (_parameters.useTemplate)
            {
                HandleOneTemplate(output, _parameters.templatePath);
                string templatePath = "";
                switch (media.Type)
                {
                    case MediaTypes.Image:
                        templatePath = _parameters.imageTemplatePath;
                        break;
                    case MediaTypes.PDF:
                        templatePath = _parameters.PDFTemplatePath;
                        break;
                    case MediaTypes.Video:
                        templatePath = _parameters.videoTemplatePath;
                        break;
                    case MediaTypes.TextReport:
                        templatePath = _parameters.SRTemplatePath;
                        break;
                }
                if (templatePath != "")
                    HandleOneTemplate(output, templatePath);
            }
        }

        /// <summary>
        /// InsertTemplate returns modality, institution, body part and requested procedure
        /// description through ref. Each non-empty value overwrites the shared ProcedureInfo, so it
        /// also reaches every later file through ProcedureInfo.ToDICOM.
        /// </summary>
        private void HandleOneTemplate(DCXOBJ output, string TemplatePath)
        {
            string modality = "";
            string instName = "";
            string bodyPart = "";
            string reqProcDescr = "";
            DICOMFileWriter.InsertTemplate(output, TemplatePath,
                ref modality, ref instName, ref bodyPart, ref reqProcDescr);
            if (modality != "")
                _ProcedureInfo.Modality = modality;
            if (instName != "")
                _ProcedureInfo.InstitutionName = instName;
            if (bodyPart != "")
                _ProcedureInfo.BodyPartExamined = bodyPart;
            if (reqProcDescr != "")
                _ProcedureInfo.RequestedProcedureDescription = reqProcDescr;
        }

    }
}
