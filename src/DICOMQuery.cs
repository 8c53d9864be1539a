/*
 * Builds a study-level DICOM C-FIND request from patient and study criteria and turns response
 * datasets into DicomQueryEntry objects made of strings. DicomQueryEntry.CreateQueryObject lists
 * the attributes to return. DICOMQuery.BuildRetrieveQuery adds the character set, the query level
 * and the match values, and Run passes the result with the connection settings to PerformQuery.
 * OnStudyQueryResponseRecieved converts a response and hands it to QueryResultUpdatingHookHandler
 * subscribers. It then stops the query if Cancel has set the shared _Canceled flag. Entries can be
 * copied, compared field by field and ordered by a field name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rzdcxLib;
using System.Runtime.InteropServices;
using System.Threading;

namespace DICOMCommon
{
    /// <summary>
    /// Holds one study match as plain strings exactly as read, so dates, times and counts are never
    /// parsed into other types.
    /// </summary>
    public class DicomQueryEntry
    {
        public string PatientName { get; set; }
        public string PatientID { get; set; }
        public string PatientBirthDate { get; set; }
        public string PatientSex { get; set; }
        public string StudyID { get; set; }
        public string StudyUID { get; set; }
        public string StudyDescription { get; set; }
        public string StudyDate { get; set; }
        public string StudyTime { get; set; }
        public string ModalitiesInStudy { get; set; }
        public string AccessionNumber { get; set; }
        public string ReferringPhysiciansName { get; set; }
        public string NumberOfStudyRelatedSeries { get; set; }
        public string NumberOfStudyRelatedInstances { get; set; }
        /// <summary>
        /// Sets only the patient fields, StudyDate, ModalitiesInStudy and AccessionNumber to empty
        /// strings. StudyUID, StudyID, StudyTime, StudyDescription, ReferringPhysiciansName and
        /// both counts stay null, and IsEqual treats null and empty as different.
        /// </summary>
        public DicomQueryEntry()
        {
            this.PatientName = "";
            this.PatientID = "";
            this.PatientBirthDate = "";
            this.PatientSex = "";
            this.StudyDate = "";
            this.ModalitiesInStudy = "";
            this.AccessionNumber = "";
        }
        /// <summary>
        /// Copies every field except StudyDescription, which stays null in the copy; fromQE is
        /// dereferenced directly, so it must not be null.
        /// </summary>
        public DicomQueryEntry(DicomQueryEntry fromQE)
        {
            this.PatientID = fromQE.PatientID;
            this.PatientName = fromQE.PatientName;
            this.PatientBirthDate = fromQE.PatientBirthDate;
            this.PatientSex = fromQE.PatientSex;
            this.AccessionNumber = fromQE.AccessionNumber;
            this.ModalitiesInStudy = fromQE.ModalitiesInStudy;
            this.StudyUID = fromQE.StudyUID;
            this.ReferringPhysiciansName = fromQE.ReferringPhysiciansName;
            this.NumberOfStudyRelatedSeries = fromQE.NumberOfStudyRelatedSeries;
            this.NumberOfStudyRelatedInstances = fromQE.NumberOfStudyRelatedInstances;
            this.StudyID = fromQE.StudyID;
            this.StudyDate = fromQE.StudyDate;
            this.StudyTime= fromQE.StudyTime;
        }
        /// <summary>
        /// True only when all eleven listed fields match by ordinal string equality.
        /// StudyDescription and the two count fields are ignored, so entries that differ only there
        /// are still equal.
        /// </summary>
        public bool IsEqual(DicomQueryEntry newRec)
        {
            if( this.PatientID == newRec.PatientID 
                && this.PatientName == newRec.PatientName 
                && this.PatientBirthDate == newRec.PatientBirthDate 
                && this.PatientSex == newRec.PatientSex 
                && this.AccessionNumber == newRec.AccessionNumber 
                && this.ModalitiesInStudy == newRec.ModalitiesInStudy 
                && this.StudyUID == newRec.StudyUID 
                && this.ReferringPhysiciansName == newRec.ReferringPhysiciansName
                && this.StudyID == newRec.StudyID 
                && this.StudyDate == newRec.StudyDate 
                && this.StudyTime == newRec.StudyTime)
                return true;
            return false;
        }
        /// <summary>
        /// "ASC" gives String.Compare(v1, v2), and any other Order text swaps the operands for
        /// descending order. The comparison is textual, not numeric: with "ASC", a
        /// NumberOfStudyRelatedSeries of "10" sorts before "9". An unknown field name yields "" on
        /// both sides and so returns 0.
        /// </summary>
        public int Compare (DicomQueryEntry toCompare, String byField, String Order)
        {
            String v1 = this.GetValueByFieldName(byField);
            String v2 = toCompare.GetValueByFieldName(byField);
            if (Order == "ASC")
                return String.Compare(v1, v2);
            else
                return String.Compare(v2, v1);

        }
        /// <summary>
        /// The match on the name is exact and case-sensitive. Any name not listed, StudyDescription
        /// included, returns an empty string rather than throwing.
        /// </summary>
        public String GetValueByFieldName(String byField)
        {
            switch (byField)
            {
                case "PatientID":
                    return this.PatientID;
                case "PatientName":
                    return this.PatientName;
                case "PatientBirthDate":
                    return this.PatientBirthDate;
                case "PatientSex":
                    return this.PatientSex;
                case "AccessionNumber":
                                   return this.AccessionNumber;
                case "ModalitiesInStudy":
                    return this.ModalitiesInStudy;
                case "StudyUID":
                    return this.StudyUID;
                case "ReferringPhysiciansName":
                    return this.ReferringPhysiciansName;
                case "StudyID":
                    return this.StudyID;
                case "StudyDate":
                    return this.StudyDate;
                case "StudyTime":
                    return this.StudyTime;
                case "NumberOfStudyRelatedSeries":
                    return this.NumberOfStudyRelatedSeries;
                case "NumberOfStudyRelatedInstances":
                    return this.NumberOfStudyRelatedInstances;
            }
            return "";
        }
        public DicomQueryEntry(DCXOBJ study)
        {
            // Transcoding is chosen per response. When the response's character set contains
            // "192", as in the ISO_IR 192 value that BuildRetrieveQuery sends for Unicode,
            // PatientID, PatientName, StudyDescription and ReferringPhysiciansName are read with
            // transcoding; all other fields are read without it.
            bool useTranscoding = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.SpecificCharacterSet, false).Contains("192");

            PatientID = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.PatientID, useTranscoding);
            // A PatientID that reads back as the literal text "<null>" is stored as empty; no
            // other field gets this treatment.
            if (PatientID == "<null>")
                PatientID = String.Empty;
            PatientName = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.PatientName, useTranscoding);
            PatientBirthDate = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.PatientBirthDate, false);
            PatientSex = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.PatientSex, false);
            AccessionNumber = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.AccessionNumber, false);
            ModalitiesInStudy = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.ModalitiesInStudy, false);
            // All spaces are removed first, then one trailing backslash, which is the DICOM value
            // separator; "CT \MR\" becomes "CT\MR". The Length check keeps Substring from failing
            // on an empty value.
            ModalitiesInStudy = ModalitiesInStudy.Replace(" ", String.Empty);
            if (ModalitiesInStudy.Length > 0 && ModalitiesInStudy.Substring(ModalitiesInStudy.Length - 1, 1) == "\\")
            {
                // incoming studies has a trailing "\" in the moan
                ModalitiesInStudy = ModalitiesInStudy.Substring(0, ModalitiesInStudy.Length - 1);
            }
            StudyUID = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.StudyInstanceUID, false);
            StudyDescription = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.StudyDescription, useTranscoding);
            ReferringPhysiciansName = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.ReferringPhysicianName, useTranscoding);
            NumberOfStudyRelatedSeries = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.NumberOfStudyRelatedSeries, false);
            // An empty series count is reported as "1"; the instance count has no such default.
            if (NumberOfStudyRelatedSeries == "")
                NumberOfStudyRelatedSeries = "1";
            NumberOfStudyRelatedInstances = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.NumberOfStudyRelatedInstances, false);
            StudyID = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.StudyID, false);
            StudyDate = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.StudyDate, false);
            StudyTime = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.StudyTime, false);
        }

        /// <summary>
        /// Each attribute is inserted empty, which under C-FIND rules asks the peer to return its
        /// value for every match. The tags here are the ones the DicomQueryEntry(DCXOBJ)
        /// constructor reads back, apart from SpecificCharacterSet, which BuildRetrieveQuery adds.
        /// </summary>
        static public DCXOBJ CreateQueryObject()
        {
            DCXOBJ retOBJ = new DCXOBJClass();
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.PatientID, false, "");	//insert patient return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.PatientName, false, "");	//insert patient return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.PatientBirthDate, false, "");	//insert patient return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.PatientSex, false, "");	//insert patient return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.AccessionNumber, false, "");	//insert study return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.ModalitiesInStudy, false, "");	//insert study return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.StudyInstanceUID, false, "");	//insert study return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.StudyDescription, false, "");	//insert study return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.ReferringPhysicianName, false, "");	//insert study return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.NumberOfStudyRelatedSeries, false, "");	//insert study return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.NumberOfStudyRelatedInstances, false, "");	//insert study return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.StudyID, false, "");	//insert study return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.StudyDate, false, "");	//insert study return key
            DCXFunctions.InsertElement(retOBJ, DICOM_TAGS_ENUM.StudyTime, false, "");	//insert study return key

            return retOBJ;
        }
    }

    /// <summary>
    /// The list is created in the constructor and has no setter, so QueryEntries is never null;
    /// callers can still add or remove entries.
    /// </summary>
    public class DicomQueryResultsList
    {
        private List<DicomQueryEntry> _QueryEntries;
        public List<DicomQueryEntry> QueryEntries 
        {
            get { return _QueryEntries; }
        }
        public DicomQueryResultsList()
        {
            this._QueryEntries = new List<DicomQueryEntry>();
        }
   }

    public partial class DICOMQuery
    {
        public const string StudyRootInformationModelFIND = "1.2.840.10008.5.1.4.1.2.2.1";
        /// <summary>
        /// _Canceled is set by Cancel and read in the response callback. _CancelCount counts how
        /// many times that callback has thrown for cancellation.
        /// </summary>
        private Boolean _Canceled = false;
        private int _CancelCount = 0;
        /// <summary>
        /// Selects UTF-8 or Latin-1 for the request's character set and for how PatientName and
        /// PatientID are encoded.
        /// </summary>
        private Boolean _UseUnicode = false;
        public bool WasCanceled()
        {
            return this._Canceled;
        }
        public string PatientName { get; set; }
        public string PatientID { get; set; }
        public string PatientSex { get; set; }
        public string AccessionNumber { get; set; }
        public string StudyDate { get; set; }
        public string BirthDate { get; set; }

        /// <summary>
        /// This overload sends empty BirthDate and PatientSex, which C-FIND treats as matching any
        /// value.
        /// </summary>
        public DICOMQuery(string inPatientName, string inPatientID, string inAccessionNumber, string inStudyDate, Boolean inUseUnicode)
        {
            this._UseUnicode = inUseUnicode;
            this.PatientID = inPatientID;
            this.PatientName = inPatientName;
            this.AccessionNumber = inAccessionNumber;
            this.StudyDate = inStudyDate;
            this.BirthDate = "";
            this.PatientSex = "";
        }
        public DICOMQuery(string inPatientName, string inPatientID, string inAccessionNumber, string inStudyDate, string inBirthDate, string inSex, Boolean inUseUnicode)
        {
            this._UseUnicode = inUseUnicode;
            this.PatientID = inPatientID;
            this.PatientName = inPatientName;
            this.AccessionNumber = inAccessionNumber;
            this.StudyDate = inStudyDate;
            this.BirthDate = inBirthDate;
            this.PatientSex = inSex;
        }

        /// <summary>
        /// Subscribers receive the converted entry, whether Cancel has been called, and an error
        /// text that OnStudyQueryResponseRecieved passes as empty.
        /// </summary>
        public delegate void QueryResultUpdatingHook(DicomQueryEntry newRec, Boolean Cancel, String ErrMess); 
        public event QueryResultUpdatingHook QueryResultUpdatingHookHandler;

        /// <summary>
        /// Only sets the flag that OnStudyQueryResponseRecieved checks after it has notified
        /// subscribers.
        /// </summary>
        public void Cancel()
        {
            this._Canceled = true;
        }

        public void Run(int TimeOut, string LocalAE, string TargetAE, string Host, UInt16 Port, string LogName, bool useTLS, DicomSecurity ds)
        {
            PerformQuery(BuildRetrieveQuery(), TimeOut, LocalAE, TargetAE, Host, Port, LogName, useTLS, ds);
        }

        private DCXOBJ BuildRetrieveQuery()
        {
            DCXOBJ retVal = DicomQueryEntry.CreateQueryObject();

            // The declared character set has to agree with how SetElementStringValue encodes
            // PatientName and PatientID below, so both follow _UseUnicode.
            if (_UseUnicode)
                DCXFunctions.InsertElement(retVal, DICOM_TAGS_ENUM.SpecificCharacterSet, false, "ISO_IR 192");    //set char set. utf8
            else
                DCXFunctions.InsertElement(retVal, DICOM_TAGS_ENUM.SpecificCharacterSet, false, "ISO_IR 100");    //set char set. layting1

            DCXELM tCurElm = new DCXELMClass(); 
            tCurElm.Init((int)DICOM_TAGS_ENUM.QueryRetrieveLevel); //query retrieve level
            tCurElm.Value = "STUDY";
            retVal.insertElement(tCurElm);
            tCurElm.Init((int)DICOM_TAGS_ENUM.PatientName); //query patient name
            DCXFunctions.SetElementStringValue(tCurElm, _UseUnicode, PatientName);
            retVal.insertElement(tCurElm);
            tCurElm.Init((int)DICOM_TAGS_ENUM.PatientID); //query patient id
            DCXFunctions.SetElementStringValue(tCurElm, _UseUnicode, PatientID);
            retVal.insertElement(tCurElm);
            // PatientSex, AccessionNumber, StudyDate and BirthDate are assigned as they are,
            // without the Unicode handling used for the name and ID. An empty value leaves that
            // key as a universal match.
            tCurElm.Init((int)DICOM_TAGS_ENUM.PatientSex); //patient sex
            tCurElm.Value = PatientSex;
            retVal.insertElement(tCurElm);
            tCurElm.Init((int)DICOM_TAGS_ENUM.AccessionNumber); //accession number
            tCurElm.Value = AccessionNumber;
            retVal.insertElement(tCurElm);
            tCurElm.Init((int)DICOM_TAGS_ENUM.StudyDate); //study date
            tCurElm.Value = StudyDate;
            retVal.insertElement(tCurElm);
            tCurElm.Init((int)DICOM_TAGS_ENUM.PatientBirthDate); //birth day
            tCurElm.Value = BirthDate;
            retVal.insertElement(tCurElm);
            return retVal;
        }

        /// <summary>
        /// Subscribers are notified before any cancel handling. The first response that arrives
        /// after Cancel is therefore still delivered, with Cancel passed as true.
        /// </summary>
        private void OnStudyQueryResponseRecieved(DCXOBJ obj)
        {
            DicomQueryEntry study = new DicomQueryEntry(obj);
            // Copying the delegate to a local keeps the null check and the call on the same
            // subscriber list, even if a subscriber detaches in between.
            QueryResultUpdatingHook handler = QueryResultUpdatingHookHandler;

            if (handler != null)
            {
                handler(study, this._Canceled, "");
            }

            // After cancellation, the first call throws the COMException below and raises
            // _CancelCount to 1. Any later call finds the count above zero and aborts the current
            // thread instead.
            if( this._CancelCount> 0)
            {
                Thread.CurrentThread.Abort();
            }
            
            if (_Canceled)
            {
                this._CancelCount++;
                // The COMException carries E_ABORT as its HRESULT, so it reports an aborted
                // operation as a COM error code.
                int hr = unchecked((int)0x80004004);  // E_ABORT
                throw new COMException("Query canceled", hr);
            }
        }
    }
}
