using rzdcxLib;

namespace DICOMCommon
{
    public partial class DICOMQuery
    {
        /// <summary>
        /// One study root C-FIND. Each response reaches OnStudyQueryResponseRecieved; failures and
        /// the cancel exception reach the caller, and the log is stopped either way.
        /// </summary>
        private void PerformQuery(DCXOBJ query, int TimeOut, string LocalAE, string TargetAE, string Host, ushort Port, string LogName, bool useTLS, DicomSecurity ds)
        {
            DCXAPP app = new DCXAPPClass(); app.LogLevel = GlobalObjects.LogLevel;
            app.StartLogging(LogName);
            app.ConnectionTimeout = TimeOut;
            DCXREQ req = new DCXREQClass();
            if (useTLS)
                req.SecurityContext = ds.GetClientSecurityContext(SecurityType.StorageClient, TargetAE, Host, Port.ToString());
            req.OnQueryResponseRecieved += OnStudyQueryResponseRecieved;
            try
            {
                req.Query(LocalAE, TargetAE, Host, Port, StudyRootInformationModelFIND, query);
            }
            finally
            {
                app.FlushLog(); app.StopLogging();
            }
        }
    }
}
