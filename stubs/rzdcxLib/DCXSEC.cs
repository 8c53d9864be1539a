// Stand-in for the rzdcxLib DICOM toolkit's TLS settings, read by DCXREQ when it is handed them.
namespace rzdcxLib
{
    public class DCXSEC
    {
        /// <summary>Subject of the own certificate in the X509 "My" store.</summary>
        public string CertSubjectName { get; set; }

        /// <summary>Thumbprints of the peer certificates that DCXSEC_VM_Thumbprint accepts.</summary>
        public string AcceptedThumbprints { get; set; }

        public DCXSEC_VERIFICATION_METHOD VerificationMethod { get; set; }

        public bool MutualAuthentication { get; set; }

        public DCXSEC_CERT_STORE CertStore { get; set; }
    }

    public class DCXSECClass : DCXSEC { }
}
