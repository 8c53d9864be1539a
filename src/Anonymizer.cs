/*
 * Anonymizes DICOM files in place through the rzdcxLib COM objects. Each file is opened, its
 * patient, physician, institution and date fields are blanked, replaced or removed, its instance
 * identifiers are remapped, and it is saved back to the same path. Replacement values come from
 * one process-wide dictionary keyed by tag or UID type plus the old value, so an original value
 * gets the same replacement in every file the process handles, which keeps studies, series and
 * cross-references linked. CreateOrFindGuidValues picks the patient replacements for each file and
 * stores them in static fields, and AnonymizeDICOM writes them, so the two calls must happen in
 * that order. Element reads and writes go through helpers that turn missing elements and COM
 * errors into empty strings or no-ops.
 */
using System;
using System.Collections.Generic;
using rzdcxLib;
using System.Runtime.InteropServices;
using System.Globalization;

namespace DICOMCommon
{
    /// <summary>
    /// All members are static. The UID cache and the per-file patient replacements live for the
    /// whole process, and nothing in this class ever clears them.
    /// </summary>
    public class Anonymizer
    {
        /// <summary>
        /// Cache from "&lt;tag or UID type&gt;_&lt;original value&gt;" to its replacement, shared
        /// by CreateOrFindGuidValue and CreateOrFindUID. Because it outlives each file, an original
        /// StudyInstanceUID seen in ten files maps to one new UID in all ten. Entries are only ever
        /// added, so the cache grows with every distinct original value seen in the run.
        /// </summary>
        static Dictionary<string, string> UID = new Dictionary<string, string>();
        /// <summary>
        /// A single library generator serves every new UID that CreateOrFindUID creates.
        /// </summary>
        static DCXUID uidGen = new DCXUID();

        //New values for new Tags
        static string newAccNum;
        /// <summary>
        /// These fields and the accession number above hold the replacements chosen for the file
        /// being processed. CreateOrFindGuidValues sets them and AnonymizeDICOM reads them, so
        /// calling AnonymizeDICOM on its own writes whatever values an earlier call left here.
        /// </summary>
        static string newPatId;
        static string newPatName;

        /// <summary>
        /// The values start at 1 and NotSet is an ordinary member, so a default-initialised
        /// variable of this type, which holds 0, matches no named member.
        /// </summary>
        public enum PatientSex
        {
            Male = 1,
            Female = 2,
            Other = 3,
            NotSet = 4
        };

        /// <summary>
        /// Processes the paths in list order and overwrites each file in place. The first exception
        /// from any file ends the whole loop: the message and stack trace go to standard error,
        /// files already saved stay anonymized, and later paths are left untouched. The caller gets
        /// no exception or return value that shows this happened.
        /// </summary>
        public static void AnonymizeDICOMFiles(List<String> filesToAnonymize, Boolean RemovePrivateTags)
        {
            try
            {
                // One object is reused for every file and is loaded by openFile for each path in
                // turn.
                DCXOBJ obj = new DCXOBJ();
                foreach (String pathIn in filesToAnonymize)
                {
                    obj.openFile(pathIn);
                    // This must run before AnonymizeDICOM, which reads the replacements that this
                    // call stores in the static fields, so the replacements reflect this file's
                    // own values.
                    CreateOrFindGuidValues(obj);
                    AnonymizeDICOM(obj, RemovePrivateTags);                  
                    // Saves over the input path, so this method keeps no unchanged copy of the
                    // file.
                    obj.saveFile(pathIn);
                }
            }
            catch (Exception ex)
            {
                // Only the message and stack trace are reported, and the loop does not resume
                // after a failure.
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Looks up or creates the replacement accession number, patient ID and patient name for
        /// the open object, reading the originals from its top-level elements. A tag that is
        /// missing or empty gets an empty replacement.
        /// </summary>
        static void CreateOrFindGuidValues(DCXOBJ obj)
        {
            // The lengths set each replacement's size: 9 characters for the accession number, 15
            // for the patient ID and 7 for the name. Example: a patient ID already seen in an
            // earlier file returns that file's 15-character replacement rather than a new one.
            newAccNum = CreateOrFindGuidValue(Tags.AccessionNumber, 9, GetTagValue(obj, Tags.AccessionNumber));
            newPatId = CreateOrFindGuidValue(Tags.PatientID, 15, GetTagValue(obj, Tags.PatientID));            
            newPatName = CreateOrFindGuidValue(Tags.PatientName, 7, GetTagValue(obj, Tags.PatientName));
        }
        
        /// <summary>
        /// Returns the replacement for oldValue under tag and creates it on first sight. Because
        /// the key includes the tag, the same text under PatientID and under AccessionNumber maps
        /// to different replacements. An empty oldValue returns an empty string and adds nothing to
        /// the cache. lengthOfsubstring must not exceed 32, the length of the hex form that the
        /// replacement is cut from.
        /// </summary>
        static string CreateOrFindGuidValue(DICOM_TAGS_ENUM tag, int lengthOfsubstring, string oldValue)
        {
            if (oldValue == "")
                return "";
            String newValue;

            // Example: for a patient ID of 12345 the key is the enum's text form of the PatientID
            // tag, then an underscore, then 12345.
            string key = tag + "_" + oldValue;

            // A hit returns the replacement made by an earlier call or for an earlier file, which
            // keeps the mapping stable across the run.
            if (UID.TryGetValue(key, out newValue))
                return newValue;

            // Format N writes the GUID as 32 hex digits without hyphens, and Substring keeps the
            // first lengthOfsubstring of them. Example: with length 7, a new patient name is the
            // first 7 of those 32 characters.
            newValue = Guid.NewGuid().ToString("N").Substring(0, lengthOfsubstring);
            // TryGetValue has just shown that the key is absent, so Add does not meet a duplicate
            // in a single-threaded run.
            UID.Add(key, newValue);

            return newValue;
        }

        /// <summary>
        /// Uses the same caching scheme as CreateOrFindGuidValue, but the key holds the UID type
        /// instead of the tag and the new value comes from the library generator. Every tag
        /// remapped under the same type therefore shares one mapping. Example: an original UID X
        /// stored as SOPInstanceUID in one file and as ReferencedSOPInstanceUID in another becomes
        /// the same new UID in both. Empty input returns an empty string, so callers can pass
        /// GetTagValue results straight through for absent tags.
        /// </summary>
        static string CreateOrFindUID(UID_TYPE type, String inUid)
        {
            if (inUid == "")
                return "";
            String outUID;

            string key = type.ToString() + "_" + inUid;

            if (UID.TryGetValue(key, out outUID))
                return outUID;

            // The library decides the form of the new UID from the given type.
            outUID = uidGen.CreateUID(type);
            UID.Add(key, outUID);

            return outUID;
        }

        /// <summary>
        /// Remaps the four frame-of-reference tags at the top level under the Instance type, so
        /// equal original values in these tags and across files get one shared new UID. Absent or
        /// empty tags are left alone, and elements inside sequences are not visited here.
        /// </summary>
        static void SetAllReferencedValues(DCXOBJ obj)
        {
            SetSingleReferencedUID(obj, Tags.FrameOfReferenceUID);
            SetSingleReferencedUID(obj, Tags.ReferencedFrameOfReferenceUID);
            SetSingleReferencedUID(obj, Tags.SynchronizationFrameOfReferenceUID);
            SetSingleReferencedUID(obj, Tags.RelatedFrameOfReferenceUID);
        }

        /// <summary>
        /// Scans the top-level elements in order and returns the value of the first one whose tag
        /// matches, as a string. A match with a null value, or no match at all, gives an empty
        /// string. Unlike GetTagValue, it walks the iterator instead of calling GetElement.
        /// </summary>
        private static String GetMainLevelUID(DCXOBJ obj, DICOM_TAGS_ENUM tag)
        {
            DCXELMIterator elIt = obj.iterator();
            DCXELM elm = null;

            while (!elIt.AtEnd())
            {
                elm = elIt.Get();
                // Tags are compared as 32-bit numbers, with the group in the upper 16 bits and the
                // element in the lower 16.
                if (elm.Tag == (Int32)tag)
                {
                    if (elm.Value != null)
                        return elm.Value.ToString();

                    return "";
                }

                elIt.Next();
            }

            return "";
        }

        /// <summary>
        /// Starts the recursive walk at the dataset's top level and uses the file object itself as
        /// the target for re-inserted elements.
        /// </summary>
        static void AnonymizeAllSeriesUIDAndSOPInstanceUID(DCXOBJ obj, Boolean RemovePrivateTags)
        {
            AnonymizeIterator(obj.iterator(), obj, RemovePrivateTags);
        }

        /// <summary>
        /// Walks every element from elIt and applies one of three rules. Tags that the library enum
        /// has no name for are removed from obj when RemovePrivateTags is set and kept otherwise.
        /// Sequences are rebuilt item by item through AnonymizeSequence, which calls back here for
        /// each item, so the rules reach every nesting level. Every other element has its series or
        /// instance UID remapped when its tag is one of the four listed, and is then put back into
        /// obj. obj owns the elements: it is the file at the top level and an item inside
        /// sequences.
        /// </summary>
        private static void AnonymizeIterator(DCXELMIterator elIt, DCXOBJ obj, Boolean RemovePrivateTags)
        {
            DCXELM elm = null;
            while (!elIt.AtEnd())
            {
                elm = elIt.Get();
                try
                {
                    DICOM_TAGS_ENUM tag = (DICOM_TAGS_ENUM)elm.Tag;
                    // Enum ToString yields the member name for a named value and the number
                    // otherwise. Member names cannot start with a digit, so a leading digit means
                    // the tag is missing from the library's named list.
                    if (char.IsDigit(tag.ToString()[0]))
                    {
                        if (RemovePrivateTags)
                            obj.RemoveElement(elm.Tag);
                    }
                    else if (elm.ValueRepresentation == SequenceVr) //Sequence. 
                    {
                        // Replaces the whole sequence element in obj with a rebuilt copy.
                        AnonymizeSequence(elm, obj, RemovePrivateTags);
                    }
                    else
                    {
                        // Series UIDs use the Series type and the three instance-level tags below
                        // use the Instance type. All other elements keep their values.
                        if (tag == Tags.SeriesInstanceUID)
                            elm.Value = CreateOrFindUID(UidTypes.Series, elm.Value.ToString());

                        // ReferencedSOPInstanceUID shares the Instance mapping with
                        // SOPInstanceUID, so a reference to another file's instance gets that
                        // instance's new UID when both files are handled in the same process.
                        if (tag == Tags.SOPInstanceUID ||
                            tag == Tags.ReferencedSOPInstanceUID ||
                            tag == Tags.ReferencedSOPInstanceUIDInFile)
                            elm.Value = CreateOrFindUID(UidTypes.Instance, elm.Value.ToString());

                        // Every non-sequence element is written back, whether or not it changed,
                        // so the remapped values are stored in obj.
                        obj.insertElement(elm);
                    }
                }
                catch (Exception ex)
                {
                    //ignore failures from unknows UIDs
                }
                // The walk advances even after a swallowed exception, so one bad element only
                // skips itself. Example: a listed UID tag with a null value throws when ToString
                // is called on it.
                elIt.Next();
            }
        }

        /// <summary>
        /// Builds a replacement for the sequence element elSeq. Each item object is anonymized in
        /// place by AnonymizeIterator and collected, in original order, into a fresh item iterator.
        /// That iterator becomes the value of a new element with the same tag, which is inserted
        /// into obj. If the value is not an item iterator, the sequence is left as it was.
        /// </summary>
        private static void AnonymizeSequence(DCXELM elSeq, DCXOBJ obj, Boolean RemovePrivateTags)
        {
            DCXOBJIterator objItReturned = new DCXOBJIterator(); //iterator returned from call
            DCXOBJIterator objItInput = elSeq.Value as DCXOBJIterator;
            if (objItInput == null)
                return;
            DCXOBJ itemObj = null;
            // Items are visited in order, and each one is processed fully, including its own
            // nested sequences, before the next.
            while (!objItInput.AtEnd())
            {
                itemObj = objItInput.Get();

                DCXELMIterator elItOut = itemObj.iterator();
                // itemObj is the target, so remapped and removed elements change the item itself,
                // and any nested sequences inside it are rebuilt the same way.
                AnonymizeIterator(elItOut, itemObj, RemovePrivateTags);
                // The same item object, now anonymized, goes into the new sequence.
                objItReturned.Insert(itemObj);

                // Releases the COM wrapper of the per-item element iterator as soon as the item is
                // done, instead of waiting for garbage collection. Deep or long sequences create
                // one such iterator per item.
                if (elItOut != null && Marshal.IsComObject(elItOut))
                    Marshal.ReleaseComObject(elItOut);

                objItInput.Next();
            }

            // A new element is built instead of assigning to elSeq, and Init with the original tag
            // means the rebuilt sequence is inserted under that same tag.
            DCXELM elSeqReturn = new DCXELM();
            elSeqReturn.Init(elSeq.Tag);
            elSeqReturn.Value = objItReturned;
            obj.insertElement(elSeqReturn);
        }

        /// <summary>
        /// Replaces the value of one top-level UID tag with its Instance-type mapping. An absent or
        /// empty tag is skipped and is never created.
        /// </summary>
        static void SetSingleReferencedUID(DCXOBJ obj, DICOM_TAGS_ENUM tag)
        {
            String value = GetTagValue(obj, tag);
            if (value != "")
                SetTagValue(obj, tag, CreateOrFindUID(UidTypes.Instance, value), false);
        }

        /// <summary>
        /// Runs the full anonymization on one open object, and the order of the steps matters.
        /// Values to keep are read before EmptyTagsByStandard blanks all of group 0010, and are
        /// written back afterwards. UID remapping follows the patient fields, and
        /// RemoveTagsByStandard runs last, so tags that appear in both the empty list and the
        /// remove list end up removed. CreateOrFindGuidValues must have run for this object first.
        /// </summary>
        public static void AnonymizeDICOM(DCXOBJ obj, Boolean RemovePrivateTags)
        {
            // These are read now because group 0010, which holds all four of them, is emptied
            // below.
            String patSex = GetTagValue(obj, Tags.PatientSex);
            String PatientHeight = GetTagValue(obj, Tags.PatientSize);
            String PatientWeight = GetTagValue(obj, Tags.PatientWeight);
            String PatientAge = GetTagValue(obj, Tags.PatientAge);
            // Stays 0 unless a birth date parses, and is only used when PatientAge is still empty
            // after this block.
            Double PatAgeFromBirth = 0;

            // The file has no age, so one is derived from the birth date. The string NotValid
            // marks the case where no age can be derived, and it is never written to the file.
            if (PatientAge == "")
            {
                String patBirth = GetTagValue(obj, Tags.PatientBirthDate);
                if (patBirth != "")
                {
                    try
                    {
                        // ParseExact with the invariant culture accepts only eight digits in year,
                        // month, day order. A value such as 1980-01-01 or a bare year throws and
                        // is caught below.
                        DateTime dt = DateTime.ParseExact(patBirth, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture); //format YYYYMMDD
                        TimeSpan span = DateTime.Now.Subtract(dt);
                        // Age in years, using the average Julian year. Example: 7305 days since
                        // birth divided by 365.25 gives 20.0, which is written as "020Y". The
                        // result depends on the day the tool runs.
                        PatAgeFromBirth = span.TotalDays / 365.25;
                    }
                    catch (Exception ex)
                    {
                        // The birth date could not be parsed, so no age is written.
                        PatientAge = "NotValid";
                    }
                }
                else
                {
                    // There is no birth date either, so nothing is written back to the age tag.
                    PatientAge = "NotValid";
                }
            }

            // Clears the listed tags and every tag in group 0010, including the patient name, ID,
            // sex, size, weight, age and birth date read above. The elements stay present with
            // empty values.
            EmptyTagsByStandard(obj);

            //Set new Patient ID
            SetTagValue(obj, Tags.AccessionNumber, newAccNum);
            // Like the accession number just above, these overwrite only tags that exist, since
            // CreateIfNeed is false, so a file without a patient name does not gain one.
            SetTagValue(obj, Tags.PatientName, newPatName);
            SetTagValue(obj, Tags.PatientID, newPatId);
            // Size, weight and sex get their original values back, which undoes the emptying for
            // the fields this class keeps.
            SetTagValue(obj, Tags.PatientSize, PatientHeight);
            SetTagValue(obj, Tags.PatientWeight, PatientWeight);
            SetTagValue(obj, Tags.PatientSex, patSex);
            // The computed age is written only when the file had no age and a valid birth date,
            // and the tag is created if missing. It takes the age string form of whole years
            // with a unit. Example: 20.456 is written as "020Y".
            if (PatientAge == "")
                SetTagValue(obj, Tags.PatientAge, ((int)PatAgeFromBirth).ToString("000", CultureInfo.InvariantCulture) + "Y", true);
            else if (PatientAge != "NotValid")
                SetTagValue(obj, Tags.PatientAge, PatientAge);

            // This tag is created if missing and is set to YES.
            SetTagValue(obj, Tags.PatientIdentityRemoved, "YES", true);

            // Written after the group 0010 sweep.
            CreateDeIdentificationMethodCodeSequence(obj);

            // The study UID gets the Study-type mapping, so every file of one original study
            // shares one new StudyInstanceUID. An absent or empty value stays as it is.
            SetTagValue(obj, Tags.StudyInstanceUID, CreateOrFindUID(UidTypes.Study, GetTagValue(obj, Tags.StudyInstanceUID)));

            // Frame-of-reference UIDs come first, then the recursive walk for series UIDs,
            // instance UIDs and unnamed tags, then the remaining UID tags.
            SetAllReferencedValues(obj);
            AnonymizeAllSeriesUIDAndSOPInstanceUID(obj, RemovePrivateTags);
            SetAdditionalUIDsByStandard(obj);
            // Removal runs last and works on top-level elements only.
            RemoveTagsByStandard(obj);
        }

        /// <summary>
        /// Remaps each listed UID tag in place when it is present and non-empty. All but the last
        /// two use the Generic type and share one mapping among themselves. RequestedSOPInstanceUID
        /// and MediaStorageSOPInstanceUID use the Instance type, so they match the new
        /// SOPInstanceUID. Example: a file whose SOPInstanceUID and MediaStorageSOPInstanceUID are
        /// both X gets the same new UID Y in both. StorageMediaFileSetUID and InstanceCreatorUID
        /// were emptied earlier, so they map empty to empty and stay blank.
        /// </summary>
        private static void SetAdditionalUIDsByStandard(DCXOBJ obj)
        {
            SetTagValue(obj, Tags.ConcatenationUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.ConcatenationUID)));
            SetTagValue(obj, Tags.ContextGroupExtensionCreatorUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.ContextGroupExtensionCreatorUID)));
            SetTagValue(obj, Tags.CreatorVersionUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.CreatorVersionUID)));
            SetTagValue(obj, Tags.DeviceUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.DeviceUID)));
            SetTagValue(obj, Tags.DimensionOrganizationUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.DimensionOrganizationUID)));
            SetTagValue(obj, Tags.DoseReferenceUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.DoseReferenceUID)));
            SetTagValue(obj, Tags.FiducialUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.FiducialUID)));
            SetTagValue(obj, Tags.InstanceCreatorUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.InstanceCreatorUID)));
            SetTagValue(obj, Tags.IrradiationEventUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.IrradiationEventUID)));
            SetTagValue(obj, Tags.LargePaletteColorLookupTableUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.LargePaletteColorLookupTableUID)));
            SetTagValue(obj, Tags.PaletteColorLookupTableUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.PaletteColorLookupTableUID)));
            SetTagValue(obj, Tags.ReferencedGeneralPurposeScheduledProcedureStepTransactionUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.ReferencedGeneralPurposeScheduledProcedureStepTransactionUID)));
            SetTagValue(obj, Tags.StorageMediaFileSetUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.StorageMediaFileSetUID)));
            SetTagValue(obj, Tags.TemplateExtensionCreatorUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.TemplateExtensionCreatorUID)));
            SetTagValue(obj, Tags.TemplateExtensionOrganizationUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.TemplateExtensionOrganizationUID)));
            SetTagValue(obj, Tags.TransactionUID, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.TransactionUID)));
            SetTagValue(obj, Tags.UniqueIdentifier, CreateOrFindUID(UidTypes.Generic, GetTagValue(obj, Tags.UniqueIdentifier)));
            // Second Standards UIDs
            SetTagValue(obj, Tags.RequestedSOPInstanceUID, CreateOrFindUID(UidTypes.Instance, GetTagValue(obj, Tags.RequestedSOPInstanceUID)));
            SetTagValue(obj, Tags.MediaStorageSOPInstanceUID, CreateOrFindUID(UidTypes.Instance, GetTagValue(obj, Tags.MediaStorageSOPInstanceUID)));

        }

        /// <summary>
        /// Sets each listed tag to an empty string when it is present and leaves the element in
        /// place. Absent tags are not created. The group 0010 sweep runs in the middle of the list
        /// and clears every top-level patient tag.
        /// </summary>
        private static void EmptyTagsByStandard(DCXOBJ obj)
        {
            SetTagEmpty(obj, Tags.InstitutionName);
            SetTagEmpty(obj, Tags.ReferringPhysicianName);
            SetTagEmpty(obj, Tags.ReferringPhysicianAddress);
            SetTagEmpty(obj, Tags.ReferringPhysicianTelephoneNumbers);
            SetTagEmpty(obj, Tags.StationName);
            SetTagEmpty(obj, Tags.InstitutionalDepartmentName);
            SetTagEmpty(obj, Tags.PhysiciansOfRecord);
            SetTagEmpty(obj, Tags.PerformingPhysicianName);
            SetTagEmpty(obj, Tags.NameOfPhysiciansReadingStudy);
            SetTagEmpty(obj, Tags.OperatorsName);
            SetTagEmpty(obj, Tags.DeviceSerialNumber);
            SetTagEmpty(obj, Tags.StorageMediaFileSetUID);
            // Runs after the patient fields to keep were read and before the replacements are
            // written.
            SetGroup0010TagsEmpty(obj);
            SetTagEmpty(obj, Tags.InstanceCreatorUID);
            SetTagEmpty(obj, Tags.StudyDescription);
            SetTagEmpty(obj, Tags.SeriesDescription);
            SetTagEmpty(obj, Tags.DerivationDescription);
            SetTagEmpty(obj, Tags.ProtocolName);
            SetTagEmpty(obj, Tags.StudyID);
            SetTagEmpty(obj, Tags.ContentCreatorName);
            SetTagEmpty(obj, Tags.ContentDate);
            SetTagEmpty(obj, Tags.ContentTime);
            SetTagEmpty(obj, Tags.ContrastBolusAgent);
            SetTagEmpty(obj, Tags.RequestedProcedureDescription);
            SetTagEmpty(obj, Tags.StartAcquisitionDateTime);
            SetTagEmpty(obj, Tags.StudyDate);
            SetTagEmpty(obj, Tags.StudyTime);
        }

        /// <summary>
        /// Deletes each listed top-level element that is present. Absent tags and library errors
        /// are skipped one by one, so a failure on one tag does not stop the rest.
        /// </summary>
        private static void RemoveTagsByStandard(DCXOBJ obj)
        {
            RemoveTags(obj, Tags.AcquisitionContextSequence);
            RemoveTags(obj, Tags.AcquisitionDate);
            RemoveTags(obj, Tags.AcquisitionDateTime);
            RemoveTags(obj, Tags.AcquisitionProtocolDescription);
            RemoveTags(obj, Tags.AcquisitionDeviceProcessingDescription);
            RemoveTags(obj, Tags.ActualHumanPerformersSequence);
            RemoveTags(obj, Tags.AdditionalPatientHistory);
            RemoveTags(obj, Tags.AdmissionID);
            RemoveTags(obj, Tags.AdmittingDate);
            RemoveTags(obj, Tags.AdmittingDiagnosesCodeSequence);
            RemoveTags(obj, Tags.AdmittingDiagnosesDescription);
            RemoveTags(obj, Tags.AdmittingDate);
            RemoveTags(obj, Tags.AdmittingTime);
            RemoveTags(obj, Tags.AffectedSOPInstanceUID);
            RemoveTags(obj, Tags.Allergies);
            RemoveTags(obj, Tags.AuthorObserverSequence);
            RemoveTags(obj, Tags.BranchOfService);
            RemoveTags(obj, Tags.CassetteID);
            RemoveTags(obj, Tags.CommentsOnThePerformedProcedureStep);
            RemoveTags(obj, Tags.ConfidentialityConstraintOnPatientDataDescription);
            RemoveTags(obj, Tags.ContentCreatorIdentificationCodeSequence);
            RemoveTags(obj, Tags.ContentSequence);
            RemoveTags(obj, Tags.ContributionDescription);
            RemoveTags(obj, Tags.CountryOfResidence);
            RemoveTags(obj, Tags.CurrentPatientLocation);
            RemoveTags(obj, Tags.CurveData);
            RemoveTags(obj, Tags.CurveDate);
            RemoveTags(obj, Tags.CurveTime);
            RemoveTags(obj, Tags.CustodialOrganizationSequence);
            // DataSetTrailingPadding and DigitalSignaturesSequence have tag numbers above the
            // signed 32-bit range, so Tags defines them with unchecked casts.
            RemoveTags(obj, Tags.DataSetTrailingPadding);
            RemoveTags(obj, Tags.DerivationDescription);
            RemoveTags(obj, Tags.DetectorID);
            RemoveTags(obj, Tags.DigitalSignatureUID);
            RemoveTags(obj, Tags.DigitalSignaturesSequence);
            RemoveTags(obj, Tags.DischargeDiagnosisDescription);
            RemoveTags(obj, Tags.DistributionAddress);
            RemoveTags(obj, Tags.DistributionName);
            RemoveTags(obj, Tags.EndAcquisitionDateTime);
            RemoveTags(obj, Tags.EthnicGroup);
            RemoveTags(obj, Tags.ExpectedCompletionDateTime);
            RemoveTags(obj, Tags.FillerOrderNumberImagingServiceRequest);
            RemoveTags(obj, Tags.FrameComments);
            RemoveTags(obj, Tags.GantryID);
            RemoveTags(obj, Tags.GeneratorID);
            RemoveTags(obj, Tags.HumanPerformerName);
            RemoveTags(obj, Tags.HumanPerformerOrganization);
            RemoveTags(obj, Tags.IconImageSequence);
            RemoveTags(obj, Tags.IdentifyingComments);
            RemoveTags(obj, Tags.ImageComments);
            RemoveTags(obj, Tags.ImagingServiceRequestComments);
            RemoveTags(obj, Tags.Impressions);
            RemoveTags(obj, Tags.InstitutionAddress);
            RemoveTags(obj, Tags.InstitutionCodeSequence);
            RemoveTags(obj, Tags.InstitutionalDepartmentName);
            RemoveTags(obj, Tags.InsurancePlanIdentification);
            RemoveTags(obj, Tags.IntendedRecipientsOfResultsIdentificationSequence);
            RemoveTags(obj, Tags.InterpretationApproverSequence);
            RemoveTags(obj, Tags.InterpretationAuthor);
            RemoveTags(obj, Tags.InterpretationRecorder);
            RemoveTags(obj, Tags.InterpretationDiagnosisDescription);
            RemoveTags(obj, Tags.InterpretationIDIssuer);
            RemoveTags(obj, Tags.InterpretationText);
            RemoveTags(obj, Tags.InterpretationTranscriber);
            RemoveTags(obj, Tags.IssuerOfAdmissionID);
            RemoveTags(obj, Tags.LastMenstrualDate);
            RemoveTags(obj, Tags.MAC);
            RemoveTags(obj, Tags.MedicalAlerts);
            RemoveTags(obj, Tags.MedicalRecordLocator);
            RemoveTags(obj, Tags.MilitaryRank);
            RemoveTags(obj, Tags.ModifiedAttributesSequence);
            RemoveTags(obj, Tags.ModifiedImageDescription);
            RemoveTags(obj, Tags.ModifyingDeviceID);
            RemoveTags(obj, Tags.ModifyingDeviceManufacturer);
            RemoveTags(obj, Tags.NameOfPhysiciansReadingStudy);
            RemoveTags(obj, Tags.NamesOfIntendedRecipientsOfResults);
            RemoveTags(obj, Tags.Occupation);
            RemoveTags(obj, Tags.OperatorIdentificationSequence);
            RemoveTags(obj, Tags.OriginalAttributesSequence);
            RemoveTags(obj, Tags.OrderCallbackPhoneNumber);
            RemoveTags(obj, Tags.OrderEnteredBy);
            RemoveTags(obj, Tags.OrderEntererLocation);
            RemoveTags(obj, Tags.OtherPatientIDs);
            RemoveTags(obj, Tags.OtherPatientIDsSequence);
            RemoveTags(obj, Tags.OtherPatientNames);
            RemoveTags(obj, Tags.OverlayData);
            RemoveTags(obj, Tags.OverlayDate);
            RemoveTags(obj, Tags.OverlayTime);
            RemoveTags(obj, Tags.OverlayComments);
            RemoveTags(obj, Tags.ParticipantSequence);
            RemoveTags(obj, Tags.PatientState);
            RemoveTags(obj, Tags.PatientInstitutionResidence);
            RemoveTags(obj, Tags.PatientTransportArrangements);
            RemoveTags(obj, Tags.PerformedLocation);
            RemoveTags(obj, Tags.PerformedProcedureStepDescription);
            RemoveTags(obj, Tags.PerformedProcedureStepEndDate);
            RemoveTags(obj, Tags.PerformedProcedureStepEndTime);
            RemoveTags(obj, Tags.PerformedProcedureStepStartDate);
            RemoveTags(obj, Tags.PerformedProcedureStepStartTime);
            RemoveTags(obj, Tags.PerformedProcedureStepID);
            RemoveTags(obj, Tags.PerformedStationAETitle);
            RemoveTags(obj, Tags.PerformedStationGeographicLocationCodeSequence);
            RemoveTags(obj, Tags.PerformedStationName);
            RemoveTags(obj, Tags.PerformedStationNameCodeSequence);
            RemoveTags(obj, Tags.PerformingPhysicianIdentificationSequence);
            RemoveTags(obj, Tags.PersonAddress);
            RemoveTags(obj, Tags.PersonName);
            RemoveTags(obj, Tags.PersonTelephoneNumbers);
            RemoveTags(obj, Tags.PhysicianApprovingInterpretation);
            RemoveTags(obj, Tags.PhysiciansReadingStudyIdentificationSequence);
            RemoveTags(obj, Tags.PhysiciansOfRecord);
            RemoveTags(obj, Tags.PhysiciansOfRecordIdentificationSequence);
            RemoveTags(obj, Tags.PlacerOrderNumberImagingServiceRequest);
            RemoveTags(obj, Tags.PlateID);
            RemoveTags(obj, Tags.PreMedication);
            RemoveTags(obj, Tags.PregnancyStatus);
            RemoveTags(obj, Tags.ReasonForImagingServiceRequest);
            RemoveTags(obj, Tags.ReasonForStudy);
            RemoveTags(obj, Tags.ReferencedDigitalSignatureSequence);
            RemoveTags(obj, Tags.ReferencedPatientAliasSequence);
            RemoveTags(obj, Tags.ReferencedPatientSequence);
            RemoveTags(obj, Tags.ReferencedPerformedProcedureStepSequence);
            RemoveTags(obj, Tags.ReferencedSOPInstanceMACSequence);
            RemoveTags(obj, Tags.ReferencedStudySequence);
            RemoveTags(obj, Tags.ReferringPhysicianAddress);
            RemoveTags(obj, Tags.ReferringPhysicianIdentificationSequence);
            RemoveTags(obj, Tags.ReferringPhysicianTelephoneNumbers);
            RemoveTags(obj, Tags.RegionOfResidence);
            RemoveTags(obj, Tags.RequestAttributesSequence);
            RemoveTags(obj, Tags.RequestedContrastAgent);
            RemoveTags(obj, Tags.RequestedProcedureComments);
            RemoveTags(obj, Tags.RequestedProcedureID);
            RemoveTags(obj, Tags.RequestedProcedureLocation);
            RemoveTags(obj, Tags.RequestingPhysician);
            RemoveTags(obj, Tags.RequestingService);
            RemoveTags(obj, Tags.ResponsibleOrganization);
            RemoveTags(obj, Tags.ResponsiblePerson);
            RemoveTags(obj, Tags.ResultsComments);
            RemoveTags(obj, Tags.ResultsDistributionListSequence);
            RemoveTags(obj, Tags.ResultsIDIssuer);
            RemoveTags(obj, Tags.ReviewerName);
            RemoveTags(obj, Tags.ScheduledHumanPerformersSequence);
            RemoveTags(obj, Tags.ScheduledPatientInstitutionResidence);
            RemoveTags(obj, Tags.ScheduledPerformingPhysicianName);
            RemoveTags(obj, Tags.ScheduledPerformingPhysicianIdentificationSequence);
            RemoveTags(obj, Tags.ScheduledProcedureStepDescription);
            RemoveTags(obj, Tags.ScheduledProcedureStepEndDate);
            RemoveTags(obj, Tags.ScheduledProcedureStepEndTime);
            RemoveTags(obj, Tags.ScheduledProcedureStepLocation);
            RemoveTags(obj, Tags.ScheduledProcedureStepStartDate);
            RemoveTags(obj, Tags.ScheduledProcedureStepStartTime);
            RemoveTags(obj, Tags.ScheduledProcedureStepStartDateTime);
            RemoveTags(obj, Tags.ScheduledProcedureStepModificationDateTime);
            RemoveTags(obj, Tags.ScheduledStationAETitle);
            RemoveTags(obj, Tags.ScheduledStationGeographicLocationCodeSequence);
            RemoveTags(obj, Tags.ScheduledStationName);
            RemoveTags(obj, Tags.ScheduledStationNameCodeSequence);
            RemoveTags(obj, Tags.ScheduledStudyLocation);
            RemoveTags(obj, Tags.ScheduledStudyLocationAETitle);
            RemoveTags(obj, Tags.SeriesDate);
            RemoveTags(obj, Tags.SeriesTime);
            RemoveTags(obj, Tags.ServiceEpisodeDescription);
            RemoveTags(obj, Tags.ServiceEpisodeID);
            RemoveTags(obj, Tags.SmokingStatus);
            RemoveTags(obj, Tags.SourceSerialNumber);
            RemoveTags(obj, Tags.SpecialNeeds);
            RemoveTags(obj, Tags.StudyComments);
            RemoveTags(obj, Tags.StudyIDIssuer);
            RemoveTags(obj, Tags.TextComments);
            RemoveTags(obj, Tags.TextString);
            RemoveTags(obj, Tags.TimezoneOffsetFromUTC);
            RemoveTags(obj, Tags.TopicAuthor);
            RemoveTags(obj, Tags.TopicKeywords);
            RemoveTags(obj, Tags.TopicSubject);
            RemoveTags(obj, Tags.TopicTitle);
            RemoveTags(obj, Tags.VerifyingOrganization);
            RemoveTags(obj, Tags.VerifyingObserverName);
            RemoveTags(obj, Tags.VisitComments);
        }

        /// <summary>
        /// Builds a one-item sequence whose item holds a code value, a coding scheme designator and
        /// a code meaning, and inserts it into obj under DeidentificationMethodCodeSequence. It is
        /// built afresh on every call, so each file gets its own sequence objects.
        /// </summary>
        private static void CreateDeIdentificationMethodCodeSequence(DCXOBJ obj)
        {
            DCXOBJIterator itOut = new DCXOBJIterator(); //used to construct output result
            DCXOBJ el = new DCXOBJ(); //element inside the new object                        
            DCXELM dcxEl = new DCXELM();

            dcxEl.Init((Int32)Tags.CodeValue);
            dcxEl.Value = "113100";     //basic application confidentiality profile
            el.insertElement(dcxEl);

            // A new element object is made for each field, so the item holds three separate
            // elements rather than one reused object.
            dcxEl = new DCXELM();
            dcxEl.Init((Int32)Tags.CodingSchemeDesignator);
            dcxEl.Value = "DCM";
            el.insertElement(dcxEl);

            dcxEl = new DCXELM();
            dcxEl.Init((Int32)Tags.CodeMeaning);
            dcxEl.Value = "Basic Application Confidentiality Profile";
            el.insertElement(dcxEl);

            itOut.Insert(el);

            // The sequence element's value is the item iterator, the same form that
            // AnonymizeSequence reads and writes.
            DCXELM elout = new DCXELM();
            elout.Init((Int32)Tags.DeidentificationMethodCodeSequence);
            elout.Value = itOut;

            obj.insertElement(elout);
        }

        /// <summary>
        /// Checks that the tag is present before removing it. A COMException from either call is
        /// swallowed and the tag is skipped, while other exception types still propagate.
        /// </summary>
        private static void RemoveTags(DCXOBJ obj, DICOM_TAGS_ENUM tag)
        {
            try
            {
                if (obj.GetElement((Int32)tag) != null)
                    obj.RemoveElement((Int32)tag);
            }
            catch (COMException ex) { }
        }

        /// <summary>
        /// These bound a half-open range over group 0010: any tag whose upper 16 bits are 0x0010,
        /// from 0x00100000 up to but not including 0x00110000. Example: PatientName 0x00100010 and
        /// ResponsiblePerson 0x00102297 fall inside, while PatientIdentityRemoved 0x00120062 does
        /// not. Because the bounds are decimal, each int tag is widened to decimal for the
        /// comparison.
        /// </summary>
        static readonly decimal PERSONAL_GROUP_START = 0x00100000;
        static readonly decimal PERSONAL_GROUP_END = 0x00110000;

        /// <summary>
        /// Empties every top-level element in group 0010, including tags that Tags does not list.
        /// Elements inside sequences are not reached, and a null iterator means there is nothing to
        /// do.
        /// </summary>
        static void SetGroup0010TagsEmpty(DCXOBJ obj)
        {
            DCXELMIterator elIt = obj.iterator();
            DCXELM elm = null;

            if (elIt == null) return;

            // The loop advances after each element even though SetTagEmpty writes into obj during
            // the walk.
            for (; !elIt.AtEnd(); elIt.Next())
            {
                elm = elIt.Get();
                if (elm.Tag >= PERSONAL_GROUP_START && elm.Tag < PERSONAL_GROUP_END)
                {
                    // The tag number is cast to the enum only to fit SetTagEmpty's parameter, and
                    // unnamed values pass through unchanged.
                    SetTagEmpty(obj, (DICOM_TAGS_ENUM)elm.Tag);
                }
            }
        }

        /// <summary>
        /// Uses an empty string rather than removal, so the element stays in the dataset.
        /// </summary>
        static void SetTagEmpty(DCXOBJ obj, DICOM_TAGS_ENUM tag)
        {
            SetTagValue(obj, tag, "");
        }

        /// <summary>
        /// Writes Value into the top-level element with this tag. An existing element is updated
        /// and re-inserted. A missing one is created only when CreateIfNeed is true, and otherwise
        /// the call does nothing. A COMException is swallowed, so callers get no sign that a write
        /// failed, while any other exception type propagates.
        /// </summary>
        static void SetTagValue(DCXOBJ obj, DICOM_TAGS_ENUM tag, String Value, Boolean CreateIfNeed = false)
        {
            try
            {
                // The lookup is by tag on obj only, so it never reaches elements inside sequence
                // items.
                DCXELM el = obj.GetElement((Int32)tag);
                if (el != null)
                {
                    el.Value = Value;
                    // Re-inserting after the change stores the updated element back in obj, the
                    // same pattern AnonymizeIterator uses.
                    obj.insertElement(el);
                }
                else if (CreateIfNeed)
                {
                    // Init sets the tag on the new element before its value is assigned.
                    el = new DCXELM();
                    el.Init((Int32)tag);
                    el.Value = Value;
                    obj.insertElement(el);
                }
            }
            catch (COMException ex) { }
        }

        /// <summary>
        /// Returns the top-level value as a string. It returns an empty string when the tag is
        /// missing, when its value is null, or when any exception is thrown. Callers therefore
        /// cannot tell a missing tag from an empty one, and the methods here treat both as nothing
        /// to replace.
        /// </summary>
        static String GetTagValue(DCXOBJ obj, DICOM_TAGS_ENUM tag)
        {
            try
            {
                DCXELM el = obj.GetElement((Int32)tag);
                if (el != null && el.Value != null)
                    return el.Value.ToString();
            }
            catch (Exception ex) { return ""; }

            return "";
        }

        /// <summary>
        /// The library's code for the sequence (SQ) value representation, used to spot
        /// elements that hold items.
        /// </summary>
        private const VR_CODE SequenceVr = VR_CODE.VR_CODE_SQ;

        /// <summary>
        /// The UID types passed to the generator. Each type is also part of the cache key, so the
        /// same original UID remapped under two types gets two different new UIDs, while all tags
        /// remapped under one type share one mapping.
        /// </summary>
        private static class UidTypes
        {
            public const UID_TYPE Generic = (UID_TYPE)0;
            public const UID_TYPE Study = UID_TYPE.UID_TYPE_STUDY;
            public const UID_TYPE Series = UID_TYPE.UID_TYPE_SERIES;
            public const UID_TYPE Instance = (UID_TYPE)3;
        }

        /// <summary>
        /// Tag numbers as 32-bit values, with the group in the upper 16 bits and the element in the
        /// lower 16. They are cast to the library's tag enum so they can be passed to its methods
        /// and compared with element tags.
        /// </summary>
        private static class Tags
        {
            /// <summary>
            /// Groups 0000, 0002 and 0004 come before the main groups. Of these tags,
            /// AffectedSOPInstanceUID is removed and the other three are remapped under the
            /// Instance type.
            /// </summary>
            public const DICOM_TAGS_ENUM AffectedSOPInstanceUID = (DICOM_TAGS_ENUM)0x00001000;
            public const DICOM_TAGS_ENUM RequestedSOPInstanceUID = (DICOM_TAGS_ENUM)0x00001001;
            public const DICOM_TAGS_ENUM MediaStorageSOPInstanceUID = (DICOM_TAGS_ENUM)0x00020003;
            public const DICOM_TAGS_ENUM ReferencedSOPInstanceUIDInFile = (DICOM_TAGS_ENUM)0x00041511;

            public const DICOM_TAGS_ENUM InstanceCreatorUID = (DICOM_TAGS_ENUM)0x00080014;
            public const DICOM_TAGS_ENUM SOPInstanceUID = (DICOM_TAGS_ENUM)0x00080018;
            public const DICOM_TAGS_ENUM StudyDate = (DICOM_TAGS_ENUM)0x00080020;
            public const DICOM_TAGS_ENUM SeriesDate = (DICOM_TAGS_ENUM)0x00080021;
            public const DICOM_TAGS_ENUM AcquisitionDate = (DICOM_TAGS_ENUM)0x00080022;
            public const DICOM_TAGS_ENUM ContentDate = (DICOM_TAGS_ENUM)0x00080023;
            public const DICOM_TAGS_ENUM OverlayDate = (DICOM_TAGS_ENUM)0x00080024;
            public const DICOM_TAGS_ENUM CurveDate = (DICOM_TAGS_ENUM)0x00080025;
            public const DICOM_TAGS_ENUM AcquisitionDateTime = (DICOM_TAGS_ENUM)0x0008002A;
            public const DICOM_TAGS_ENUM StudyTime = (DICOM_TAGS_ENUM)0x00080030;
            public const DICOM_TAGS_ENUM SeriesTime = (DICOM_TAGS_ENUM)0x00080031;
            public const DICOM_TAGS_ENUM ContentTime = (DICOM_TAGS_ENUM)0x00080033;
            public const DICOM_TAGS_ENUM OverlayTime = (DICOM_TAGS_ENUM)0x00080034;
            public const DICOM_TAGS_ENUM CurveTime = (DICOM_TAGS_ENUM)0x00080035;
            public const DICOM_TAGS_ENUM AccessionNumber = (DICOM_TAGS_ENUM)0x00080050;
            public const DICOM_TAGS_ENUM InstitutionName = (DICOM_TAGS_ENUM)0x00080080;
            public const DICOM_TAGS_ENUM InstitutionAddress = (DICOM_TAGS_ENUM)0x00080081;
            public const DICOM_TAGS_ENUM InstitutionCodeSequence = (DICOM_TAGS_ENUM)0x00080082;
            public const DICOM_TAGS_ENUM ReferringPhysicianName = (DICOM_TAGS_ENUM)0x00080090;
            public const DICOM_TAGS_ENUM ReferringPhysicianAddress = (DICOM_TAGS_ENUM)0x00080092;
            public const DICOM_TAGS_ENUM ReferringPhysicianTelephoneNumbers = (DICOM_TAGS_ENUM)0x00080094;
            public const DICOM_TAGS_ENUM ReferringPhysicianIdentificationSequence = (DICOM_TAGS_ENUM)0x00080096;
            public const DICOM_TAGS_ENUM CodeValue = (DICOM_TAGS_ENUM)0x00080100;
            public const DICOM_TAGS_ENUM CodingSchemeDesignator = (DICOM_TAGS_ENUM)0x00080102;
            public const DICOM_TAGS_ENUM CodeMeaning = (DICOM_TAGS_ENUM)0x00080104;
            public const DICOM_TAGS_ENUM ContextGroupExtensionCreatorUID = (DICOM_TAGS_ENUM)0x0008010D;
            public const DICOM_TAGS_ENUM ResponsibleOrganization = (DICOM_TAGS_ENUM)0x00080116;
            public const DICOM_TAGS_ENUM TimezoneOffsetFromUTC = (DICOM_TAGS_ENUM)0x00080201;
            public const DICOM_TAGS_ENUM StationName = (DICOM_TAGS_ENUM)0x00081010;
            public const DICOM_TAGS_ENUM StudyDescription = (DICOM_TAGS_ENUM)0x00081030;
            public const DICOM_TAGS_ENUM SeriesDescription = (DICOM_TAGS_ENUM)0x0008103E;
            public const DICOM_TAGS_ENUM InstitutionalDepartmentName = (DICOM_TAGS_ENUM)0x00081040;
            public const DICOM_TAGS_ENUM PhysiciansOfRecord = (DICOM_TAGS_ENUM)0x00081048;
            public const DICOM_TAGS_ENUM PhysiciansOfRecordIdentificationSequence = (DICOM_TAGS_ENUM)0x00081049;
            public const DICOM_TAGS_ENUM PerformingPhysicianName = (DICOM_TAGS_ENUM)0x00081050;
            public const DICOM_TAGS_ENUM PerformingPhysicianIdentificationSequence = (DICOM_TAGS_ENUM)0x00081052;
            public const DICOM_TAGS_ENUM NameOfPhysiciansReadingStudy = (DICOM_TAGS_ENUM)0x00081060;
            public const DICOM_TAGS_ENUM PhysiciansReadingStudyIdentificationSequence = (DICOM_TAGS_ENUM)0x00081062;
            public const DICOM_TAGS_ENUM OperatorsName = (DICOM_TAGS_ENUM)0x00081070;
            public const DICOM_TAGS_ENUM OperatorIdentificationSequence = (DICOM_TAGS_ENUM)0x00081072;
            public const DICOM_TAGS_ENUM AdmittingDiagnosesDescription = (DICOM_TAGS_ENUM)0x00081080;
            public const DICOM_TAGS_ENUM AdmittingDiagnosesCodeSequence = (DICOM_TAGS_ENUM)0x00081084;
            public const DICOM_TAGS_ENUM ReferencedStudySequence = (DICOM_TAGS_ENUM)0x00081110;
            public const DICOM_TAGS_ENUM ReferencedPerformedProcedureStepSequence = (DICOM_TAGS_ENUM)0x00081111;
            public const DICOM_TAGS_ENUM ReferencedPatientSequence = (DICOM_TAGS_ENUM)0x00081120;
            public const DICOM_TAGS_ENUM ReferencedSOPInstanceUID = (DICOM_TAGS_ENUM)0x00081155;
            public const DICOM_TAGS_ENUM TransactionUID = (DICOM_TAGS_ENUM)0x00081195;
            public const DICOM_TAGS_ENUM DerivationDescription = (DICOM_TAGS_ENUM)0x00082111;
            public const DICOM_TAGS_ENUM IrradiationEventUID = (DICOM_TAGS_ENUM)0x00083010;
            public const DICOM_TAGS_ENUM IdentifyingComments = (DICOM_TAGS_ENUM)0x00084000;
            public const DICOM_TAGS_ENUM CreatorVersionUID = (DICOM_TAGS_ENUM)0x00089123;

            /// <summary>
            /// Group 0010 holds the patient tags. SetGroup0010TagsEmpty empties every top-level tag
            /// in this group, named here or not, before the kept values are written back.
            /// </summary>
            public const DICOM_TAGS_ENUM PatientName = (DICOM_TAGS_ENUM)0x00100010;
            public const DICOM_TAGS_ENUM PatientID = (DICOM_TAGS_ENUM)0x00100020;
            public const DICOM_TAGS_ENUM PatientBirthDate = (DICOM_TAGS_ENUM)0x00100030;
            public const DICOM_TAGS_ENUM PatientSex = (DICOM_TAGS_ENUM)0x00100040;
            public const DICOM_TAGS_ENUM OtherPatientIDs = (DICOM_TAGS_ENUM)0x00101000;
            public const DICOM_TAGS_ENUM OtherPatientNames = (DICOM_TAGS_ENUM)0x00101001;
            public const DICOM_TAGS_ENUM OtherPatientIDsSequence = (DICOM_TAGS_ENUM)0x00101002;
            public const DICOM_TAGS_ENUM PatientAge = (DICOM_TAGS_ENUM)0x00101010;
            public const DICOM_TAGS_ENUM PatientSize = (DICOM_TAGS_ENUM)0x00101020;
            public const DICOM_TAGS_ENUM PatientWeight = (DICOM_TAGS_ENUM)0x00101030;
            public const DICOM_TAGS_ENUM InsurancePlanIdentification = (DICOM_TAGS_ENUM)0x00101050;
            public const DICOM_TAGS_ENUM MilitaryRank = (DICOM_TAGS_ENUM)0x00101080;
            public const DICOM_TAGS_ENUM BranchOfService = (DICOM_TAGS_ENUM)0x00101081;
            public const DICOM_TAGS_ENUM MedicalRecordLocator = (DICOM_TAGS_ENUM)0x00101090;
            public const DICOM_TAGS_ENUM MedicalAlerts = (DICOM_TAGS_ENUM)0x00102000;
            public const DICOM_TAGS_ENUM Allergies = (DICOM_TAGS_ENUM)0x00102110;
            public const DICOM_TAGS_ENUM CountryOfResidence = (DICOM_TAGS_ENUM)0x00102150;
            public const DICOM_TAGS_ENUM RegionOfResidence = (DICOM_TAGS_ENUM)0x00102152;
            public const DICOM_TAGS_ENUM EthnicGroup = (DICOM_TAGS_ENUM)0x00102160;
            public const DICOM_TAGS_ENUM Occupation = (DICOM_TAGS_ENUM)0x00102180;
            public const DICOM_TAGS_ENUM SmokingStatus = (DICOM_TAGS_ENUM)0x001021A0;
            public const DICOM_TAGS_ENUM AdditionalPatientHistory = (DICOM_TAGS_ENUM)0x001021B0;
            public const DICOM_TAGS_ENUM PregnancyStatus = (DICOM_TAGS_ENUM)0x001021C0;
            public const DICOM_TAGS_ENUM LastMenstrualDate = (DICOM_TAGS_ENUM)0x001021D0;
            public const DICOM_TAGS_ENUM ResponsiblePerson = (DICOM_TAGS_ENUM)0x00102297;

            /// <summary>
            /// AnonymizeDICOM writes both of these after the emptying step, and
            /// PatientIdentityRemoved is created when missing.
            /// </summary>
            public const DICOM_TAGS_ENUM PatientIdentityRemoved = (DICOM_TAGS_ENUM)0x00120062;
            public const DICOM_TAGS_ENUM DeidentificationMethodCodeSequence = (DICOM_TAGS_ENUM)0x00120064;

            public const DICOM_TAGS_ENUM ContrastBolusAgent = (DICOM_TAGS_ENUM)0x00180010;
            public const DICOM_TAGS_ENUM DeviceSerialNumber = (DICOM_TAGS_ENUM)0x00181000;
            public const DICOM_TAGS_ENUM DeviceUID = (DICOM_TAGS_ENUM)0x00181002;
            public const DICOM_TAGS_ENUM PlateID = (DICOM_TAGS_ENUM)0x00181004;
            public const DICOM_TAGS_ENUM GeneratorID = (DICOM_TAGS_ENUM)0x00181005;
            public const DICOM_TAGS_ENUM CassetteID = (DICOM_TAGS_ENUM)0x00181007;
            public const DICOM_TAGS_ENUM GantryID = (DICOM_TAGS_ENUM)0x00181008;
            public const DICOM_TAGS_ENUM ProtocolName = (DICOM_TAGS_ENUM)0x00181030;
            public const DICOM_TAGS_ENUM AcquisitionDeviceProcessingDescription = (DICOM_TAGS_ENUM)0x00181400;
            public const DICOM_TAGS_ENUM DetectorID = (DICOM_TAGS_ENUM)0x0018700A;
            public const DICOM_TAGS_ENUM AcquisitionProtocolDescription = (DICOM_TAGS_ENUM)0x00189424;
            public const DICOM_TAGS_ENUM StartAcquisitionDateTime = (DICOM_TAGS_ENUM)0x00189516;
            public const DICOM_TAGS_ENUM EndAcquisitionDateTime = (DICOM_TAGS_ENUM)0x00189517;
            public const DICOM_TAGS_ENUM ContributionDescription = (DICOM_TAGS_ENUM)0x0018A003;

            /// <summary>
            /// StudyInstanceUID uses the Study UID type and SeriesInstanceUID the Series type. The
            /// other UIDs in this group use Instance or Generic.
            /// </summary>
            public const DICOM_TAGS_ENUM StudyInstanceUID = (DICOM_TAGS_ENUM)0x0020000D;
            public const DICOM_TAGS_ENUM SeriesInstanceUID = (DICOM_TAGS_ENUM)0x0020000E;
            public const DICOM_TAGS_ENUM StudyID = (DICOM_TAGS_ENUM)0x00200010;
            public const DICOM_TAGS_ENUM FrameOfReferenceUID = (DICOM_TAGS_ENUM)0x00200052;
            public const DICOM_TAGS_ENUM SynchronizationFrameOfReferenceUID = (DICOM_TAGS_ENUM)0x00200200;
            public const DICOM_TAGS_ENUM ModifyingDeviceID = (DICOM_TAGS_ENUM)0x00203401;
            public const DICOM_TAGS_ENUM ModifyingDeviceManufacturer = (DICOM_TAGS_ENUM)0x00203404;
            public const DICOM_TAGS_ENUM ModifiedImageDescription = (DICOM_TAGS_ENUM)0x00203406;
            public const DICOM_TAGS_ENUM ImageComments = (DICOM_TAGS_ENUM)0x00204000;
            public const DICOM_TAGS_ENUM FrameComments = (DICOM_TAGS_ENUM)0x00209158;
            public const DICOM_TAGS_ENUM ConcatenationUID = (DICOM_TAGS_ENUM)0x00209161;
            public const DICOM_TAGS_ENUM DimensionOrganizationUID = (DICOM_TAGS_ENUM)0x00209164;

            public const DICOM_TAGS_ENUM PaletteColorLookupTableUID = (DICOM_TAGS_ENUM)0x00281199;
            public const DICOM_TAGS_ENUM LargePaletteColorLookupTableUID = (DICOM_TAGS_ENUM)0x00281214;

            public const DICOM_TAGS_ENUM StudyIDIssuer = (DICOM_TAGS_ENUM)0x00320012;
            public const DICOM_TAGS_ENUM ScheduledStudyLocation = (DICOM_TAGS_ENUM)0x00321020;
            public const DICOM_TAGS_ENUM ScheduledStudyLocationAETitle = (DICOM_TAGS_ENUM)0x00321021;
            public const DICOM_TAGS_ENUM ReasonForStudy = (DICOM_TAGS_ENUM)0x00321030;
            public const DICOM_TAGS_ENUM RequestingPhysician = (DICOM_TAGS_ENUM)0x00321032;
            public const DICOM_TAGS_ENUM RequestingService = (DICOM_TAGS_ENUM)0x00321033;
            public const DICOM_TAGS_ENUM RequestedProcedureDescription = (DICOM_TAGS_ENUM)0x00321060;
            public const DICOM_TAGS_ENUM RequestedContrastAgent = (DICOM_TAGS_ENUM)0x00321070;
            public const DICOM_TAGS_ENUM StudyComments = (DICOM_TAGS_ENUM)0x00324000;

            public const DICOM_TAGS_ENUM ReferencedPatientAliasSequence = (DICOM_TAGS_ENUM)0x00380004;
            public const DICOM_TAGS_ENUM AdmissionID = (DICOM_TAGS_ENUM)0x00380010;
            public const DICOM_TAGS_ENUM IssuerOfAdmissionID = (DICOM_TAGS_ENUM)0x00380011;
            public const DICOM_TAGS_ENUM ScheduledPatientInstitutionResidence = (DICOM_TAGS_ENUM)0x0038001E;
            public const DICOM_TAGS_ENUM AdmittingDate = (DICOM_TAGS_ENUM)0x00380020;
            public const DICOM_TAGS_ENUM AdmittingTime = (DICOM_TAGS_ENUM)0x00380021;
            public const DICOM_TAGS_ENUM DischargeDiagnosisDescription = (DICOM_TAGS_ENUM)0x00380040;
            public const DICOM_TAGS_ENUM SpecialNeeds = (DICOM_TAGS_ENUM)0x00380050;
            public const DICOM_TAGS_ENUM ServiceEpisodeID = (DICOM_TAGS_ENUM)0x00380060;
            public const DICOM_TAGS_ENUM ServiceEpisodeDescription = (DICOM_TAGS_ENUM)0x00380062;
            public const DICOM_TAGS_ENUM CurrentPatientLocation = (DICOM_TAGS_ENUM)0x00380300;
            public const DICOM_TAGS_ENUM PatientInstitutionResidence = (DICOM_TAGS_ENUM)0x00380400;
            public const DICOM_TAGS_ENUM PatientState = (DICOM_TAGS_ENUM)0x00380500;
            public const DICOM_TAGS_ENUM VisitComments = (DICOM_TAGS_ENUM)0x00384000;

            public const DICOM_TAGS_ENUM ScheduledStationAETitle = (DICOM_TAGS_ENUM)0x00400001;
            public const DICOM_TAGS_ENUM ScheduledProcedureStepStartDate = (DICOM_TAGS_ENUM)0x00400002;
            public const DICOM_TAGS_ENUM ScheduledProcedureStepStartTime = (DICOM_TAGS_ENUM)0x00400003;
            public const DICOM_TAGS_ENUM ScheduledProcedureStepEndDate = (DICOM_TAGS_ENUM)0x00400004;
            public const DICOM_TAGS_ENUM ScheduledProcedureStepEndTime = (DICOM_TAGS_ENUM)0x00400005;
            public const DICOM_TAGS_ENUM ScheduledPerformingPhysicianName = (DICOM_TAGS_ENUM)0x00400006;
            public const DICOM_TAGS_ENUM ScheduledProcedureStepDescription = (DICOM_TAGS_ENUM)0x00400007;
            public const DICOM_TAGS_ENUM ScheduledPerformingPhysicianIdentificationSequence = (DICOM_TAGS_ENUM)0x0040000B;
            public const DICOM_TAGS_ENUM ScheduledStationName = (DICOM_TAGS_ENUM)0x00400010;
            public const DICOM_TAGS_ENUM ScheduledProcedureStepLocation = (DICOM_TAGS_ENUM)0x00400011;
            public const DICOM_TAGS_ENUM PreMedication = (DICOM_TAGS_ENUM)0x00400012;
            public const DICOM_TAGS_ENUM PerformedStationAETitle = (DICOM_TAGS_ENUM)0x00400241;
            public const DICOM_TAGS_ENUM PerformedStationName = (DICOM_TAGS_ENUM)0x00400242;
            public const DICOM_TAGS_ENUM PerformedLocation = (DICOM_TAGS_ENUM)0x00400243;
            public const DICOM_TAGS_ENUM PerformedProcedureStepStartDate = (DICOM_TAGS_ENUM)0x00400244;
            public const DICOM_TAGS_ENUM PerformedProcedureStepStartTime = (DICOM_TAGS_ENUM)0x00400245;
            public const DICOM_TAGS_ENUM PerformedProcedureStepEndDate = (DICOM_TAGS_ENUM)0x00400250;
            public const DICOM_TAGS_ENUM PerformedProcedureStepEndTime = (DICOM_TAGS_ENUM)0x00400251;
            public const DICOM_TAGS_ENUM PerformedProcedureStepID = (DICOM_TAGS_ENUM)0x00400253;
            public const DICOM_TAGS_ENUM PerformedProcedureStepDescription = (DICOM_TAGS_ENUM)0x00400254;
            public const DICOM_TAGS_ENUM RequestAttributesSequence = (DICOM_TAGS_ENUM)0x00400275;
            public const DICOM_TAGS_ENUM CommentsOnThePerformedProcedureStep = (DICOM_TAGS_ENUM)0x00400280;
            public const DICOM_TAGS_ENUM AcquisitionContextSequence = (DICOM_TAGS_ENUM)0x00400555;
            public const DICOM_TAGS_ENUM RequestedProcedureID = (DICOM_TAGS_ENUM)0x00401001;
            public const DICOM_TAGS_ENUM PatientTransportArrangements = (DICOM_TAGS_ENUM)0x00401004;
            public const DICOM_TAGS_ENUM RequestedProcedureLocation = (DICOM_TAGS_ENUM)0x00401005;
            public const DICOM_TAGS_ENUM NamesOfIntendedRecipientsOfResults = (DICOM_TAGS_ENUM)0x00401010;
            public const DICOM_TAGS_ENUM IntendedRecipientsOfResultsIdentificationSequence = (DICOM_TAGS_ENUM)0x00401011;
            public const DICOM_TAGS_ENUM PersonAddress = (DICOM_TAGS_ENUM)0x00401102;
            public const DICOM_TAGS_ENUM PersonTelephoneNumbers = (DICOM_TAGS_ENUM)0x00401103;
            public const DICOM_TAGS_ENUM RequestedProcedureComments = (DICOM_TAGS_ENUM)0x00401400;
            public const DICOM_TAGS_ENUM ReasonForImagingServiceRequest = (DICOM_TAGS_ENUM)0x00402001;
            public const DICOM_TAGS_ENUM OrderEnteredBy = (DICOM_TAGS_ENUM)0x00402008;
            public const DICOM_TAGS_ENUM OrderEntererLocation = (DICOM_TAGS_ENUM)0x00402009;
            public const DICOM_TAGS_ENUM OrderCallbackPhoneNumber = (DICOM_TAGS_ENUM)0x00402010;
            public const DICOM_TAGS_ENUM PlacerOrderNumberImagingServiceRequest = (DICOM_TAGS_ENUM)0x00402016;
            public const DICOM_TAGS_ENUM FillerOrderNumberImagingServiceRequest = (DICOM_TAGS_ENUM)0x00402017;
            public const DICOM_TAGS_ENUM ImagingServiceRequestComments = (DICOM_TAGS_ENUM)0x00402400;
            public const DICOM_TAGS_ENUM ConfidentialityConstraintOnPatientDataDescription = (DICOM_TAGS_ENUM)0x00403001;
            public const DICOM_TAGS_ENUM ScheduledProcedureStepStartDateTime = (DICOM_TAGS_ENUM)0x00404005;
            public const DICOM_TAGS_ENUM ScheduledProcedureStepModificationDateTime = (DICOM_TAGS_ENUM)0x00404010;
            public const DICOM_TAGS_ENUM ExpectedCompletionDateTime = (DICOM_TAGS_ENUM)0x00404011;
            public const DICOM_TAGS_ENUM ReferencedGeneralPurposeScheduledProcedureStepTransactionUID = (DICOM_TAGS_ENUM)0x00404023;
            public const DICOM_TAGS_ENUM ScheduledStationNameCodeSequence = (DICOM_TAGS_ENUM)0x00404025;
            public const DICOM_TAGS_ENUM ScheduledStationGeographicLocationCodeSequence = (DICOM_TAGS_ENUM)0x00404027;
            public const DICOM_TAGS_ENUM PerformedStationNameCodeSequence = (DICOM_TAGS_ENUM)0x00404028;
            public const DICOM_TAGS_ENUM PerformedStationGeographicLocationCodeSequence = (DICOM_TAGS_ENUM)0x00404030;
            public const DICOM_TAGS_ENUM ScheduledHumanPerformersSequence = (DICOM_TAGS_ENUM)0x00404034;
            public const DICOM_TAGS_ENUM ActualHumanPerformersSequence = (DICOM_TAGS_ENUM)0x00404035;
            public const DICOM_TAGS_ENUM HumanPerformerOrganization = (DICOM_TAGS_ENUM)0x00404036;
            public const DICOM_TAGS_ENUM HumanPerformerName = (DICOM_TAGS_ENUM)0x00404037;
            public const DICOM_TAGS_ENUM VerifyingOrganization = (DICOM_TAGS_ENUM)0x0040A027;
            public const DICOM_TAGS_ENUM VerifyingObserverName = (DICOM_TAGS_ENUM)0x0040A075;
            public const DICOM_TAGS_ENUM AuthorObserverSequence = (DICOM_TAGS_ENUM)0x0040A078;
            public const DICOM_TAGS_ENUM ParticipantSequence = (DICOM_TAGS_ENUM)0x0040A07A;
            public const DICOM_TAGS_ENUM CustodialOrganizationSequence = (DICOM_TAGS_ENUM)0x0040A07C;
            public const DICOM_TAGS_ENUM PersonName = (DICOM_TAGS_ENUM)0x0040A123;
            public const DICOM_TAGS_ENUM UniqueIdentifier = (DICOM_TAGS_ENUM)0x0040A124;
            public const DICOM_TAGS_ENUM ContentSequence = (DICOM_TAGS_ENUM)0x0040A730;
            public const DICOM_TAGS_ENUM TemplateExtensionOrganizationUID = (DICOM_TAGS_ENUM)0x0040DB0C;
            public const DICOM_TAGS_ENUM TemplateExtensionCreatorUID = (DICOM_TAGS_ENUM)0x0040DB0D;

            public const DICOM_TAGS_ENUM ContentCreatorName = (DICOM_TAGS_ENUM)0x00700084;
            public const DICOM_TAGS_ENUM ContentCreatorIdentificationCodeSequence = (DICOM_TAGS_ENUM)0x00700086;
            public const DICOM_TAGS_ENUM FiducialUID = (DICOM_TAGS_ENUM)0x0070031A;

            public const DICOM_TAGS_ENUM StorageMediaFileSetUID = (DICOM_TAGS_ENUM)0x00880140;
            public const DICOM_TAGS_ENUM IconImageSequence = (DICOM_TAGS_ENUM)0x00880200;
            public const DICOM_TAGS_ENUM TopicTitle = (DICOM_TAGS_ENUM)0x00880904;
            public const DICOM_TAGS_ENUM TopicSubject = (DICOM_TAGS_ENUM)0x00880906;
            public const DICOM_TAGS_ENUM TopicAuthor = (DICOM_TAGS_ENUM)0x00880910;
            public const DICOM_TAGS_ENUM TopicKeywords = (DICOM_TAGS_ENUM)0x00880912;

            /// <summary>
            /// RemoveTagsByStandard removes every tag in this block.
            /// </summary>
            public const DICOM_TAGS_ENUM DigitalSignatureUID = (DICOM_TAGS_ENUM)0x04000100;
            public const DICOM_TAGS_ENUM ReferencedDigitalSignatureSequence = (DICOM_TAGS_ENUM)0x04000402;
            public const DICOM_TAGS_ENUM ReferencedSOPInstanceMACSequence = (DICOM_TAGS_ENUM)0x04000403;
            public const DICOM_TAGS_ENUM MAC = (DICOM_TAGS_ENUM)0x04000404;
            public const DICOM_TAGS_ENUM ModifiedAttributesSequence = (DICOM_TAGS_ENUM)0x04000550;
            public const DICOM_TAGS_ENUM OriginalAttributesSequence = (DICOM_TAGS_ENUM)0x04000561;

            public const DICOM_TAGS_ENUM TextString = (DICOM_TAGS_ENUM)0x20300020;

            public const DICOM_TAGS_ENUM ReferencedFrameOfReferenceUID = (DICOM_TAGS_ENUM)0x30060024;
            public const DICOM_TAGS_ENUM RelatedFrameOfReferenceUID = (DICOM_TAGS_ENUM)0x300600C2;
            public const DICOM_TAGS_ENUM SourceSerialNumber = (DICOM_TAGS_ENUM)0x30080105;
            public const DICOM_TAGS_ENUM DoseReferenceUID = (DICOM_TAGS_ENUM)0x300A0013;
            public const DICOM_TAGS_ENUM ReviewerName = (DICOM_TAGS_ENUM)0x300E0008;

            public const DICOM_TAGS_ENUM TextComments = (DICOM_TAGS_ENUM)0x40004000;
            public const DICOM_TAGS_ENUM ResultsIDIssuer = (DICOM_TAGS_ENUM)0x40080042;
            public const DICOM_TAGS_ENUM InterpretationRecorder = (DICOM_TAGS_ENUM)0x40080102;
            public const DICOM_TAGS_ENUM InterpretationTranscriber = (DICOM_TAGS_ENUM)0x4008010A;
            public const DICOM_TAGS_ENUM InterpretationText = (DICOM_TAGS_ENUM)0x4008010B;
            public const DICOM_TAGS_ENUM InterpretationAuthor = (DICOM_TAGS_ENUM)0x4008010C;
            public const DICOM_TAGS_ENUM InterpretationApproverSequence = (DICOM_TAGS_ENUM)0x40080111;
            public const DICOM_TAGS_ENUM PhysicianApprovingInterpretation = (DICOM_TAGS_ENUM)0x40080114;
            public const DICOM_TAGS_ENUM InterpretationDiagnosisDescription = (DICOM_TAGS_ENUM)0x40080115;
            public const DICOM_TAGS_ENUM ResultsDistributionListSequence = (DICOM_TAGS_ENUM)0x40080118;
            public const DICOM_TAGS_ENUM DistributionName = (DICOM_TAGS_ENUM)0x40080119;
            public const DICOM_TAGS_ENUM DistributionAddress = (DICOM_TAGS_ENUM)0x4008011A;
            public const DICOM_TAGS_ENUM InterpretationIDIssuer = (DICOM_TAGS_ENUM)0x40080202;
            public const DICOM_TAGS_ENUM Impressions = (DICOM_TAGS_ENUM)0x40080300;
            public const DICOM_TAGS_ENUM ResultsComments = (DICOM_TAGS_ENUM)0x40084000;

            /// <summary>
            /// RemoveTags matches the curve and overlay tags at exactly these numbers.
            /// </summary>
            public const DICOM_TAGS_ENUM CurveData = (DICOM_TAGS_ENUM)0x50003000;
            public const DICOM_TAGS_ENUM OverlayData = (DICOM_TAGS_ENUM)0x60003000;
            public const DICOM_TAGS_ENUM OverlayComments = (DICOM_TAGS_ENUM)0x60004000;

            /// <summary>
            /// These two numbers exceed the signed 32-bit range, so the cast needs unchecked and
            /// the stored enum values are negative.
            /// </summary>
            public const DICOM_TAGS_ENUM DigitalSignaturesSequence = unchecked((DICOM_TAGS_ENUM)0xFFFAFFFA);
            public const DICOM_TAGS_ENUM DataSetTrailingPadding = unchecked((DICOM_TAGS_ENUM)0xFFFCFFFC);
        }

    }
}
