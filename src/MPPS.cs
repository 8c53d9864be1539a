/*
 * Reports a performed procedure step to a DICOM MPPS server: an N-CREATE marks it in progress, and
 * a later N-SET completes or discontinues it. The constructor copies patient and order data from a
 * ProcedureInfo. SendMPPS routes IN_PROGRESS to Create and other states to Set, and Cancel sends a
 * discontinuation. Create stores the instance UID the server returns in _SOPInstanceUID, which Set
 * then addresses, so Create must succeed before any Set is sent. Instances passed for completion
 * are collected in _MPPSRelationshipModule, and the COMPLETED request is built from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using rzdcxLib;

namespace DICOMCommon
{
    /// <summary>
    /// One object tracks one step: no method here resets _SOPInstanceUID or the collected
    /// instances, so a new step needs a new object.
    /// </summary>
    public class MPPS
    {

        /// <summary>
        /// IN_PROGRESS maps to an N-CREATE and COMPLETED to the completed N-SET. Any other value,
        /// DICOUNTINUED here, maps to the discontinued N-SET.
        /// </summary>
        public enum PPSState
        {
            IN_PROGRESS,
            COMPLETED,
            DICOUNTINUED
        }

        private NetConnectionInfo _NetConnectionInfo = null;

        /// <summary>
        /// Read only when _NetConnectionInfo.UseTLS is set, to get a client security context for
        /// each request.
        /// </summary>
        private DicomSecurity _DicomSecurity = null;

        private string _SOPInstanceUID = null;
        private string _PatientName = null;
        private string _PatientID = null;
        private string _PatientSex = null;
        private string _PatientBirthdate = null;
        private string _Modality = null;

        /// <summary>
        /// True only after a Create call has returned without an exception. It is false from
        /// construction and after a failed Create, and Set never changes it.
        /// </summary>
        public bool IsValid { set; get; }

        private string _StudyUID = null;
        private string _AccessionNumber = null;

        private string _RequestedProcedureID = null;
        private string _RequestedProcedureDescription = null;

        private string _ScheduledProcedureStepID = null;
        private string _ScheduledProcedureStepDescription = null;

        private string _StationName = null;

        /// <summary>
        /// Passed as the Unicode flag for free-text values such as names and descriptions; codes,
        /// dates and most IDs are inserted with false.
        /// </summary>
        bool _UseUnicode = false;

        /// <summary>
        /// Collects referenced instances across every SendMPPS call. Nothing in this class clears
        /// it, so it holds all instances passed so far.
        /// </summary>
        MPPSRelationshipModule _MPPSRelationshipModule = new MPPSRelationshipModule();

        public MPPS(NetConnectionInfo ConnInfo,
                    ProcedureInfo procInfo,
            DicomSecurity pDicomSecurity, bool inUseUnicode)
        {
            DCXUID uid = new DCXUIDClass();

            _UseUnicode = inUseUnicode;

            _DicomSecurity = pDicomSecurity;

            _NetConnectionInfo = ConnInfo;

            _PatientName = procInfo.PatientInfo.Patient_Name;
            _PatientID = procInfo.PatientInfo.Patient_ID;
            _PatientSex = procInfo.PatientInfo.PatientSex;
            _PatientBirthdate = procInfo.PatientInfo.PatientBirthDate;



            // A non-empty StudyInstanceUID from the order is reused, and an empty one gets a
            // freshly generated study UID. A null value is not equal to string.Empty, so it is
            // kept as null rather than replaced.
            _StudyUID = procInfo.StudyInstanceUID != string.Empty ? procInfo.StudyInstanceUID :
                                                                    uid.CreateUID(UID_TYPE.UID_TYPE_STUDY);

            _Modality = procInfo.Modality;

            _AccessionNumber = procInfo.AccNo;

            _RequestedProcedureID = procInfo.RequestedProcedureID;
            _RequestedProcedureDescription = procInfo.RequestedProcedureDescription;

            _ScheduledProcedureStepID = procInfo.ScheduledProcedureStepID;
            _ScheduledProcedureStepDescription =procInfo.ScheduledProcedureStepDescription;
            // Empty means no step has been created yet; SendMPPS and Cancel test this before
            // sending any Set.
            _SOPInstanceUID = string.Empty;
            _StationName = procInfo.StationName;

            IsValid = false;
        }


        /// <summary>
        /// Fills a Performed Series item with fixed defaults: an empty performing physician,
        /// operator, description and retrieve AE title, and a constant protocol name.
        /// BuildNSetDISCONTINUEDObject calls it after it has set the series UID.
        /// </summary>
        public static void InsertCommonValuesForNSetSeries(DCXOBJ series_item)
        {
            DCXFunctions.InsertElement(series_item, DICOM_TAGS_ENUM.PerformingPhysicianName, false, "");

            DCXFunctions.InsertElement(series_item, DICOM_TAGS_ENUM.ProtocolName, false, "MODALIZERPLUS");
            DCXFunctions.InsertElement(series_item, DICOM_TAGS_ENUM.OperatorsName, false, "");
            DCXFunctions.InsertElement(series_item, DICOM_TAGS_ENUM.SeriesDescription, false, "");
            DCXFunctions.InsertElement(series_item, DICOM_TAGS_ENUM.RetrieveAETitle, false, "");

        }

        /// <summary>
        /// Stamps the step end date and time with the current clock and adds an empty type
        /// description and empty code sequences. BuildNSetDISCONTINUEDObject calls it; the N-CREATE
        /// built below sends end date and time empty instead.
        /// </summary>
        public static void InsertCommonValuesForNSetPPS(DCXOBJ output)
        {
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepEndDate, DateTime.Now);
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepEndTime, DateTime.Now);
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureTypeDescription, false, "");
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.ProcedureCodeSequence, false, "");
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProtocolCodeSequence, false, "");
        }


        /// <summary>
        /// IN_PROGRESS always creates a new step, whatever _SOPInstanceUID holds. Any other state
        /// is sent only if a step was created; otherwise the call does nothing. A null instances
        /// list skips collection, so a COMPLETED set then carries only what earlier calls
        /// collected.
        /// </summary>
        public void SendMPPS(PPSState ToSend, List<BaseMedia> instances)
        {
            if (ToSend == PPSState.IN_PROGRESS)
            {
                Create();
                return;
            }
            if (_SOPInstanceUID != string.Empty)
            {
                if (instances != null)
                {
                    // Instances are collected before Set builds its payload because the COMPLETED
                    // builder reads _MPPSRelationshipModule; the discontinued builder does not
                    // read it.
                    SortInstances(instances);
                }

                Set(ToSend);
            }
        }

        /// <summary>
        /// Adds each instance under its series in the relationship module and picks that series'
        /// reference sequence from the media type. An Image goes under Referenced Image Sequence,
        /// and any other type goes under the non-image composite sequence. When AddInstance returns
        /// null, no tag is set.
        /// </summary>
        private void SortInstances(List<BaseMedia> instances)
        {
            foreach (BaseMedia medium in instances)
            {
                RelationshipSeries Series =  _MPPSRelationshipModule.AddInstance(medium.SeriesInstanceUID, medium.SOPInstanceUID, medium.SOPClassUID);
                // set the correct performed sequence_item
                if (Series != null)
                {
                    Series.MySequenceTag = medium.Type == MediaTypes.Image ? DICOM_TAGS_ENUM.ReferencedImageSequence :
                                                                                           DICOM_TAGS_ENUM.ReferencedNonImageCompositeSOPInstanceSequence;

                }
            }
        }


        /// <summary>
        /// Discontinues a created step and does nothing before Create has succeeded. Exceptions
        /// from Set reach the caller.
        /// </summary>
        public void Cancel()
        {
            if (_SOPInstanceUID != string.Empty)
            {
                Set(PPSState.DICOUNTINUED);
            }
        }


        /// <summary>
        /// Sends the N-CREATE and keeps the server's SOP instance UID for later N-SETs. Every
        /// exception, whether from building the request, TLS setup or the network, is swallowed and
        /// recorded only as IsValid false. _SOPInstanceUID then keeps its previous value, so after
        /// a first failure it stays empty, and SendMPPS and Cancel skip their Sets. The log goes to
        /// a fixed file name under GlobalObjects.PathToLogs and is flushed and stopped in every
        /// case.
        /// </summary>
        public void Create()
        {
            DCXAPP mpps_create = new DCXAPPClass();
            mpps_create.LogLevel = GlobalObjects.LogLevel;
            mpps_create.StartLogging(Path.Combine (GlobalObjects.PathToLogs, "LastMPPSCreate.log"));

            try
            {
                mpps_create.ConnectionTimeout = _NetConnectionInfo.Timeout;
                DCXOBJ output = BuildNCreateObject();
                DCXREQ create_req = new DCXREQClass();

                if (_NetConnectionInfo.UseTLS)
                {
                    create_req.SecurityContext = _DicomSecurity.GetClientSecurityContext(SecurityType.MWLClient,
                                                                      _NetConnectionInfo.CalledETitle,
                                                                      _NetConnectionInfo.Host,
                                                                      _NetConnectionInfo.Port.ToString());
                }

                // MPPS_Create returns the instance UID under which the step now exists; assigning
                // it here is what lets SendMPPS and Cancel send their Sets.
                _SOPInstanceUID = create_req.MPPS_Create(_NetConnectionInfo.CallingAETitle,
                                                         _NetConnectionInfo.CalledETitle,
                                                         _NetConnectionInfo.Host,
                                                         _NetConnectionInfo.Port,
                                                         output);


                IsValid = true;
            }
            catch (Exception)
            {
                IsValid = false;
                return;
            }
            finally
            {
                mpps_create.FlushLog();
                mpps_create.StopLogging();
            }

        
           
        }


        /// <summary>
        /// Unlike Create, this catches nothing: network or server errors reach the caller. The log
        /// is flushed and closed either way.
        /// </summary>
        public void Set(PPSState ToSend)
        {
            DCXAPP mpps_set = new DCXAPPClass();
            mpps_set.LogLevel = GlobalObjects.LogLevel;
            mpps_set.StartLogging(Path.Combine(GlobalObjects.PathToLogs, "LastMPPSSet.log"));
            try
            {
                mpps_set.ConnectionTimeout = _NetConnectionInfo.Timeout;
            
                // Only COMPLETED selects the completed payload. Every other value, including
                // IN_PROGRESS if passed here directly, builds a DISCONTINUED request.
                DCXOBJ output = (ToSend == PPSState.COMPLETED) ? BuildNSetCOMPLETEDObject() : BuildNSetDISCONTINUEDObject();
                DCXREQ set_req = new DCXREQClass();

                if (_NetConnectionInfo.UseTLS)
                {
                    set_req.SecurityContext = _DicomSecurity.GetClientSecurityContext(SecurityType.MWLClient,
                                                                      _NetConnectionInfo.CalledETitle,
                                                                      _NetConnectionInfo.Host,
                                                                      _NetConnectionInfo.Port.ToString());
                }

                // Addresses the step by the UID that Create stored.
                set_req.MPPS_Set(_NetConnectionInfo.CallingAETitle,
                                 _NetConnectionInfo.CalledETitle,
                                 _NetConnectionInfo.Host,
                                 _NetConnectionInfo.Port,
                                 output,
                                 _SOPInstanceUID);
            }
            finally
            {
                mpps_set.FlushLog();
                mpps_set.StopLogging();
            }
        }


        /// <summary>
        /// Builds the N-CREATE dataset. One Scheduled Step Attributes Sequence item carries the
        /// study UID, accession number, requested procedure and scheduled step values. Top-level
        /// patient data, station identity and the IN PROGRESS status follow. Many attributes are
        /// inserted with an empty value so that they are present but blank. Start date and time
        /// come from the current clock, and end date and time stay empty until a discontinued Set
        /// fills them.
        /// </summary>
        private DCXOBJ BuildNCreateObject()
        {
            DCXOBJ requested_procedure = new DCXOBJClass();
            DCXELM ppa = new DCXELMClass();

            DCXFunctions.InsertElement(requested_procedure, DICOM_TAGS_ENUM.StudyInstanceUID, false, _StudyUID);

            DCXFunctions.InsertElement(requested_procedure, DICOM_TAGS_ENUM.ReferencedStudySequence, false, "");

            DCXFunctions.InsertElement(requested_procedure, DICOM_TAGS_ENUM.AccessionNumber, false, _AccessionNumber);


            DCXFunctions.InsertElement(requested_procedure, DICOM_TAGS_ENUM.RequestedProcedureID, false, _RequestedProcedureID);
            DCXFunctions.InsertElement(requested_procedure, DICOM_TAGS_ENUM.RequestedProcedureDescription, _UseUnicode, _RequestedProcedureDescription);

            // ------- scheduled_step sequence item ---------
            DCXFunctions.InsertElement(requested_procedure, DICOM_TAGS_ENUM.ScheduledProcedureStepID, false, _ScheduledProcedureStepID);
            DCXFunctions.InsertElement(requested_procedure, DICOM_TAGS_ENUM.ScheduledProcedureStepDescription, _UseUnicode, _ScheduledProcedureStepDescription);
            DCXFunctions.InsertElement(requested_procedure, DICOM_TAGS_ENUM.ScheduledProtocolCodeSequence, false, "");

            // The item is wrapped in an iterator and set as the value of a
            // ScheduledStepAttributesSequence element, which is how a nested sequence is built
            // here.
            DCXOBJIterator requested_procedure_sequence = new DCXOBJIteratorClass();
            requested_procedure_sequence.Insert(requested_procedure);
            ppa.Init((int)DICOM_TAGS_ENUM.ScheduledStepAttributesSequence);
            ppa.Value = requested_procedure_sequence;


            DCXOBJ output = new DCXOBJClass();
            output.insertElement(ppa);
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PatientName, _UseUnicode,_PatientName);
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PatientID, _UseUnicode, _PatientID);
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PatientBirthDate,false,_PatientBirthdate);
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PatientSex,false, _PatientSex);

            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.ReferencedPatientSequence, false, "");

            // The step ID comes from the current time to the second, 14 characters, within the
            // 16 that the attribute holds.
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepID, false, DateTime.Now.ToString("yyyyMMddHHmmss"));
            
            // The connection's calling AE title is reported as the performing station.
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedStationAETitle, false, _NetConnectionInfo.CallingAETitle);
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedStationName, _UseUnicode, _StationName);
            
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedLocation, false, "");
            
            //CS  00400252 PPS_STATUS
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepStatus, false, "IN PROGRESS");
            
            //CS  00400254 PPS_DESCRIPTION
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepDescription, false, "");
            
            //DA  00400244 PPS_START_DATE
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepStartDate, DateTime.Now);
            
            //TM  00400245 PPS_START_TIME
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepStartTime, DateTime.Now);

            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureTypeDescription, false, "");

            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.ProcedureCodeSequence, false, "");
            
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepEndDate, false, "");
            
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepEndTime, false, "");

            //CS  00080060 MODALITY
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.Modality, false, _Modality);

            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.StudyID, false, "");

            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProtocolCodeSequence, false, "");
            
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedSeriesSequence, false, "");
            return output;
        }


        /// <summary>
        /// Only the step description is set here. The rest of the COMPLETED request is whatever
        /// _MPPSRelationshipModule.ToDICOM adds to output from the instances that SortInstances
        /// collected.
        /// </summary>
        private DCXOBJ BuildNSetCOMPLETEDObject()
        {
            DCXOBJ output = new DCXOBJClass();

            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepDescription, _UseUnicode, _ScheduledProcedureStepDescription);

            _MPPSRelationshipModule.ToDICOM(output);

            return output;
        }

        /// <summary>
        /// Builds a DISCONTINUED request with the end date and time set to now and one Performed
        /// Series Sequence item. The item gets a newly generated series UID on every call, not one
        /// from a collected instance, plus the common blank series values.
        /// </summary>
        private DCXOBJ BuildNSetDISCONTINUEDObject()
        {
            DCXOBJ output = new DCXOBJClass();
            DCXELM series_sequence = new DCXELMClass();

            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepStatus, false, "DISCONTINUED");

            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepDescription, _UseUnicode, _ScheduledProcedureStepDescription);
            
            InsertCommonValuesForNSetPPS(output);
            
            DCXOBJIterator series_items = new DCXOBJIteratorClass();
            DCXOBJ series_item = new DCXOBJClass();

            DCXFunctions.InsertElement(series_item, DICOM_TAGS_ENUM.SeriesInstanceUID, false, (new DCXUIDClass()).CreateUID(UID_TYPE.UID_TYPE_SERIES));
            InsertCommonValuesForNSetSeries(series_item);
            series_items.Insert(series_item);
            series_sequence.Init((int)DICOM_TAGS_ENUM.PerformedSeriesSequence);
            series_sequence.Value = series_items;
            output.insertElement(series_sequence);


            return output;

        }

    }
}
