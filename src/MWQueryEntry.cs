/*
 * Holds one worklist result as display strings, filled either by copying another entry or by
 * parsing a response dataset. Parsing reads patient and request attributes from the top level,
 * then the first Scheduled Procedure Step item. It turns DICOM dates and times into
 * current-culture strings and keeps the raw values in the Original properties. Compare and
 * GetValueByFieldName let callers sort entries by a property name given as text. CreateQueryObject
 * builds the top-level keys of a query from an MWQuery.
 */
using System;
using System.Linq;
using System.Globalization;
using rzdcxLib;

namespace DICOMCommon
{
    #region Query objects

    // This file defines the Modality Worklist result record used in the saved query GUI and the primary
    // results returned from the Modality Worklist class.  These objects are pretty free form data
    // structures that are a bucket to store values until the data needs to be rendered to some format
    // and routed to its destination.





    public class MWQueryEntry
    {
        public string PatientName { set; get; }
        public string FirstName { set; get; }
        public string LastName { set; get; }
        public string PatientID { set; get; }
        public string PatientBirthDate { set; get; }
        public string OriginalPatientBirthDate { set; get; }
        public string PatientSex { set; get; }
        public string AccessionNumber { set; get; }
        public string StudyUID { set; get; }

        public string RequestedProcedureID { set; get; }
        public string RequestedProcedureDescription { set; get; }
        public string ReferringPhysiciansName { set; get; }

        public string ScheduledProcedureStepID { set; get; }
        public string ScheduledProcedureStepDescription { set; get; }
        public string StationName { set; get; }

        public string DateRange { set; get; }
        public string TimeRange { set; get; }

        public bool IsToday { set; get; }
        public bool ThisAE { set; get; }
        public string TargetAE { set; get; }
        public string Modality { set; get; }

        public string ProcedureStartDate { set; get; }
        public string ProcedureStartTime { set; get; }

        public string OriginalProcedureStartDate { set; get; }
        public string OriginalProcedureStartTime { set; get; }

        public MWQueryEntry()
        {

        }

        /// <summary>
        /// ScheduledProcedureStepID and ScheduledProcedureStepDescription are not copied, so they
        /// stay null in the new entry.
        /// </summary>
        public MWQueryEntry(MWQueryEntry fromQE)
        {
            StationName = fromQE.StationName; 
            DateRange = fromQE.DateRange; 
            TimeRange = fromQE.TimeRange; 
            IsToday = fromQE.IsToday; 
            ThisAE = fromQE.ThisAE; 
            TargetAE = fromQE.TargetAE; 
            Modality = fromQE.Modality; 
            ProcedureStartDate = fromQE.ProcedureStartDate; 
            ProcedureStartTime = fromQE.ProcedureStartTime; 
            OriginalProcedureStartDate = fromQE.OriginalProcedureStartDate; 
            OriginalProcedureStartTime = fromQE.OriginalProcedureStartTime; 
            PatientID = fromQE.PatientID;
            PatientName = fromQE.PatientName;
            FirstName = fromQE.FirstName;
            LastName = fromQE.LastName;
            PatientBirthDate = fromQE.PatientBirthDate;
            OriginalPatientBirthDate = fromQE.OriginalPatientBirthDate;
            PatientSex = fromQE.PatientSex;
            AccessionNumber = fromQE.AccessionNumber;

            StudyUID = fromQE.StudyUID;

            RequestedProcedureID = fromQE.RequestedProcedureID;
            RequestedProcedureDescription = fromQE.RequestedProcedureDescription;
            ReferringPhysiciansName = fromQE.ReferringPhysiciansName;
        }


        /// <summary>
        /// Order "ASC", in exact case, compares this entry to the other; any other text swaps the
        /// arguments for descending order. string.Compare is culture-sensitive and ranks null
        /// before any string. A field name that GetValueByFieldName does not know gives "" on both
        /// sides, so the result is 0. Example: LastName "B" against "A" with "ASC" gives a positive
        /// value.
        /// </summary>
        public int Compare(MWQueryEntry toCompare, string byField, string Order)
        {
            string src = GetValueByFieldName(byField);
            string dest = toCompare.GetValueByFieldName(byField);

            if (Order == "ASC")
            {
                return string.Compare(src, dest);
            }
            else
            {
                return string.Compare(dest, src);
            }
        }

        /// <summary>
        /// Names must match the property names exactly, case included. StudyUID,
        /// RequestedProcedureID, ScheduledProcedureStepID, TimeRange and the other unlisted
        /// properties fall through to "", as does any unknown name.
        /// </summary>
        public string GetValueByFieldName(string byField)
        {
            switch (byField)
            {
                case "PatientID":
                    return PatientID;
                case "PatientName":
                    return PatientName;
                case "FirstName":
                    return FirstName;
                case "LastName":
                    return LastName;
                case "PatientBirthDate":
                    return PatientBirthDate;
                case "PatientSex":
                    return PatientSex;
                case "AccessionNumber":
                    return AccessionNumber;
                case "StationName":
                    return StationName;
                case "Modality":
                    return Modality;
                case "ReferringPhysiciansName":
                    return ReferringPhysiciansName;
                case "RequestedProcedureDescription":
                    return RequestedProcedureDescription;
                case "ProcedureStartDate":
                    return ProcedureStartDate;
                case "ProcedureStartTime":
                    return ProcedureStartTime;
                case "ScheduledProcedureStepDescription":
                    return ScheduledProcedureStepDescription;
            }
            return "";
        }

        public MWQueryEntry(DCXOBJ study)
        {
            // A character set containing 192, such as the ISO_IR 192 that CreateQueryObject sends
            // when UseUnicode is set, makes names and descriptions be read with the Unicode flag.
            bool useUnicode = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.SpecificCharacterSet, false).Contains("192");

            PatientID = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.PatientID, useUnicode);
            PatientName = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.PatientName, useUnicode);
            LastName = PatientName;
            FirstName = "";
            // Person names are split at ^: "LAST^FIRST^MIDDLE" gives LastName "LAST" and FirstName
            // "FIRST". A name without ^ stays whole in LastName, and FirstName is empty.
            string[] patNames = PatientName.Split('^');
            if (patNames.Length > 1)
            {
                LastName = patNames[0];
                FirstName = patNames[1];
            }
            string dateConvert = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.PatientBirthDate, false);
            OriginalPatientBirthDate = dateConvert;
            // A yyyyMMdd value such as 19800131 becomes the current culture's short date. An empty
            // or differently formatted value fails to parse and is kept as read.
            try
            {
                dateConvert = DateTime.ParseExact(dateConvert, "yyyyMMdd", null).ToShortDateString();
            }
            catch (Exception)
            {
            }

            PatientBirthDate = dateConvert;

            PatientSex = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.PatientSex, false);
            AccessionNumber = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.AccessionNumber, false);
            StudyUID = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.StudyInstanceUID, false);
            RequestedProcedureID = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.RequestedProcedureID, false);
            RequestedProcedureDescription = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.RequestedProcedureDescription, useUnicode);
            ReferringPhysiciansName = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.ReferringPhysicianName, useUnicode);

            // Any failure while reading the step sequence, such as a response without it, is
            // ignored, and the step fields keep whatever values they had.
            try
            {
                ParseProcedureStep(study);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Only the first sequence item is read. The loop leaves after it, either when its start
        /// time is empty or after the time has been converted.
        /// </summary>
        private void ParseProcedureStep(DCXOBJ study)
        {
            bool useUnicode = DCXFunctions.GetElementValueAsString(study, (int)DICOM_TAGS_ENUM.SpecificCharacterSet, false).Contains("192");

            DCXOBJIterator iter = (study.getElementByTag((int)DICOM_TAGS_ENUM.ScheduledProcedureStepSequence).Value as DCXOBJIterator);
            while (!iter.AtEnd())
            {
                DCXOBJ scheduledProcedureStep = iter.Get() as DCXOBJ;

                ScheduledProcedureStepID = DCXFunctions.GetElementValueAsString(scheduledProcedureStep, (int)DICOM_TAGS_ENUM.ScheduledProcedureStepID, false);
                ScheduledProcedureStepDescription = DCXFunctions.GetElementValueAsString(scheduledProcedureStep, (int)DICOM_TAGS_ENUM.ScheduledProcedureStepDescription, useUnicode);
                Modality = DCXFunctions.GetElementValueAsString(scheduledProcedureStep, (int)DICOM_TAGS_ENUM.Modality, false);
                StationName = DCXFunctions.GetElementValueAsString(scheduledProcedureStep, (int)DICOM_TAGS_ENUM.ScheduledStationAETitle, false);

                string startDateConvert = DCXFunctions.GetElementValueAsString(scheduledProcedureStep, (int)DICOM_TAGS_ENUM.ScheduledProcedureStepStartDate, false);
                // An empty start date leaves ProcedureStartDate and OriginalProcedureStartDate
                // unset. Otherwise yyyyMMdd is tried, then yyyy-MM-dd, and a value matching
                // neither is kept raw in both.
                if (startDateConvert != "")
                {
                    OriginalProcedureStartDate = startDateConvert;

                    try
                    {
                        DateTime DateParsed = DateTime.ParseExact(startDateConvert, "yyyyMMdd", null);
                        startDateConvert = DateParsed.ToShortDateString();
                    }
                    catch 
                    { 
                        try
                        {
                            DateTime DateParsed = DateTime.ParseExact(startDateConvert, "yyyy-MM-dd", null);
                            startDateConvert = DateParsed.ToShortDateString();
                        }
                        catch 
                        {
                        }
                    }
                    ProcedureStartDate = startDateConvert;
                }

                string startTimeConvert = DCXFunctions.GetElementValueAsString(scheduledProcedureStep, (int)DICOM_TAGS_ENUM.ScheduledProcedureStepStartTime, false);
                // With no start time, the time fields stay unset, and the break also ends the
                // loop.
                if (startTimeConvert == "")
                {
                    break;
                }

                OriginalProcedureStartTime = startTimeConvert;

                // Formats are tried from six fractional digits down to none. For example, 143000
                // fails the first two and becomes 14:30:00 in the current culture's long time
                // format. A value with two fractional digits, or one like 1430, matches none and
                // is kept as read.
                try
                {
                    DateTime TimeParsed = DateTime.ParseExact(startTimeConvert, "HHmmss.ffffff", CultureInfo.InvariantCulture);
                    startTimeConvert = TimeParsed.ToLongTimeString();
                }
                catch 
                {
                    try
                    {
                        DateTime TimeParsed = DateTime.ParseExact(startTimeConvert, "HHmmss.fff", CultureInfo.InvariantCulture);
                        startTimeConvert = TimeParsed.ToLongTimeString();
                    }
                    catch 
                    {
                        try
                        {
                            DateTime TimeParsed = DateTime.ParseExact(startTimeConvert, "HHmmss", CultureInfo.InvariantCulture);
                            startTimeConvert = TimeParsed.ToLongTimeString();
                        }
                        catch 
                        {
                        }
                    }
                }
                ProcedureStartTime = startTimeConvert;

                break;
            }
        }

        /// <summary>
        /// The character set follows UseUnicode: ISO_IR 192 when it is set, ISO_IR 100 otherwise.
        /// Patient ID, patient name, accession number and requested procedure ID carry qr's values
        /// only when AdvancedFilter is set. Otherwise they, like the other keys, are sent empty, so
        /// the server returns them without filtering. Only patient ID and patient name honour the
        /// Unicode flag.
        /// </summary>
        public static DCXOBJ CreateQueryObject(MWQuery qr)
        {
            DCXOBJ query = new DCXOBJClass();

            // specific char set
            if (qr.UseUnicode)
            {
                DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.SpecificCharacterSet, false, "ISO_IR 192");
            }
            else
            {
                DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.SpecificCharacterSet, false, "ISO_IR 100");
            }

            // patient ID
            if (qr.AdvancedFilter)
            {
                DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.PatientID, qr.UseUnicode, qr.PatientID);
            }
            else
            {
                DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.PatientID, false, "");
            }

            // patient name
            if (qr.AdvancedFilter)
            {
                DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.PatientName, qr.UseUnicode, qr.PatientName);
            }
            else
            {
                DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.PatientName, false, "");
            }

            // birth date
            DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.PatientBirthDate, false, "");

            // patient gender
            DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.PatientSex, false, "");

            // study UID
            DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.StudyInstanceUID, false, "");

            // accession number
            if (qr.AdvancedFilter)
            {
                DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.AccessionNumber, false, qr.AccessionNumber);
            }
            else
            {
                DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.AccessionNumber, false, "");
            }

            // requestProcedureID
            if (qr.AdvancedFilter)
            {
                DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.RequestedProcedureID, false, qr.RequestedProcedureID);
            }
            else
            {
                DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.RequestedProcedureID, false, "");
            }

            // referring physician
            DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.ReferringPhysicianName, false, "");

            // requestProcedureDescription
            DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.RequestedProcedureDescription, false, "");

            // protocolID
            DCXFunctions.InsertElement(query, DICOM_TAGS_ENUM.ScheduledProcedureStepID, false, "");

            // protocolDescription
            DCXFunctions
                .InsertElement(query, DICOM_TAGS_ENUM.ScheduledProcedureStepDescription, false, "");

            return query;
        }
    }
    #endregion Query objects
}
