/*
 * Finds X.509 certificates in the current-user or local-machine "My" store, either through the
 * Windows selection dialog or by exact match on a thumbprint or subject name. SelectCertificate
 * returns the identifier a user picks. LoadServerCertificate and LoadClientCertificate later
 * resolve such identifiers through the shared store scan and keep the results in the instance. The
 * server slot holds at most one certificate, while client certificates accumulate in a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace DICOMCommon
{
    //-----------------------------------------------------------------------------------
    // CLASSES ==============================================================
    //-----------------------------------------------------------------------------------
    /// <summary>
    /// Summary description for Certificator.
    /// </summary>
    public class Certificator
    {
        /// <summary>
        /// Set only by LoadServerCertificate; null whenever the last load failed or was given an
        /// empty thumbprint.
        /// </summary>
        private X509Certificate2 _serverCertificate = null;
        /// <summary>
        /// Filled by LoadClientCertificate; nothing in this class removes entries, so it only
        /// grows.
        /// </summary>
        private List<X509Certificate2> _clientCertificates = new List<X509Certificate2>();
        //-----------------------------------------------------------------------
        public Certificator()
        {
        }
        /// <summary>
        /// Checks whether the given number is a store location that a certificate store can be opened with
        /// </summary>
        /// <param name="StorInt"></param>
        /// <returns></returns>
        public static bool IsValidStoreLocationInt(Int32 StorInt)
        {
            // The X509Store constructor is used only as a probe and the store is never opened; any
            // exception it throws turns into false.
            try
            {
                new X509Store(StoreName.My, (StoreLocation)StorInt);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the chosen certificate's subject distinguished name, or its thumbprint when
        /// IsThumb is true. "No PK" means a certificate was chosen but lacks a private key while
        /// one was required. An empty string means the dialog was cancelled or nothing was picked.
        /// </summary>
        public static string SelectCertificate(bool CheckForPrivateKey, StoreLocation storeLoc, bool IsThumb)
        {
            X509Store store = new X509Store(StoreName.My, storeLoc);
            store.Open(OpenFlags.ReadOnly);
            // SingleSelection lets the user pick at most one certificate, so only certCol[0] is
            // examined; the private-key hint text is passed only when CheckForPrivateKey is set.
            X509Certificate2Collection certCol = X509Certificate2UI.SelectFromCollection(store.Certificates,
            "Select certificate", CheckForPrivateKey ? "Please check that certificate has private key" : "", X509SelectionFlag.SingleSelection);
            if (certCol != null && certCol.Count > 0)
            {
                if ((!CheckForPrivateKey) || (CheckForPrivateKey && certCol[0].HasPrivateKey))
                {
                    if (!IsThumb)
                    {
                        return certCol[0].SubjectName.Name;
                    }
                    else
                    {
                        return certCol[0].Thumbprint;
                    }
                }
                else
                {
                    if (CheckForPrivateKey && (!certCol[0].HasPrivateKey))
                    {
                        return "No PK";
                    }
                }
            }
            return "";
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Load the certificate from local storage to process the SSL encryption-decryption.
        /// </summary>
        /// <param name="pServerCertificate">The Certificate Thumbprint to search in the store.</param>
        /// <returns>True if server certificate is loaded;otherwise false.</returns>
        public bool LoadServerCertificate(string pServerCertificate, StoreLocation storeLoc)
        {
            // Cleared first, so a failed or empty lookup leaves no stale server certificate and
            // the return value reflects this call alone.
            _serverCertificate = null;

            if (pServerCertificate != "")
            {
                // false selects thumbprint matching, an exact case-sensitive string comparison, so
                // the thumbprint must be given in the form X509Certificate2.Thumbprint yields,
                // upper-case hex without spaces.
                X509Certificate2 Cert = GetCertificateFromStore(storeLoc, pServerCertificate, false);
                if (Cert != null)
                {
                    _serverCertificate = Cert;
                }
            }
            return (_serverCertificate != null);
        }
        //-----------------------------------------------------------------------
        public bool LoadClientCertificate(string pClientCertificate, StoreLocation storeLoc)
        {
            if (pClientCertificate != "")
            {
                // Returns true at once when the argument equals the thumbprint of a certificate
                // already in the list. Otherwise the store is searched by subject name and the
                // first match is appended. An empty argument returns false without any lookup.
                if (!FindClientCertificate(pClientCertificate))
                {
                    X509Certificate2 Cert = GetCertificateFromStore(storeLoc, pClientCertificate, true);
                    if (Cert != null)
                    {
                        _clientCertificates.Add(Cert);
                        return true;
                    }
                    return false;
                }
                return true;
            }
            return false;
        }
        //-----------------------------------------------------------------------
        private X509Certificate2 GetCertificateFromStore(StoreLocation loc, string pCertificate, bool IsSubjectName)
        {
            // Walks the whole store in enumeration order and returns the first certificate whose
            // subject name or thumbprint equals pCertificate exactly; null when none does.
            X509Store store = new X509Store(StoreName.My, loc);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Enumerator en = store.Certificates.GetEnumerator();

            while (en.MoveNext())
            {
                X509Certificate2 currentCert = en.Current;

                if (IsSubjectName)
                {
                    if (currentCert.SubjectName.Name != null && currentCert.SubjectName.Name == pCertificate)
                    {
                        return currentCert;
                    }
                }
                else
                {
                    if (currentCert.Thumbprint != null && currentCert.Thumbprint == pCertificate)
                    {
                        return currentCert;
                    }
                }
            }
            return null;
        }
        //-----------------------------------------------------------------------
        private bool FindClientCertificate(string Cert)
        {
            foreach (X509Certificate2 cert in _clientCertificates)
            {
                // Compares against thumbprints only, not subject names.
                if (Cert == cert.Thumbprint)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
