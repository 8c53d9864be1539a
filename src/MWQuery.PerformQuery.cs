using rzdcxLib;

namespace DICOMCommon
{
    public partial class MWQuery
    {
        public const string ModalityWorklistInformationModelFIND = "1.2.840.10008.5.1.4.31";

        /// <summary>
        /// One modality worklist C-FIND. Each response reaches OnQueryResponseRecieved; failures
        /// and the cancel exception reach the caller, and the log is stopped either way.
        /// </summary>
        private void PerformQuery(DCXOBJ query, int TimeOut, string LocalAE, string TargetAE, string Host, ushort Port, string LogName, bool useTLS, DicomSecurity ds)
        {
            DCXAPP app = new DCXAPPClass(); app.LogLevel = GlobalObjects.LogLevel;
            app.StartLogging(LogName);
            app.ConnectionTimeout = TimeOut;
            DCXREQ req = new DCXREQClass();
            if (useTLS)
                req.SecurityContext = ds.GetClientSecurityContext(SecurityType.MWLClient, TargetAE, Host, Port.ToString());
            req.OnQueryResponseRecieved += OnQueryResponseRecieved;
            try
            {
                req.Query(LocalAE, TargetAE, Host, Port, ModalityWorklistInformationModelFIND, query);
            }
            finally
            {
                app.FlushLog(); app.StopLogging();
            }
        }
    }
}
