/*
 * Models local-archive study rows and pages through them for display. ArchiveItem holds one
 * study's patient, study and source fields and can return any of them as text by property name,
 * which its Compare uses to order two items. LocalArchiveDataHandler pulls the full list through
 * the GetLocalArchiveData delegate, narrows it with an ArchiveFilter, sorts it by a named field
 * and slices it into pages. The expected order is ReloadAllStudies, optionally SortResults, then
 * SetPaging and LoadCurrentPage. PreviousPage or NextPage is followed by LoadCurrentPage to move
 * between pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Globalization;

namespace DICOMCommon
{
    public class ArchiveItem
    {
        private int _Id;
        private String _PatientName;
        private String _PatientID;
        private String _PatientSex;
        private String _PatientBirthDate;
        private String _StudyInstanceUID;
        /// <summary>
        /// Study and birth dates are kept as raw text; ReloadAllStudies parses Study_Date as
        /// yyyyMMdd only while filtering.
        /// </summary>
        private String _StudyDate;
        private String _Status;
        private DateTime _CreationDate;
        private String _AccessionNumber;
        private String _AETitle;
        private String _Host;
        private Int32 _Port;
        private String _InstitutionName;
        private String _StudyDescription;
        private String _ModalitiesInStudy;
        private String _BodyPartExamined;
        private Int32 _SeriesNum;
        private Int32 _ImagesNum;
        public int Id
        {
            get
            {
                return _Id;
            }
            set
            {
                _Id = value;
            }
        }
        public String Patient_Name
        {
            get
            {
                return _PatientName;
            }
            set
            {
                _PatientName = value;
            }
        }
        public String Patient_ID
        {
            get
            {
                return _PatientID;
            }
            set
            {
                _PatientID = value;
            }
        }
        public String Patient_Sex
        {
            get
            {
                return _PatientSex;
            }
            set
            {
                _PatientSex = value;
            }
        }
        public String Patient_Birth_Date
        {
            get
            {
                return _PatientBirthDate;
            }
            set
            {
                _PatientBirthDate = value;
            }
        }
        public String Study_Instance_UID
        {
            get
            {
                return _StudyInstanceUID;
            }
            set
            {
                _StudyInstanceUID = value;
            }
        }
        public String Study_Date
        {
            get
            {
                return _StudyDate;
            }
            set
            {
                _StudyDate = value;
            }
        }
        public String Status
        {
            get
            {
                return _Status;
            }
            set
            {
                _Status = value;
            }
        }
        public DateTime CreationDate
        {
            get
            {
                return _CreationDate;
            }
            set
            {
                _CreationDate = value;
            }
        }
        public String AccessionNumber
        {
            get
            {
                return _AccessionNumber;
            }
            set
            {
                _AccessionNumber = value;
            }
        }
        public String AETitle
        {
            get
            {
                return _AETitle;
            }
            set
            {
                _AETitle = value;
            }
        }
        public String Host
        {
            get
            {
                return _Host;
            }
            set
            {
                _Host = value;
            }
        }
        public Int32 Port
        {
            get
            {
                return _Port;
            }
            set
            {
                _Port = value;
            }
        }
        public String Institution_Name
        {
            get
            {
                return _InstitutionName;
            }
            set
            {
                _InstitutionName = value;
            }
        }
        public String Study_Description
        {
            get
            {
                return _StudyDescription;
            }
            set
            {
                _StudyDescription = value;
            }
        }
        public String Modalities_In_Study
        {
            get
            {
                return _ModalitiesInStudy;
            }
            set
            {
                _ModalitiesInStudy = value;
            }
        }
        public String Body_Part_Examined
        {
            get
            {
                return _BodyPartExamined;
            }
            set
            {
                _BodyPartExamined = value;
            }
        }
        public Int32 Series_Num
        {
            get
            {
                return _SeriesNum;
            }
            set
            {
                _SeriesNum = value;
            }
        }
        public Int32 Images_Num
        {
            get
            {
                return _ImagesNum;
            }
            set
            {
                _ImagesNum = value;
            }
        }

        public ArchiveItem(Int32 pId,
                           String pPatientID,
                           String pPatientName,
                           String pPatientSex,
                           String pPatientBirthDate,
                           String pStudyInstanceUID,
                           String pStudyDate,
                           String pStatus,
                           DateTime pCreationDate,
                           String pAccessionNumber,
                           String pAETitle,
                           String pHost,
                           Int32 pPort,
                           string pInstitutionName,
                           Int32 pSeriesNum,
                           Int32 pImagesNum,
                           string pStudyDescription,
                           string pModalitiesInStudy,
                           string pBodyPartExamined)
        {
            this._PatientName = pPatientName;
            this._PatientID = pPatientID;
            this._PatientSex = pPatientSex;
            this._PatientBirthDate = pPatientBirthDate;
            this._Id = pId;
            this._StudyInstanceUID = pStudyInstanceUID;
            this._StudyDate = pStudyDate;
            this._Status = pStatus;
            this._CreationDate = pCreationDate;
            this._AccessionNumber = pAccessionNumber;
            this._AETitle = pAETitle;
            this._Host = pHost;
            this._Port = pPort;
            this._InstitutionName = pInstitutionName;
            this._SeriesNum = pSeriesNum;
            this._ImagesNum = pImagesNum;
            this._StudyDescription = pStudyDescription;
            this._ModalitiesInStudy = pModalitiesInStudy;
            this._BodyPartExamined = pBodyPartExamined;
        }

        /// <summary>
        /// Copies every field from fromItem, so LoadCurrentPage can hand out items whose edits do
        /// not reach the full list; a null fromItem throws on the first field read.
        /// </summary>
        public ArchiveItem(ArchiveItem fromItem)
        {
            this._PatientName = fromItem._PatientName;
            this._PatientID = fromItem._PatientID;
            this._PatientSex = fromItem._PatientSex;
            this._PatientBirthDate = fromItem._PatientBirthDate;
            this._Id = fromItem._Id;
            this._StudyInstanceUID = fromItem._StudyInstanceUID;
            this._StudyDate = fromItem._StudyDate;
            this._Status = fromItem._Status;
            this._CreationDate = fromItem._CreationDate;
            this._AccessionNumber = fromItem._AccessionNumber;
            this._AETitle = fromItem._AETitle;
            this._Host = fromItem._Host;
            this._Port = fromItem._Port;
            this._InstitutionName = fromItem._InstitutionName;
            this._SeriesNum = fromItem._SeriesNum;
            this._ImagesNum = fromItem._ImagesNum;
            this._StudyDescription = fromItem._StudyDescription;
            this._ModalitiesInStudy = fromItem._ModalitiesInStudy;
            this._BodyPartExamined = fromItem._BodyPartExamined;
                
        }

        /// <summary>
        /// Returns the culture-sensitive string.Compare of both items' values for byField, negative
        /// when this item goes first. Any Order other than "ASC" swaps the arguments and gives
        /// descending order. A name that GetValueByFieldName does not know yields "" on both sides,
        /// so the items compare as equal.
        /// </summary>
        public int Compare(ArchiveItem toCompare, string byField, string Order)
        {
            string val = GetValueByFieldName(byField);
            string valToCompare = toCompare.GetValueByFieldName(byField);
            if (Order == "ASC")
            {
                return string.Compare(val, valToCompare);
            }
            else
            {
                return string.Compare(valToCompare, val);
            }
        }

        /// <summary>
        /// Maps a name spelled like the public property, underscores included, to that property's
        /// value as text; Port, Series_Num and Images_Num are turned into strings with ToString. Id
        /// and CreationDate have no case, and any unknown name falls through to an empty string.
        /// </summary>
        public string GetValueByFieldName(string byField)
        {
            switch (byField)
            {
                case "Patient_ID":
                    return this.Patient_ID;
                
                case "Patient_Name":
                    return this.Patient_Name;
                
                case "Patient_Birth_Date":
                    return this.Patient_Birth_Date;
                
                case "Patient_Sex":
                    return this.Patient_Sex;
                
                case "Study_Instance_UID":
                    return this.Study_Instance_UID;
                
                case "Study_Date":
                    return this.Study_Date;
                
                case "Status":
                    return this.Status;
                
                case "AccessionNumber":
                    return this.AccessionNumber;
                
                case "AETitle":
                    return this.AETitle;
                
                case "Port":
                    return this.Port.ToString();
                
                case "Host":
                    return this.Host;
                
                case "Institution_Name":
                    return this.Institution_Name;
                
                case "Series_Num":
                    return this.Series_Num.ToString();

                case "Images_Num":
                    return this.Images_Num.ToString();

                case "Study_Description":
                    return this.Study_Description;

                case "Modalities_In_Study":
                    return this.Modalities_In_Study;

                case "Body_Part_Examined":
                    return this.Body_Part_Examined;

            }
            return "";
        }
    }

    /// <summary>
    /// Criteria for ReloadAllStudies. An empty text field means no restriction; a non-empty one
    /// must appear, case-sensitively, inside the study's value. Each date applies only when its
    /// check flag is true, and only the date part is compared.
    /// </summary>
    public class ArchiveFilter
    {
        public String Patient_Name = "";
        public String Patient_ID = "";
        public bool checkDateExact;
        public DateTime dateExact;
        public bool checkDateFrom;
        public DateTime dateStartDate;
        public bool checkDateTo;
        public DateTime dateEndDate;
        public String AccessionNumber = "";
        public String Institution_Name = "";
        public String Study_Description = "";
        public String Modality = "";
        public String Body_Part_Examined = "";
    }

    /// <summary>
    /// Keeps the filtered and sorted full list in _AllStudies and copies of the current page in
    /// _CurrentPageStudies. The page list instance is created once and then only cleared and
    /// refilled, so a control bound to CurrentPageStudies keeps the same list.
    /// </summary>
    public class LocalArchiveDataHandler
    {
        /// <summary>
        /// Stays 1 until SetPaging computes the real count.
        /// </summary>
        private int _TotalPageCount=1;
        public BindingList<ArchiveItem> CurrentPageStudies
        {
            get { return this._CurrentPageStudies; }
        }
        public int TotalPageCount
        {
            get { return this._TotalPageCount; }
        }
        public int CurrentPageNumber
        {
            get { return this._CurrentPageNumber; }
        }
        public string CurrentSortOrder
        {
            get { return this._CurrentSortOrder; }
        }
        /// <summary>
        /// Counts the whole filtered list, not just the current page.
        /// </summary>
        public int AllStudiesCount
        {
            get { return this._AllStudies.Count; }
        }

        private GetLocalArchiveData _GetLocalArchiveData;
        private int _PageSize = 20;
        private BindingList<ArchiveItem> _AllStudies;
        private BindingList<ArchiveItem> _CurrentPageStudies;
        private int _CurrentPageNumber = 1;
        private String _CurrentSortField;
        /// <summary>
        /// Holds "ASC", "DESC" or empty. It is empty after a reload, so the next SortResults on any
        /// field starts ascending.
        /// </summary>
        private String _CurrentSortOrder;

        public LocalArchiveDataHandler(GetLocalArchiveData GetLocalArchiveDataHandler)
        {
            _GetLocalArchiveData = GetLocalArchiveDataHandler;
            _AllStudies = new BindingList<ArchiveItem>();
            _CurrentPageStudies = new BindingList<ArchiveItem>();
        }

        public void ReloadAllStudies(ArchiveFilter fltr)
        {
            // The delegate's list replaces the previous one entirely, and the filter then removes
            // items from it in place.
            _AllStudies = _GetLocalArchiveData();
            if (fltr!=null)
            {
                // Walking down from the last index lets an item be removed without shifting the
                // indexes still to be visited. Every removal is followed by continue, so later
                // tests never read the slot just removed.
                for(int i = _AllStudies.Count-1; i>=0; i--)
                {
                    if (fltr.Patient_Name != "" && !_AllStudies[i].Patient_Name.Contains(fltr.Patient_Name)) { _AllStudies.Remove(_AllStudies[i]); continue; }
                    if (fltr.Patient_ID != "" && !_AllStudies[i].Patient_ID.Contains(fltr.Patient_ID)) { _AllStudies.Remove(_AllStudies[i]); continue; }
                    try
                    {
                        string format = "yyyyMMdd";
                        CultureInfo provider = CultureInfo.InvariantCulture;
                        // A Study_Date that is null or not exactly in yyyyMMdd form throws here.
                        // The empty catch then skips every date test, so such a study passes the
                        // date filters.
                        DateTime StudyDate = DateTime.ParseExact(_AllStudies[i].Study_Date, format, provider);
                        if (fltr.checkDateExact && StudyDate.Date != fltr.dateExact.Date)
                        {
                            _AllStudies.Remove(_AllStudies[i]);continue;
                        }
                        // Both bounds are inclusive, so a study on the start or end day is kept,
                        // and either bound may be used alone.
                        if (fltr.checkDateFrom || fltr.checkDateTo)
                        {
                            if (fltr.checkDateFrom && StudyDate.Date < fltr.dateStartDate.Date)
                            {
                                _AllStudies.Remove(_AllStudies[i]); continue;
                            }
                            if (fltr.checkDateTo && StudyDate.Date> fltr.dateEndDate.Date)
                            {
                                _AllStudies.Remove(_AllStudies[i]); continue;
                            }
                        }
                    }
                    catch {}
                    // These text tests run after the date block whether or not the date parsed.
                    if (fltr.AccessionNumber != "" && !_AllStudies[i].AccessionNumber.Contains(fltr.AccessionNumber)) { _AllStudies.Remove(_AllStudies[i]); continue; }
                    if (fltr.Institution_Name != "" && !_AllStudies[i].Institution_Name.Contains(fltr.Institution_Name)) { _AllStudies.Remove(_AllStudies[i]); continue; }
                    if (fltr.Study_Description != "" && !_AllStudies[i].Study_Description.Contains(fltr.Study_Description)) { _AllStudies.Remove(_AllStudies[i]); continue; }
                    if (fltr.Modality != "" && !_AllStudies[i].Modalities_In_Study.Contains(fltr.Modality)) { _AllStudies.Remove(_AllStudies[i]); continue; }
                    if (fltr.Body_Part_Examined != "" && !_AllStudies[i].Body_Part_Examined.Contains(fltr.Body_Part_Examined)) { _AllStudies.Remove(_AllStudies[i]); continue; }
                }
            }
            // The reloaded list is in the delegate's order, so no earlier sort state applies to
            // it.
            _CurrentSortField = ""; _CurrentSortOrder = "";
        }
        /// <summary>
        /// Calling again with the field already sorted on flips between ascending and descending,
        /// while a different field starts ascending. The state changes even when the list is empty
        /// and nothing is sorted.
        /// </summary>
        public void SortResults(String DataPropertyName)
        {
            if (DataPropertyName == _CurrentSortField)
            {
                if (_CurrentSortOrder == "ASC") _CurrentSortOrder = "DESC"; else _CurrentSortOrder = "ASC";
            }
            else
            {
               _CurrentSortField = DataPropertyName; _CurrentSortOrder = "ASC";
            }

            if (_AllStudies.Count == 0) return;
            // This is an insertion sort into a new list: each item goes before the first placed
            // item it compares strictly below, otherwise at the end, so equal items keep their
            // earlier order. Example ascending on B, A, C: the list is [B], then A is below B
            // giving [A, B], then C is below neither giving [A, B, C]. The cost grows with the
            // square of the count.
            BindingList<ArchiveItem> SortedResult = new BindingList<ArchiveItem>();
            SortedResult.Add(_AllStudies[0]);
            Boolean inserted = false;
            for (int i = 1; i < _AllStudies.Count; i++)
            {
                inserted = false;
                for (int j = 0; j < SortedResult.Count; j++)
                {
                    if (_AllStudies[i].Compare(SortedResult[j], _CurrentSortField, _CurrentSortOrder) < 0)
                    {
                        SortedResult.Insert(j, _AllStudies[i]);
                        inserted = true;
                        break;
                    }
                }
                if (!inserted)
                {
                    SortedResult.Add(_AllStudies[i]);
                }
            }
            // The page list is not touched here; LoadCurrentPage must run to show the new order.
            _AllStudies = SortedResult;
        }
        public void LoadCurrentPage()
        {
            _CurrentPageStudies.Clear();
            // The loop covers indexes (page-1)*size through page*size-1, so page 2 at size 20
            // covers 20 to 39. Indexes at or past the count are skipped, so the last page can be
            // short.
            for (int i = (_CurrentPageNumber - 1) * _PageSize; i < _CurrentPageNumber * _PageSize; i++)
            {
                if (i < _AllStudies.Count) _CurrentPageStudies.Add(new ArchiveItem(_AllStudies[i]));
            }
        }

        /// <summary>
        /// Rows per page are the grid height divided by 25 with integer division: a height of 510
        /// gives 20, and anything under 25 gives 0, which is raised to 1. The page count is the
        /// study count divided by page size, rounded up, so 45 studies at 20 a page give 3 and no
        /// studies give 0. It reads AllStudiesCount, so it belongs after ReloadAllStudies, and it
        /// always returns to page 1.
        /// </summary>
        public void SetPaging(int gridHeight)
        {
            _PageSize = gridHeight / 25;
            if(_PageSize==0)
            {
                _PageSize = 1;
            }
            _TotalPageCount = (int)Math.Ceiling((decimal)this.AllStudiesCount / _PageSize);
            _CurrentPageNumber = 1;
        }

        /// <summary>
        /// Neither this nor NextPage checks bounds; LoadCurrentPage uses the number as it stands.
        /// </summary>
        public void PreviousPage()
        {
            _CurrentPageNumber--;
        }

        public void NextPage()
        {
            _CurrentPageNumber++;
        }


    }
}
