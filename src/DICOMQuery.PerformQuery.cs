using rzdcxLib;

namespace DICOMCommon
{
    public partial class DICOMQuery
    {
        /// <summary>
        /// One study root C-FIND; each response reaches OnStudyQueryResponseRecieved.
        /// </summary>
        private void PerformQuery(DCXOBJ query, int TimeOut, string LocalAE, string TargetAE, string Host, ushort Port, string LogName, bool useTLS, DicomSecurity ds)
        {
            Find(query, TimeOut, LocalAE, TargetAE, Host, Port, LogName, useTLS, ds, SecurityType.StorageClient,
                StudyRootInformationModelFIND, OnStudyQueryResponseRecieved);
        }

        /// <summary>
        /// One C-FIND, shaped like Echo.SendEcho: logged to LogName, with the TLS context of the
        /// client type when useTLS. Failures and the cancel exception thrown by the handler reach
        /// the caller, and the log is stopped either way.
        /// </summary>
        internal static void Find(DCXOBJ query, int TimeOut, string LocalAE, string TargetAE, string Host, ushort Port, string LogName, bool useTLS, DicomSecurity ds,
            SecurityType pClientType, string SOPClassUID, IDCXREQEvents_OnQueryResponseRecievedEventHandler OnResponse)
        {
            DCXAPP app = new DCXAPPClass(); app.LogLevel = GlobalObjects.LogLevel;
            app.StartLogging(LogName);
            app.ConnectionTimeout = TimeOut;
            DCXREQ req = new DCXREQClass();
            try
            {
                if (useTLS)
                    req.SecurityContext = ds.GetClientSecurityContext(pClientType, TargetAE, Host, Port.ToString());
                req.OnQueryResponseRecieved += OnResponse;
                req.Query(LocalAE, TargetAE, Host, Port, SOPClassUID, query);
            }
            finally
            {
                app.FlushLog(); app.StopLogging();
            }
        }
    }
}
