/*
 * Keeps TLS settings for DICOM connections and turns them into rzdcx DCXSEC contexts on demand.
 * DicomSecurity owns one Certificator, shared by a single listener configuration and by a list of
 * client configurations. Each client configuration is keyed by security type, AE title, host and
 * port. Setting a configuration updates the existing one or creates it, and a certificate is
 * loaded through the Certificator only when its name differs from the one already stored. Each
 * GetSecurityContext call builds a fresh DCXSEC from the stored fields, so later changes do not
 * alter contexts already handed out.
 */
using System;
using System.Collections.Generic;
using rzdcxLib;
using System.Security.Cryptography.X509Certificates;

namespace DICOMCommon
{
    public class ListenerSecurity
    {
        private DCXSEC_VERIFICATION_METHOD _VerificationMethod;
        private Boolean _MutualAuthentication;
        /// <summary>
        /// This field starts as an empty string, so the constructor's first SetMyData call loads
        /// the server certificate for any non-empty name.
        /// </summary>
        private String _ServerCertificateName = "";
        private String _PathToClientCertificates = "";
        private StoreLocation _StoreLocation = StoreLocation.LocalMachine;
        private Certificator _Certificator;

        public ListenerSecurity(Certificator pCertificator, String pServerCertificateName, DCXSEC_VERIFICATION_METHOD pVerificationMethod, String pPathToClientCertificates, Boolean pMutualAuthentication, StoreLocation pStoreLocation)
        {
            _Certificator = pCertificator;
            SetMyData(pServerCertificateName, pVerificationMethod, pPathToClientCertificates, pMutualAuthentication, pStoreLocation);
        }

        /// <summary>
        /// Verification method, client certificate path, mutual authentication and store location
        /// are replaced on every call. The server certificate is reloaded only when its name
        /// changes, so changing just the store location does not reload it.
        /// </summary>
        public void SetMyData(String pServerCertificateName, DCXSEC_VERIFICATION_METHOD pVerificationMethod, String pPathToClientCertificates, Boolean pMutualAuthentication, StoreLocation pStoreLocation)
        {
            _VerificationMethod = pVerificationMethod;
            _PathToClientCertificates = pPathToClientCertificates;
            _MutualAuthentication = pMutualAuthentication;
            _StoreLocation = pStoreLocation;
            
            if (_ServerCertificateName != pServerCertificateName)
            {
                _ServerCertificateName = pServerCertificateName;
                _Certificator.LoadServerCertificate(pServerCertificateName, pStoreLocation);
            }
        }
        
        /// <summary>
        /// CertStore is LocalMachine when that location was chosen, and CurrentUser for any other
        /// StoreLocation value.
        /// </summary>
        public DCXSEC GetSecurityContext()
        {
            DCXSEC retVal = new DCXSECClass();
            
            retVal.CertSubjectName = _ServerCertificateName;
            retVal.AcceptedThumbprints = _PathToClientCertificates;
            retVal.VerificationMethod = _VerificationMethod;
            retVal.MutualAuthentication = _MutualAuthentication;
            retVal.CertStore = (_StoreLocation == StoreLocation.LocalMachine) ? DCXSEC_CERT_STORE.DCXSEC_CST_LocalMachine : DCXSEC_CERT_STORE.DCXSEC_CST_CurrentUser;
            
            return retVal;
        }
    }

    /// <summary>
    /// Type, AE title, host and port are fixed at construction and serve only as the lookup key in
    /// IsEqual; SetMyData changes only the certificate settings.
    /// </summary>
    public class ClientSecurity
    {
        private SecurityType _ClientType;
        private String _AETitle = "";
        private String _Host = "";
        private String _Port = "";
        private String _ClientCertificate = "";
        private DCXSEC_VERIFICATION_METHOD _VerificationMethod;
        private String _RemoteCertificate = "";
        private StoreLocation _StoreLocation = StoreLocation.LocalMachine;
        private Certificator _Certificator;

        public ClientSecurity(Certificator pCertificator, SecurityType pClientType, String pAETitle, String pHost, String pPort, String pClientCertificate, DCXSEC_VERIFICATION_METHOD pVerificationMethod, String pRemoteCertificate, StoreLocation pStoreLocation)
        {
            _Certificator = pCertificator;
            _ClientType = pClientType;
            _AETitle = pAETitle;
            _Host = pHost;
            _Port = pPort;
            SetMyData(pClientCertificate, pVerificationMethod, pRemoteCertificate, pStoreLocation);
        }

        public void SetMyData(String pClientCertificate, DCXSEC_VERIFICATION_METHOD pVerificationMethod, String pRemoteCertificate, StoreLocation pStoreLocation)
        {
            _StoreLocation = pStoreLocation;
            _VerificationMethod = pVerificationMethod;
            _RemoteCertificate = pRemoteCertificate;
            
            // As with the listener, the client certificate is reloaded only when its name changes,
            // using the store location stored just above.
            if (_ClientCertificate != pClientCertificate)
            {
                _ClientCertificate = pClientCertificate;
                _Certificator.LoadClientCertificate(pClientCertificate, pStoreLocation);
            }
        }

        /// <summary>
        /// All four keys are compared ordinally, so port "104" and port "0104" count as different
        /// clients.
        /// </summary>
        public Boolean IsEqual(SecurityType pClientType, String pAETitle, String pHost, String pPort)
        {
            return ((_ClientType == pClientType) && (_AETitle == pAETitle) && (_Host == pHost) && (_Port == pPort));
        }

        /// <summary>
        /// Unlike the listener context, this context sets no MutualAuthentication value.
        /// </summary>
        public DCXSEC GetSecurityContext()
        {
            DCXSEC retVal = new DCXSECClass();

            retVal.CertSubjectName = _ClientCertificate;
            retVal.AcceptedThumbprints = _RemoteCertificate;
            retVal.VerificationMethod = _VerificationMethod;
            retVal.CertStore = (_StoreLocation == StoreLocation.LocalMachine) ? DCXSEC_CERT_STORE.DCXSEC_CST_LocalMachine : DCXSEC_CERT_STORE.DCXSEC_CST_CurrentUser;
            
            return retVal;
        }
    }

    public class DicomSecurity
    {
        private ListenerSecurity _ListenerSecurity;
        private List<ClientSecurity> _ClientSecurities = new List<ClientSecurity>();
        private Certificator _Certificator = new Certificator();

        /// <summary>
        /// The int is cast directly to DCXSEC_VERIFICATION_METHOD. An existing listener is updated
        /// in place, so it keeps its stored certificate name for the change check.
        /// </summary>
        public void SetListenerSecurity(String pServerCertificateName, int pVerificationMethod, String pPathToClientCertificates, Boolean pMutualAuthentication, StoreLocation pStoreLocation)
        {
            if (_ListenerSecurity != null)
            {
                _ListenerSecurity.SetMyData(pServerCertificateName, (DCXSEC_VERIFICATION_METHOD)pVerificationMethod, pPathToClientCertificates, pMutualAuthentication, pStoreLocation);
            }
            else
            {
                _ListenerSecurity = new ListenerSecurity(_Certificator, pServerCertificateName, (DCXSEC_VERIFICATION_METHOD)pVerificationMethod, pPathToClientCertificates, pMutualAuthentication, pStoreLocation);
            }
        }

        /// <summary>
        /// A client with the same four keys is updated in place, and otherwise a new one is
        /// appended, so this method adds each key at most once.
        /// </summary>
        public void SetClientSecurity(SecurityType pClientType, String pAETitle, String pHost, String pPort, String pClientCertificate, int pVerifyCertificate, String pRemoteCertificate, StoreLocation pStoreLocation)
        {
            ClientSecurity lClientSecurity = FindClientSecurity(pClientType, pAETitle, pHost, pPort);
            if (lClientSecurity != null)
            {
                lClientSecurity.SetMyData(pClientCertificate, (DCXSEC_VERIFICATION_METHOD)pVerifyCertificate, pRemoteCertificate, pStoreLocation);

            }
            else
            {
                _ClientSecurities.Add(new ClientSecurity(_Certificator, pClientType, pAETitle, pHost, pPort, pClientCertificate, (DCXSEC_VERIFICATION_METHOD)pVerifyCertificate, pRemoteCertificate, pStoreLocation));
            }
        }

        /// <summary>
        /// Linear search that returns the first matching client, or null when none matches.
        /// </summary>
        private ClientSecurity FindClientSecurity(SecurityType pClientType, String pAETitle, String pHost, String pPort)
        {
            foreach (ClientSecurity iClientSecurity in _ClientSecurities)
            {
                if (iClientSecurity.IsEqual(pClientType, pAETitle, pHost, pPort))
                {
                    return iClientSecurity;
                }
            }
            return null;
        }

        /// <summary>
        /// SetListenerSecurity must be called first; otherwise _ListenerSecurity is null and this
        /// call throws NullReferenceException.
        /// </summary>
        public DCXSEC GetListenerSecurityContext()
        {
            return _ListenerSecurity.GetSecurityContext();
        }

        /// <summary>
        /// Returns null when no client configuration matches the four keys, so callers must handle
        /// a missing context.
        /// </summary>
        public DCXSEC GetClientSecurityContext(SecurityType pClientType, String pAETitle, String pHost, String pPort)
        {
            DCXSEC retVal = null;
            ClientSecurity lClientSecurity = FindClientSecurity(pClientType, pAETitle, pHost, pPort);
            if (lClientSecurity != null)
            {
                retVal = lClientSecurity.GetSecurityContext();
            }
            return retVal;
        }
    }
}
