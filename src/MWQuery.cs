/*
 * Builds a Modality Worklist query from filter settings and reports each response as an
 * MWQueryEntry through MWQueryResultUpdatingHookHandler. Run builds the identifier and hands it to
 * PerformQuery with the connection parameters. The identifier takes its top-level keys from
 * MWQueryEntry.CreateQueryObject, and the scheduled step keys are added here. Cancel only sets a
 * flag, and the response handler acts on it when the next response arrives.
 */
using System;
using rzdcxLib;


namespace DICOMCommon
{

	public partial class MWQuery
	{

		public delegate void  MWQueryResultUpdatingHook(MWQueryEntry newRec, Boolean Cancel, string ErrMess);
		public event MWQueryResultUpdatingHook MWQueryResultUpdatingHookHandler;

		private Boolean _Canceled = false;
		private int _CancelCount = 0;
        private bool _UseUnicode = false;
        public bool UseUnicode
        {
            get { return _UseUnicode; }
            set { _UseUnicode = value; }
        }

        public bool WasCanceled()
        {
            return _Canceled;
        }

        public string StationName { set; get; }
        public string DateRange { set; get; }
        public string TimeRange { set; get; }
        public string TargetAE { set; get; }
        public string Modality { set; get; }
        public string PatientName { set; get; }
        public string PatientID { set; get; }
        public string AccessionNumber { set; get; }
        public string RequestedProcedureID { set; get; }

        public bool AdvancedFilter { set; get; }

        public bool IsToday { set; get; }
        public bool ThisAE { set; get; }
        public string ThisAETitle { set; get; }

		/// <summary>
		/// All string arguments except inDateRange, inTimeRange and inModality are trimmed, so
		/// those others must not be null.
		/// </summary>
		public MWQuery(string inStationName, 
                       string inDateRange, 
                       string inTimeRange,
                       bool inAdvancedFilter,
                       string inTargetAE, 
                       string inModality, 
				       bool inIsToday,
				       bool inThisAE,
                       string inThisAETitle,
                        string inPatientID, 
                        string inPatientName, 
                        string inAccessionNumber, 
                        string inRequestedProcedureID,
                        bool inUseUnicode)
		{
            _UseUnicode = inUseUnicode;
			StationName = inStationName.Trim();
			DateRange = inDateRange;
			TimeRange = inTimeRange;
			Modality = inModality;
			PatientName = inPatientName.Trim();
			PatientID = inPatientID.Trim();
			AccessionNumber = inAccessionNumber.Trim();
			RequestedProcedureID = inRequestedProcedureID.Trim();

			TargetAE = inTargetAE.Trim();
            IsToday = inIsToday;
			
			ThisAE = inThisAE;
			ThisAETitle = inThisAETitle.Trim();
            AdvancedFilter = inAdvancedFilter;
		}

		public void Cancel()
		{
			_Canceled = true;  
		}


		public void Run(int TimeOut, 
                        string LocalAE, 
                        string TargetAE, 
                        string Host, 
                        ushort Port, 
                        string LogName, 
                        bool useTLS, 
                        DicomSecurity ds)
		{
			this.PerformQuery(BuildQueryIdentifier(), TimeOut, LocalAE, TargetAE, Host, Port, LogName, useTLS, ds);
		}

        private void OnQueryResponseRecieved(DCXOBJ obj)
        {
            MWQueryEntry tempEntry = new MWQueryEntry(obj);

            if (MWQueryResultUpdatingHookHandler != null)
            {
				MWQueryResultUpdatingHookHandler(tempEntry,  _Canceled, "");
			}
			// Cancellation escalates. The first response after Cancel is passed to the handler
			// with Cancel true, then sets _CancelCount to 1 and raises a COMException carrying the
			// code named ABORTED_BY_USER. Any response that still arrives after that aborts the
			// current thread once the handler has run.
			if (_CancelCount > 0)
			{
				System.Threading.Thread.CurrentThread.Abort();
			}
			if (_Canceled)
			{
				_CancelCount = _CancelCount + 1;
				int ABORTED_BY_USER = unchecked((int) 0x80040004);
				
				throw(new System.Runtime.InteropServices.COMException("Query canceled", ABORTED_BY_USER));
			}
        }

		/// <summary>
		/// With AdvancedFilter off, the station AE is ThisAETitle only if ThisAE is set, and the
		/// date is today only if IsToday is set. Modality, time and the unset keys stay empty; an
		/// empty key matches any value and asks for it back. With AdvancedFilter on, StationName,
		/// Modality, DateRange and TimeRange are sent as given. Step description and ID are always
		/// sent empty as return keys.
		/// </summary>
		private DCXOBJ BuildQueryIdentifier()
		{
			DCXOBJ querySeq = null;
			DCXELM element = null;
			DCXOBJIterator objIter = null;
			// creates the query object
			DCXOBJ query = MWQueryEntry.CreateQueryObject(this);

			querySeq = new DCXOBJClass();
			element = new DCXELMClass();

            // station AET
            element.Init((int)DICOM_TAGS_ENUM.ScheduledStationAETitle);
            if(AdvancedFilter)
            {
                element.Value = StationName;
            }
            else
            {
                element.Value = ThisAE ? ThisAETitle : "";
            }
			querySeq.insertElement(element);

            // Modality
			element.Init((int)DICOM_TAGS_ENUM.Modality);
            if(AdvancedFilter)
            {
                element.Value = Modality;
            }
			querySeq.insertElement(element);

			// Start date
			element.Init((int)DICOM_TAGS_ENUM.ScheduledProcedureStepStartDate);
            if (!AdvancedFilter)
				if (IsToday)
					element.Value = System.DateTime.Now;
                else
                {
                    //leave as null
                }
            else
                element.Value = DateRange;
			querySeq.insertElement(element);
            
            // Start time
			element.Init((int)DICOM_TAGS_ENUM.ScheduledProcedureStepStartTime);
            if(AdvancedFilter)
            {
                element.Value = TimeRange;
            }
			querySeq.insertElement(element);

			// Step desc.
            element.Init((int)DICOM_TAGS_ENUM.ScheduledProcedureStepDescription);
			querySeq.insertElement(element);

			// Step ID
			element.Init((int)DICOM_TAGS_ENUM.ScheduledProcedureStepID);
			querySeq.insertElement(element);

			objIter = new DCXOBJIteratorClass();
			objIter.Insert(querySeq);

			element.Init((int)DICOM_TAGS_ENUM.ScheduledProcedureStepSequence);
			element.Value = objIter;
			query.insertElement(element);

			return query;
		}
  
	}
}
