/*
 * Connection settings for one DICOM peer: calling and called AE titles, host, port, timeout, TLS
 * use and a client certificate.
 */
using System;

namespace DICOMCommon
{
    public class NetConnectionInfo
    {
        public string CallingAETitle { set; get; }
        public string CalledETitle { set; get; }
        public string Host { set; get; }

        public UInt16 Port { set; get; }

        public int Timeout { set; get; }
        
        public bool UseTLS { set; get; }

        public string ClientCertificate { set; get; }

    }
}
