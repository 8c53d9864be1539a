/*
 * Models one acquisition session: a procedure owns a list of media items plus a ProcedureInfo with
 * patient and study attributes, and turns them into a study for conversion and sending.
 * BasicProcedure keeps the media list and runs an OnStart, OnCancel or OnCompleted hook whenever
 * MyState is assigned. ScheduledProcedure uses those hooks to create, complete or cancel an MPPS
 * step; the other subclasses only set the initial state or narrow the allowed conversion actions.
 * PatientInfo and ProcedureInfo write themselves into a DICOM object through DICOMFileWriter.
 * TemplateBuilder fills $Name$ placeholders in a text template from a ProcedureInfo and saves the
 * result.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace	DICOMCommon
{


    /// <summary>
    /// Media are kept in insertion order and every lookup scans the list linearly. No method checks
    /// for duplicates, so an item added twice counts twice in FilesCount.
    /// </summary>
    public class BasicProcedure : IProcedure
    {
        protected List<BaseMedia> _AllMedias;
        protected ProcedureInfo _ProcedureInfo;
        protected List<ConversionAction> _AllAvailableConversionActions;

        public List<ConversionAction> AllAvailableConversionActions
        {
            get
            {
                return _AllAvailableConversionActions;
            }
        }

        /// <summary>
        /// Counts every media item, converted or not, including a report appended by AddReport.
        /// </summary>
        public int FilesCount
        {
            get
            {
                return _AllMedias.Count;
            }
        }

        protected ProcedureState _MyState;
        /// <summary>
        /// The setter runs the matching hook on every assignment, even when the value is unchanged,
        /// so setting InProgress twice calls OnStart twice. The field is stored before the hook
        /// runs, so a hook that reads MyState sees the new state.
        /// </summary>
        public ProcedureState MyState
        {
            set
            {
                _MyState = value;
                switch (_MyState)
                {
                    case ProcedureState.InProgress:
                        OnStart();
                        break;
                    case ProcedureState.Canceled:
                        OnCancel();
                        break;
                    case ProcedureState.Completed:
                        OnCompleted();
                        break;
                    default:
                        break;
                }
            }
            get
            {
                return _MyState;
            }
        }

        /// <summary>
        /// No state is assigned here, so no hook fires from the base constructor; subclasses set
        /// InProgress once their own fields are ready. SetAvailableConversionActions is virtual and
        /// runs before any subclass constructor body, so an override must not depend on subclass
        /// fields.
        /// </summary>
        public BasicProcedure(ProcedureInfo pProcedureInfo)
        {
            _ProcedureInfo = pProcedureInfo;
            _AllMedias = new List<BaseMedia>();
            SetAvailableConversionActions();
        }

        /// <summary>
        /// Default order is Convert, ConvertAndSend, CreateDICOMDIR. The
        /// AllAvailableConversionActions property hands out this same list instance, so callers
        /// that change it change the procedure's list.
        /// </summary>
        protected virtual void SetAvailableConversionActions()
        {
            _AllAvailableConversionActions = new List<ConversionAction>();
            _AllAvailableConversionActions.Add(ConversionAction.Convert);
            _AllAvailableConversionActions.Add(ConversionAction.ConvertAndSend);
            _AllAvailableConversionActions.Add(ConversionAction.CreateDICOMDIR);
        }

        public ProcedureInfo GetProcedureInfo()
        {
            return _ProcedureInfo;
        }

        /// <summary>
        /// Only media flagged Converted contribute, each through its OutputPath, in list order.
        /// With nothing converted, the result is an empty array rather than null.
        /// </summary>
        public string[] GetFilesToSend()
        {
            List<string> files = new List<string>();
            foreach (var inst in _AllMedias)
            {
                if (inst.Converted)
                {
                    files.Add(inst.OutputPath);
                }
            }
            return files.ToArray();
        }


        /// <summary>
        /// Filters by runtime type, so subclasses of FileMedia are included and media of other
        /// types are skipped.
        /// </summary>
        public List<FileMedia> GetAllTakenFiles()
        {
            List<FileMedia> res = new List<FileMedia>();
            foreach (var media in _AllMedias)
            {
                if (media is FileMedia)
                {
                    res.Add(media as FileMedia);
                }            
            }
            return res;
        }


        /// <summary>
        /// A null argument is ignored silently instead of being stored.
        /// </summary>
        public void AddMedia(BaseMedia media)
        {
            if (media != null)
            {
                _AllMedias.Add(media);
            }
        }

        /// <summary>
        /// At most one report item is kept. The first TextReportMedia found gets the new text, and
        /// UseUnicode only matters when no report exists yet and a new one is appended at the end.
        /// </summary>
        public void AddReport(string ReportText, bool UseUnicode)
        {
            foreach (var inst in _AllMedias)
            {
                if (inst is TextReportMedia)
                {
                    (inst as TextReportMedia).ReportText = ReportText;
                    return;
                }
            }            
            //not have report
            _AllMedias.Add(new TextReportMedia(ReportText, UseUnicode));
        }

        /// <summary>
        /// Matches Path by exact, case-sensitive string equality and returns the first hit, or null
        /// when nothing matches.
        /// </summary>
        public FileMedia GetMediaByFilePath (string path)
        {
            foreach (var m in _AllMedias)
            {
                if (m is FileMedia && (m as FileMedia).Path == path)
                {
                    return m as FileMedia;
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first item whose Path matches is removed; a path with no match leaves the list
        /// unchanged.
        /// </summary>
        public void DeleteMedia(string path)
        {
            foreach (var m in _AllMedias)
            {
                if (m is FileMedia && (m as FileMedia).Path == path)
                {
                    // Returning straight after Remove keeps the foreach from advancing over a list
                    // that has just changed, which would throw.
                    _AllMedias.Remove(m);
                    return;
                }
            }
        }

        /// <summary>
        /// Uses the same filter as GetFilesToSend but returns the media objects themselves.
        /// ScheduledProcedure passes this list along with the completed MPPS step.
        /// </summary>
        public List<BaseMedia> GetAllConvertedInstances()
        {
            List<BaseMedia> convertedInstances = new List<BaseMedia>();
            foreach (var m in _AllMedias)
            {
                if (m.Converted)
                {
                    convertedInstances.Add(m);
                }
            }
            return convertedInstances;
        }

        

        /// <summary>
        /// Every media item is handed to the study, converted or not, together with the shared
        /// ProcedureInfo and the progress callback.
        /// </summary>
        public MediaStudy PrepareStudy(ConversionParameters parameters, UpdateProgressBar pUpdateProgressBar)
        {
            MediaStudy study = new MediaStudy(_ProcedureInfo, parameters, pUpdateProgressBar);
            study.LoadMedias(_AllMedias);
            return study;
        }

        /// <summary>
        /// These hooks are empty here, so procedures that do not override them have no side effects
        /// on state changes.
        /// </summary>
        protected virtual void OnStart()
        { }

        protected virtual void OnCompleted()
        { }

        protected virtual void OnCancel()
        { }
    }

    /// <summary>
    /// Ties the MPPS lifecycle to MyState. Entering InProgress creates the step when sending is
    /// enabled, and Completed or Canceled act only if that step reports itself valid.
    /// </summary>
    public class ScheduledProcedure : BasicProcedure
    {
        private MPPS _MPPS;
        private bool _SendMPPS;

        public bool SendMPPS
        {
            get
            {
                return _SendMPPS;
            }
        }


        /// <summary>
        /// Reads _MPPS directly, which the constructor always creates, so this works whatever
        /// SendMPPS holds.
        /// </summary>
        public bool IsMPPSValid
        {
            get
            {
                return _MPPS.IsValid;
            }
        }


        public ScheduledProcedure(ProcedureInfo pProcedureInfo, bool IfSendMPPS, NetConnectionInfo MWLConnection, DicomSecurity pDicomSecurity, bool inUseUnicode)
            :base(pProcedureInfo)
        {
            _SendMPPS = IfSendMPPS;
            // _MPPS must exist before the state is set, because that assignment calls OnStart,
            // which uses it.
            _MPPS = new MPPS(MWLConnection, pProcedureInfo, pDicomSecurity, inUseUnicode);
            // Assigning InProgress here fires OnStart, which creates the MPPS step only when
            // IfSendMPPS was true.
            MyState = ProcedureState.InProgress;
        }

       
        protected override void OnStart()
        {
            if (_SendMPPS)
            {
                _MPPS.Create();
            }
        }

        protected override void OnCompleted()
        {
            if (_SendMPPS && _MPPS.IsValid)
            {
                // Only converted instances are reported with the completed step.
                _MPPS.SendMPPS(MPPS.PPSState.COMPLETED, GetAllConvertedInstances()); 
            }
        }

        protected override void OnCancel()
        {
            if (_SendMPPS && _MPPS.IsValid)
            {
                _MPPS.Cancel();
            }
        }
    }

    public class ManualProcedure : BasicProcedure
    {
        public ManualProcedure(ProcedureInfo pProcedureInfo)
            :base(pProcedureInfo)
        {
            MyState = ProcedureState.InProgress;
        }

        
    }

    public class AdditionProcedure : BasicProcedure
    {
        public AdditionProcedure(ProcedureInfo pProcedureInfo)
            : base(pProcedureInfo)
        {
            MyState = ProcedureState.InProgress;
        }     
    }

    /// <summary>
    /// The AdditionProcedure constructor has already set InProgress, so this second assignment just
    /// runs the inherited empty OnStart again.
    /// </summary>
    public class QueryAdditionProcedure : AdditionProcedure
    {
        public QueryAdditionProcedure(ProcedureInfo pProcedureInfo)
            :base(pProcedureInfo)
        {
            MyState = ProcedureState.InProgress;
        }

        /// <summary>
        /// Replaces the default list so that ConvertAndSend is the only action offered. This runs
        /// from the BasicProcedure constructor, before this class's constructor body.
        /// </summary>
        protected override void SetAvailableConversionActions()
        {
            _AllAvailableConversionActions = new List<ConversionAction>();
            _AllAvailableConversionActions.Add(ConversionAction.ConvertAndSend);
        }
    }

    public class LocalArchiveAdditionProcedure : AdditionProcedure
    {
        public LocalArchiveAdditionProcedure(ProcedureInfo pProcedureInfo)
            : base(pProcedureInfo)
        {
            // Repeats the assignment already made by AdditionProcedure. The inherited hooks are
            // empty, so nothing else happens.
            MyState = ProcedureState.InProgress;
        }

    }

    /// <summary>
    /// All four patient fields start as empty strings and become null only if a caller assigns
    /// null.
    /// </summary>
    public class PatientInfo: IDicomizable
    {

        private string _PatientName;
        private string _PatientID;
        private string _PatientSex;
        private string _PatientBirthDate;                

        public string OutputPath { get; set; }

        public bool Converted { get; set; }
        

        public string Patient_Name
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

        public string Patient_ID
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
        
               

        public string PatientSex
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

        public string PatientBirthDate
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

        public PatientInfo()
        {            
            _PatientName = string.Empty;
            _PatientID = string.Empty;
            _PatientSex = string.Empty;                       
            _PatientBirthDate = string.Empty;                     
        }

        
        /// <summary>
        /// Example: name A and ID 123 give " | Patient name: A, ID - 123". An ID equal to the
        /// literal text &lt;null&gt; is shown as empty, leaving "ID - " at the end.
        /// </summary>
        public string GetValueForCaption()
        {
		    return (" | Patient name: " + _PatientName + ", ID - " + (_PatientID == "<null>" ? string.Empty : _PatientID));		
        }
        
		   
        /// <summary>
        /// Leaves the tag writing to DICOMFileWriter, with this object as the source.
        /// </summary>
        public void ToDICOM(rzdcxLib.DCXOBJ output)
        {
            DICOMFileWriter.InsertPatientsElements(output, this);
        }


    }


    /// <summary>
    /// String fields start as empty strings and the series and image counts as 1, before the
    /// constructor applies its own defaults.
    /// </summary>
    public class ProcedureInfo: IDicomizable
    {
         private PatientInfo _PatientInfo;

         private string _StudyInstanceUID = string.Empty;

         //study folder
         public string OutputPath 
         {
             get
             {
                 return _StudyOutputPath;
             }
             set
             {
                 _StudyOutputPath = value;
             }

         }

         public bool Converted { get; set; }

         public bool CommitAvailable { get; set; }

         private string _StudyOutputPath = string.Empty;

         private string _AccNo = string.Empty;
    	  
         private string _Modality = string.Empty;
    		   
         private string _StudyDate = string.Empty;
    		   
         private string _StudyTime = string.Empty; 
    		   
         private string _InstitutionName = string.Empty; 
    		   
         private string _BodyPartExamined = string.Empty;
    		    		  
         private string _RequestedProcedureID = string.Empty;
    		     
         private string _RequestedProcedureDescription = string.Empty;
    		 
         private string _ScheduledProcedureStepID = string.Empty;
    		   
         private string _ScheduledProcedureStepDescription = string.Empty;
    		   
         private string _StationName = string.Empty;

         private string _ReferringPhysiciansName = string.Empty;

         private int _SeriesNum;

         private string _StudyId = string.Empty;

         private ServerInfo _PreferredDestination;


         public PatientInfo PatientInfo {
             get
             {
                 return _PatientInfo;
             }
             set
             {
                 _PatientInfo = value;
             }
         }

         public string AccNo
         {
             get
             {
                 return _AccNo;
             }
             set
             {
                 _AccNo = value;
             }
         }
        

        public string StudyInstanceUID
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

        public string Modality
        {
            get
            {
                return _Modality;
            }
            set
            {
                _Modality = value;
            }
        }

        public string StudyDate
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

        public string StudyTime
        {
            get
            {
                return _StudyTime;
            }
            set
            {
                _StudyTime = value;
            }
        }

        public string InstitutionName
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

        public string BodyPartExamined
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

        public string RequestedProcedureID
        {
            get
            {
                return _RequestedProcedureID;
            }
            set
            {
                _RequestedProcedureID = value;
            }
        }

        public string RequestedProcedureDescription
        {
            get
            {
                return _RequestedProcedureDescription;
            }
            set
            {
                _RequestedProcedureDescription = value;
            }
        }

        public string ScheduledProcedureStepID
        {
            get
            {
                return _ScheduledProcedureStepID;
            }
            set
            {
                _ScheduledProcedureStepID = value;
            }
        }

        public string ScheduledProcedureStepDescription
        {
            get
            {
                return _ScheduledProcedureStepDescription;
            }
            set
            {
                _ScheduledProcedureStepDescription = value;
            }
        }

        public string StationName
        {
            get
            {
                return _StationName;
            }
            set
            {
                _StationName = value;
            }
        }

        public string ReferringPhysiciansName
        {
            get
            {
                return _ReferringPhysiciansName;
            }
            set
            {
                _ReferringPhysiciansName = value;
            }
        }


        public int SeriesNumber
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

        public string StudyId
        {
            get
            {
                return _StudyId;
            }
            set
            {
                _StudyId = value;
            }
        }

        public ServerInfo PreferredDestination
        {
            get
            {
                return _PreferredDestination;
            }
            set
            {
                _PreferredDestination = value;
            }
        }


        private int _NumOfSeries = 1;
        public int NumOfSeries
        {
            get
            {
                return _NumOfSeries;
            }
            set
            {
                _NumOfSeries = value;
            }
        }

        private int _NumOfImages = 1;
        public int NumOfImages
        {
            get
            {
                return _NumOfImages;
            }
            set
            {
                _NumOfImages = value;
            }
        }



        /// <summary>
        /// Sets Modality OT, series number 1, StudyId 1, a newly created study-level UID and a
        /// fixed description. At 14:05:09.250, StudyTime becomes 140509.250, and StudyDate is the
        /// same day in yyyyMMdd form.
        /// </summary>
        public ProcedureInfo()
        {
            _PatientInfo = new PatientInfo();
            _SeriesNum = 1;
            _Modality = "OT";
            _StudyInstanceUID = (new rzdcxLib.DCXUIDClass()).CreateUID(rzdcxLib.UID_TYPE.UID_TYPE_STUDY);
            _StudyId = "1";
            _RequestedProcedureDescription = "DICOMIZED Images";
            _StudyDate = DateTime.Now.Date.ToString("yyyyMMdd");
            _StudyTime = DateTime.Now.ToString("HHmmss.fff"); 
        }

        /// <summary>
        /// Patient elements are written first, then study elements. PatientInfo must be non-null
        /// here, since the setter can replace the constructor's default.
        /// </summary>
        public void ToDICOM(rzdcxLib.DCXOBJ output)
        {
            this.PatientInfo.ToDICOM(output);
            DICOMFileWriter.InsertStudyElements(output, this);
        }
    }


    public class TemplateBuilder
    {
        /// <summary>
        /// Placeholders are case-sensitive and every occurrence is replaced, while tokens not
        /// listed here stay in the output. String.Replace removes a token whose value is null.
        /// </summary>
        static public string ReplaceParametersAndSave(string TemplatePath, ProcedureInfo proc, string OutFolder, string OutFileName, bool AddOutFolderToTaken)
        {
            string Content = System.IO.File.ReadAllText(TemplatePath);
            Content = Content.Replace("$PatientName$", proc.PatientInfo.Patient_Name);
            Content = Content.Replace("$PatientID$", proc.PatientInfo.Patient_ID);
            Content = Content.Replace("$PatientSex$", proc.PatientInfo.PatientSex);
            Content = Content.Replace("$PatientBirthdate$", proc.PatientInfo.PatientBirthDate);

            Content = Content.Replace("$StudyInstanceUID$", proc.StudyInstanceUID);
            Content = Content.Replace("$StudyId$", proc.StudyId);
            Content = Content.Replace("$StudyDate$", proc.StudyDate);
            Content = Content.Replace("$AccessionNumber$", proc.AccNo);
            Content = Content.Replace("$StudyTime$", proc.StudyTime);
            Content = Content.Replace("$Modality$", proc.Modality);

            Content = Content.Replace("$RequestedProcedureDescription$", proc.RequestedProcedureDescription);
            Content = Content.Replace("$ScheduledProcedureStepDescription$", proc.ScheduledProcedureStepDescription);
            Content = Content.Replace("$StationName$", proc.StationName);
            Content = Content.Replace("$ReferringPhysiciansName$", proc.ReferringPhysiciansName);


            // The folder is recorded in GlobalObjects.TakenImageFolders only when this call
            // created it. A folder that already exists is never added, even if AddOutFolderToTaken
            // is true.
            if (!Directory.Exists(OutFolder))
            {
                Directory.CreateDirectory(OutFolder);
                if (AddOutFolderToTaken)
                {
                    GlobalObjects.TakenImageFolders.Add(OutFolder);
                }
            }

            string OutPath = Path.Combine(OutFolder, OutFileName);
            // An existing file with the same name is overwritten, and the full written path is
            // returned.
            System.IO.File.WriteAllText(OutPath, Content);

            return OutPath;
        }


    }
}
