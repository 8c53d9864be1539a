/*
 * Sends one modality worklist C-FIND through DICOMQuery.Find with the worklist client's TLS
 * context, handing each response to OnQueryResponseRecieved.
 */
using rzdcxLib;

namespace DICOMCommon
{
    public partial class MWQuery
    {
        public const string ModalityWorklistInformationModelFIND = "1.2.840.10008.5.1.4.31";

        /// <summary>
        /// One modality worklist C-FIND; each response reaches OnQueryResponseRecieved.
        /// </summary>
        private void PerformQuery(DCXOBJ query, int TimeOut, string LocalAE, string TargetAE, string Host, ushort Port, string LogName, bool useTLS, DicomSecurity ds)
        {
            // Logging, timeout and error handling are those of DICOMQuery.Find.
            DICOMQuery.Find(query, TimeOut, LocalAE, TargetAE, Host, Port, LogName, useTLS, ds, SecurityType.MWLClient,
                ModalityWorklistInformationModelFIND, OnQueryResponseRecieved);
        }
    }
}
