/*
 * Relationship module that fills a PerformedSeriesSequence. New series are created from a UID as
 * MPPSSeries. At module level it adds a COMPLETED procedure step status plus the common N-SET
 * values.
 */
using rzdcxLib;
using DICOMIZERInterfaces;

namespace DICOMCommon
{
    public class MPPSRelationshipModule : RelationshipModule
    {
        public MPPSRelationshipModule()
            : base(DICOM_TAGS_ENUM.PerformedSeriesSequence)
        {

        }



        protected override RelationshipSeries GetNewSeries(string pSeriesInstanceUID)
        {
            return new MPPSSeries(pSeriesInstanceUID);
        }

        protected override RelationshipSeries GetNewSeries(DCXOBJ obj)
        {
            return null;
        }

        protected override void InsertAdditionalModuleLevelTags(DCXOBJ output)
        {
            DCXFunctions.InsertElement(output, DICOM_TAGS_ENUM.PerformedProcedureStepStatus,
                false, "COMPLETED");

            MPPS.InsertCommonValuesForNSetPPS(output);
        }
    }

}
