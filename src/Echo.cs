/*
 * Sends a DICOM echo to a remote application entity and reports the outcome as text. The result is
 * an empty string on success, or a message starting with "Echo failed:" on any exception. Logging
 * to the named log runs for the whole call and is flushed and stopped in the finally block whether
 * or not the echo succeeded.
 */
using System;
using rzdcxLib;

namespace DICOMCommon
{
    public static class Echo
    {
        public static string SendEcho(string LogName, string LocalAE, string TargetAE, string Host, ushort Port, int TimeOut, bool UseTLS, DicomSecurity pDicomSecurity, SecurityType pClientType)
        {
            string ErrMsg = string.Empty;
            DCXAPP app = new DCXAPPClass(); app.LogLevel = GlobalObjects.LogLevel;
            app.StartLogging(LogName);
            app.ConnectionTimeout = TimeOut;
            DCXREQ req = new DCXREQClass();
            try
            {
                // A security context that cannot be built fails the echo like the echo itself.
                if (UseTLS)
                {
                    // The Listener type uses the listener's own context; other types get a client
                    // context built for the target AE, host and port.
                    if(pClientType== SecurityType.Listener)
                    {
                        req.SecurityContext = pDicomSecurity.GetListenerSecurityContext();
                    }
                    else
                    {
                        req.SecurityContext = pDicomSecurity.GetClientSecurityContext(pClientType, TargetAE, Host, Port.ToString());
                    }
                   
                }
                req.Echo(LocalAE, TargetAE, Host, Port);
            }
            catch (Exception ex)
            {
                ErrMsg = "Echo failed: " + ex.Message;
            }
            finally
            {
                app.FlushLog(); app.StopLogging();
            }
            return ErrMsg;
        }
    }
}
