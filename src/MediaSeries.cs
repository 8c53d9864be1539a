/*
 * Groups media items into one DICOM series. The constructor creates a new series instance UID and
 * works out the series folder, and AddMedia collects the items. ToDICOM hands the series to
 * DICOMFileWriter to write series-level elements into each output object. GetFilePaths and
 * GetComments return per-item lists that line up index by index.
 */
using System.Collections.Generic;
using rzdcxLib;
using System.IO;

namespace DICOMCommon
{
    public class MediaSeries : IDicomizable
    {
        private string _SeriesOutputPath;
        private string _SeriesInstanceUID;
        private string _SeriesNumber;
        protected List<BaseMedia> _MediaList;
        public string OutputPath
        {
            get { return _SeriesOutputPath; }
            set { _SeriesOutputPath = value; }
        }

        public bool Converted { get; set; }

        public string SeriesInstanceUID { get { return _SeriesInstanceUID; } }

        public string SeriesNumber { get { return _SeriesNumber; } }

        public List<BaseMedia> MediaList { get { return _MediaList; } }

        /// <summary>
        /// The folder depends on the mode. DICOMDIR mode appends SE plus the series number padded
        /// to three digits, so series 4 gives SE004. Local archive mode appends the new series UID.
        /// Otherwise the study folder is used as is. DICOMDIR wins when both flags are set.
        /// </summary>
        public MediaSeries(int pSeriesNumber, string studyPath, bool useLocalArchive,
            bool createDICOMDIR)
        {
            IDCXUID dcxUID = new DCXUIDClass();
            _SeriesInstanceUID = dcxUID.CreateUID(UID_TYPE.UID_TYPE_SERIES);
            _SeriesNumber = pSeriesNumber.ToString();

            _MediaList = new List<BaseMedia>();
            _SeriesOutputPath = studyPath;

            if (createDICOMDIR)
                _SeriesOutputPath += Path.DirectorySeparatorChar + "SE"
                       + pSeriesNumber.ToString("D3");
            else if (useLocalArchive)
                _SeriesOutputPath += Path.DirectorySeparatorChar + _SeriesInstanceUID;

        }

        #region IDicomizable Members

        public void ToDICOM(DCXOBJ output)
        {
            DICOMFileWriter.InsertSeriesElements(output, this);
        }
        #endregion

        public void AddMedia(BaseMedia media)
        {
            _MediaList.Add(media);
        }

        public string[] GetFilePaths()
        {
            // Each item is cast to FileMedia, so every item in the list must be file-backed; any
            // other media type makes the cast throw.
            string[] paths = new string[_MediaList.Count];

            for (int i = 0; i < _MediaList.Count; i++)
                paths[i] = ((FileMedia)_MediaList[i]).Path;
            return paths;
        }

        public List<string> GetComments()
        {
            List<string> comments = new List<string>();
            for (int i = 0; i < _MediaList.Count; i++)
            {
                // A null comment, or one still equal to the default, yields an empty string. This
                // keeps one entry per item, aligned with GetFilePaths. Unlike BaseMedia, the
                // comparison here does not trim.
                if (((FileMedia)_MediaList[i]).Comment != null &&
                    ((FileMedia)_MediaList[i]).Comment != ((FileMedia)_MediaList[i]).DefaultComment)
                    comments.Add(((FileMedia)_MediaList[i]).Comment);
                else
                    comments.Add("");
            }
            return comments;
        }
    }
}
