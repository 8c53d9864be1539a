/*
 * Holds connection settings for remote DICOM peers and sends storage commitment requests for a
 * batch of files. ServerInfo and MWLServerInfo are plain property bags that their constructors
 * fill completely. PACSInteraction takes endpoint values as separate arguments and does not read
 * either class. Commit joins file paths into one semicolon-separated string, attaches a TLS
 * context if asked, has the rzdcxLib request object commit and wait, and reports failure through
 * the ref message. CheckFailedFiles parses the same kind of semicolon list and checks whether any
 * listed path exists on disk.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;


namespace	DICOMCommon
{
	/// <summary>
	/// Each property is assigned from the matching constructor argument. There is no parameterless
	/// constructor, so all eleven values must be supplied when an instance is created.
	/// </summary>
	public class ServerInfo
	{
		public string TargetAE {get; set;}

		public string TargetHostName {get; set;}

		public ushort TargetPort {get; set;}

		public string Description {get; set;}

        public bool UseTLS {get; set;}

        public string ClientCertificate { get; set; }

        public bool VerifyCertificate { get; set; }

        public string RemoteCertificate { get; set; }

        public int CertificatesStore { get; set; }

        public int RetrieveMethod { get; set; }

        public int VerificationMethod { get; set; }

        public ServerInfo(string pTargetAE, string pTargetHostName, ushort pTargetPort, string pDescription, bool pUseTLS, 
            string pClientCertificate, bool pVerifyCertificate, string pRemoteCertificate, int pCertificatesStore, 
            int pRetriveMethod, int pVerificationMethod)
		{
            TargetAE = pTargetAE;
            TargetHostName = pTargetHostName;
            TargetPort = pTargetPort;
            Description = pDescription;
            UseTLS = pUseTLS;
            ClientCertificate = pClientCertificate;
            VerifyCertificate = pVerifyCertificate;
            RemoteCertificate = pRemoteCertificate;
            CertificatesStore = pCertificatesStore;
            RetrieveMethod = pRetriveMethod;
            VerificationMethod = pVerificationMethod;
		}
	}



    /// <summary>
    /// Same shape as ServerInfo, but without RetrieveMethod and with StorageServerTitle and
    /// AutomaticMPPS added. The twelve constructor arguments map one-to-one onto the properties.
    /// </summary>
    public class MWLServerInfo
	{
		public string TargetAE {get; set;}
		public string TargetHostName {get; set;}
		public ushort TargetPort {get; set;}
		public string Description {get; set;}
		public string StorageServerTitle {get; set;}
		public bool AutomaticMPPS {get; set;}

        public bool UseTLS { get; set; }

        public string ClientCertificate { get; set; }

        public bool VerifyCertificate { get; set; }

        public string RemoteCertificate { get; set; }

        public int CertificatesStore { get; set; }

        public int VerificationMethod { get; set; }

        public MWLServerInfo(string pTargetAE, string pTargetHostName, ushort pTargetPort, string pDescription,
                            string pStorageServerTitle, bool pAutomaticMPPS,  
                            bool pUseTLS, string pClientCertificate, bool pVerifyCertificate, string pRemoteCertificate, int pCertificatesStore, int pVerificationMethod)
        {
            TargetAE = pTargetAE;
            TargetHostName = pTargetHostName;
            TargetPort = pTargetPort;
            Description= pDescription;
            StorageServerTitle = pStorageServerTitle;
            AutomaticMPPS = pAutomaticMPPS;
            UseTLS = pUseTLS;
            ClientCertificate = pClientCertificate;
            VerifyCertificate = pVerifyCertificate;
            RemoteCertificate = pRemoteCertificate;
            CertificatesStore = pCertificatesStore;
            VerificationMethod = pVerificationMethod;
        }
	}

	
    public class PACSInteraction
    {

        /// <summary>
        /// Returns true only when the commit completed, succeeded and reported no failed instances.
        /// Mess is written only on failure, so a caller's earlier text survives a success. A
        /// COMException becomes false with its message in Mess, while other exception types
        /// propagate. ds is touched only when UseTLS is true.
        /// </summary>
        public static bool Commit(string[] files, string LocalAE, string TargetAE, string Host, ushort Port, int TimeOut,
            bool UseTLS, DicomSecurity ds, ref string Mess)
        {
            // Each path gets a trailing semicolon, so the two paths a.dcm and b.dcm become
            // "a.dcm;b.dcm;" and an empty array yields an empty string.
            string f = "";
            foreach (var filename in files)
            {
                f += filename;
                f += ";";
            }
            rzdcxLib.DCXREQ dcxreq = null;

            try
            {
                bool bCompleted;
                bool bSucc;
                string FailedSOPInst = "";
                string FailedSOPClass = "";
                bool CheckResult = false;
                dcxreq = new rzdcxLib.DCXREQClass();
                if (UseTLS)
                    dcxreq.SecurityContext = ds.GetClientSecurityContext(DICOMCommon.SecurityType.StorageClient, TargetAE, Host, Port.ToString());

                dcxreq.CommitFilesAndWaitForResult(LocalAE, TargetAE, Host, Port, f, TimeOut, out bCompleted, out bSucc, out FailedSOPClass, out FailedSOPInst);
                // A non-empty failed-instance list counts as failure even when both flags report
                // success.
                if ((!bCompleted) || (!bSucc) || (FailedSOPInst != null && FailedSOPInst.Length > 0))
                {
                    if (FailedSOPInst != null && FailedSOPInst.Length > 0)
                        Mess = "Commit failed. Failed instances: \r\n" + FailedSOPInst;
                    else
                        Mess = "Commit failed. \r\n";
                    CheckResult = false;
                }
                else
                {
                    CheckResult = true;
                }

                return CheckResult;
            }
            catch (COMException ex)
            {
                Mess = ex.Message;
                return false;
            }
            finally
            {
                // Running in finally, this releases the COM object on success, failure and
                // exception paths alike. The null check covers the case where creating it threw.
                if (dcxreq != null && Marshal.IsComObject(dcxreq))
                    Marshal.ReleaseComObject(dcxreq);
            }
        }

        public static bool CheckFailedFiles(string failedList)
        {
            {
                // Empty segments, such as the one after a trailing semicolon, are dropped, so
                // "a;b;" yields two paths.
                string[] failed = failedList.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string curFailed in failed)
                {
                    // Returns at the first path that still exists. An empty list, or one whose
                    // files are all gone, gives false.
                    if (File.Exists(curFailed))
                        return true;
                }

                return false;
            }
        }
    }

}
