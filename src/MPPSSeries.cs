using rzdcxLib;
using DICOMIZERInterfaces;

namespace DICOMCommon
{
    /// <summary>
    /// Series item inside an MPPS N-SET; adds the common MPPS series values.
    /// </summary>
    public class MPPSSeries : RelationshipSeries
    {
        /// <summary>
        /// Used strictly for setting the series instance UID.
        /// As RelationshipModule is the actual "HAS A" of RelationshipSeries,
        /// we deem it necessary to pass the correct series instance UID to this constructor.
        /// </summary>
        public MPPSSeries(string pSeriesInstanceUID)
            : base(pSeriesInstanceUID)
        {

        }




        /// <summary>
        /// Called for each series item to add the MPPS-specific tags.
        /// </summary>
        protected override void InsertAdditionalSeriesLevelTags(DCXOBJ series_item)
        {
            MPPS.InsertCommonValuesForNSetSeries(series_item);
        }
    }

}
