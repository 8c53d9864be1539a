/*
 * Runs each library network call against a live peer started by peers.sh: C-ECHO plain and over
 * TLS, a worklist query, a study query, MPPS messages and storage commitment. The ports follow the
 * peers' order, 11112 to 11116, and 11119 has no listener. xUnit makes a new instance for each
 * test, so each gets its own temp folder, which is set as the global log path with debug logging
 * and deleted in Dispose. The Node SCP's received.jsonl and the held.txt the commitment test
 * writes both live in peers/node.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DICOMCommon;
using rzdcxLib;
using Xunit;

namespace DICOMCommon.Tests
{
    /// <summary>
    /// The library talks to the DICOM peers that peers.sh starts on 127.0.0.1 (storescp,
    /// storescp over TLS, wlmscpfs, dcmqrscp and the Node SCP of peers/scp.js).
    /// </summary>
    public class NetworkTests : IDisposable
    {
        const string Host = "127.0.0.1", Local = "TESTSCU";
        /// <summary>
        /// The peers folder is two levels up from the build output.
        /// </summary>
        static readonly string Peers = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../peers"));
        readonly string _dir = Path.Combine(Path.GetTempPath(), "net" + Guid.NewGuid().ToString("N"));

        public NetworkTests()
        {
            Directory.CreateDirectory(_dir);
            // GlobalObjects is static, so these settings hold for every call until the next test's
            // constructor replaces them.
            GlobalObjects.PathToLogs = _dir;
            GlobalObjects.LogLevel = LOG_LEVEL.LOG_LEVEL_DEBUG;
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        string Log
        {
            get { return Path.Combine(_dir, "net.log"); }
        }

        [Fact]
        public void SendEcho_EmptyOnSuccess_FailureTextForAClosedPort()
        {
            // SendEcho returns an empty string on success, and the debug log records that the
            // association was released.
            Assert.Equal("", Echo.SendEcho(Log, Local, "ECHOSCP", Host, 11112, 5, false, null, SecurityType.StorageClient));
            Assert.Contains("released", File.ReadAllText(Log));

            // A failure returns text starting with 'Echo failed' instead of throwing.
            Assert.StartsWith("Echo failed", Echo.SendEcho(Log, Local, "ECHOSCP", Host, 11119, 5, false, null, SecurityType.StorageClient));
            // No listener settings to build the TLS context from.
            Assert.StartsWith("Echo failed", Echo.SendEcho(Log, Local, "TLSSCP", Host, 11113, 5, true, new DicomSecurity(), SecurityType.Listener));
        }

        [Fact]
        public void SendEcho_OverTLS_WithClientCertificateAndThumbprint()
        {
            // Exportable, so the private key can be copied into the key container below.
            X509Certificate2 client = new X509Certificate2(Path.Combine(Peers, "client.pfx"), "", X509KeyStorageFlags.Exportable);
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(client);
            store.Close();
            // Mono's store keeps no private key of an added certificate; it looks for one in the key
            // container named by the hex SHA-256 hash of the certificate's to-be-signed part.
            RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = MonoKeyContainer(client.RawData) });
            key.ImportParameters(((RSA)client.PrivateKey).ExportParameters(true));
            // Persisted, so the key stays in the named container once this object is done with it.
            key.PersistKeyInCsp = true;
            try
            {
                string thumbprint = new X509Certificate2(Path.Combine(Peers, "server.pem")).Thumbprint;
                DicomSecurity security = new DicomSecurity();
                // The server is checked by thumbprint, given here in lower case.
                security.SetClientSecurity(SecurityType.StorageClient, "TLSSCP", Host, "11113", "CN=dicomcommon-test-client",
                    (int)DCXSEC_VERIFICATION_METHOD.DCXSEC_VM_Thumbprint, thumbprint.ToLowerInvariant(), StoreLocation.CurrentUser);

                Assert.Equal("", Echo.SendEcho(Log, Local, "TLSSCP", Host, 11113, 5, true, security, SecurityType.StorageClient));
                // The listener's settings name its certificate by thumbprint.
                security.SetListenerSecurity(client.Thumbprint, (int)DCXSEC_VERIFICATION_METHOD.DCXSEC_VM_Thumbprint, thumbprint, false, StoreLocation.CurrentUser);
                Assert.Equal("", Echo.SendEcho(Log, Local, "TLSSCP", Host, 11113, 5, true, security, SecurityType.Listener));

                // Changing the first hex digit ('0' becomes '1', anything else becomes '0') gives
                // a thumbprint the server cannot match, so the echo fails.
                security.SetClientSecurity(SecurityType.StorageClient, "TLSSCP", Host, "11113", "CN=dicomcommon-test-client",
                    (int)DCXSEC_VERIFICATION_METHOD.DCXSEC_VM_Thumbprint, (thumbprint[0] == '0' ? "1" : "0") + thumbprint.Substring(1), StoreLocation.CurrentUser);
                Assert.StartsWith("Echo failed", Echo.SendEcho(Log, Local, "TLSSCP", Host, 11113, 5, true, security, SecurityType.StorageClient));
            }
            finally
            {
                // Clean-up removes the certificate from the store, and clearing with persistence
                // off deletes the key container as well.
                store.Open(OpenFlags.ReadWrite);
                store.Remove(client);
                store.Close();
                key.PersistKeyInCsp = false;
                key.Clear();
            }
        }

        /// <summary>
        /// An X.509 certificate is a DER SEQUENCE whose first element is the to-be-signed part. pos
        /// starts after the outer tag byte, and reading the outer length moves it to the inner tag
        /// at start. After the inner tag and length, pos - start is the inner header size. For 30
        /// 82 05 10 30 82 04 20, start is 4, pos ends at 8, and 8 - 4 + 0x420 = 1060 bytes are
        /// hashed; the dashes in BitConverter's hex are removed.
        /// </summary>
        static string MonoKeyContainer(byte[] der)
        {
            int pos = 1;
            DerLength(der, ref pos);
            int start = pos++;
            int length = DerLength(der, ref pos);
            byte[] tbs = der.Skip(start).Take(pos - start + length).ToArray();
            return BitConverter.ToString(SHA256.Create().ComputeHash(tbs)).Replace("-", "");
        }

        /// <summary>
        /// Reads a DER length at pos and moves pos past it. A first byte below 0x80 is the length
        /// itself; otherwise its low seven bits count the big-endian bytes that follow, so 81 C8
        /// gives 200 and 82 04 20 gives 1056.
        /// </summary>
        static int DerLength(byte[] der, ref int pos)
        {
            int first = der[pos++], value = 0;
            if (first < 0x80)
                return first;
            for (int n = first & 0x7F; n > 0; n--)
                value = (value << 8) | der[pos++];
            return value;
        }

        [Fact]
        public void MWQuery_RaisesEachScheduledStep_AndCancelStopsIt()
        {
            List<MWQueryEntry> entries = new List<MWQueryEntry>();
            MWQuery query = NewWorklistQuery();
            // The handler runs once for each scheduled step returned.
            query.MWQueryResultUpdatingHookHandler += (entry, cancel, error) => entries.Add(entry);
            query.Run(5, Local, "WLSCP", Host, 11114, Log, false, null);

            // The worklist peer holds two steps, and the birth date comes back as a culture short
            // date.
            Assert.Equal(2, entries.Count);
            MWQueryEntry john = entries.Single(e => e.PatientID == "PID001");
            Assert.Equal("DOE", john.LastName);
            Assert.Equal("JOHN", john.FirstName);
            Assert.Equal(new DateTime(1980, 1, 31).ToShortDateString(), john.PatientBirthDate);
            Assert.Equal("SPS001", john.ScheduledProcedureStepID);
            Assert.Equal("Chest PA", john.ScheduledProcedureStepDescription);

            entries.Clear();
            MWQuery canceled = NewWorklistQuery();
            // Canceling from inside the handler ends Run with a COMException reading 'Query
            // canceled' after the first step, and the log shows the association was aborted.
            canceled.MWQueryResultUpdatingHookHandler += (entry, cancel, error) => { entries.Add(entry); canceled.Cancel(); };
            COMException ex = Assert.Throws<COMException>(() => canceled.Run(5, Local, "WLSCP", Host, 11114, Log, false, null));
            Assert.Equal("Query canceled", ex.Message);
            Assert.Single(entries);
            Assert.Contains("aborted", File.ReadAllText(Log));
        }

        static MWQuery NewWorklistQuery()
        {
            // Empty strings and false flags, giving the same settings to both runs.
            return new MWQuery("", "", "", false, "WLSCP", "", false, false, "", "", "", "", "", false);
        }

        [Fact]
        public void DICOMQuery_RaisesEachStudy_AndCancelStopsIt()
        {
            List<DicomQueryEntry> entries = new List<DicomQueryEntry>();
            DICOMQuery query = new DICOMQuery("", "", "", "", false);
            query.QueryResultUpdatingHookHandler += (entry, cancel, error) => entries.Add(entry);
            query.Run(5, Local, "QRSCP", Host, 11115, Log, false, null);

            Assert.Equal(2, entries.Count);
            DicomQueryEntry anna = entries.Single(e => e.PatientID == "PID101");
            Assert.Equal("SMITH^ANNA", anna.PatientName);
            Assert.Equal("1.2.826.0.1.3680043.9.7002.1", anna.StudyUID);
            // The study date comes back as the raw DICOM text, unlike MWQueryEntry's formatted
            // dates.
            Assert.Equal("20230315", anna.StudyDate);
            Assert.Equal("Knee", anna.StudyDescription);

            entries.Clear();
            DICOMQuery canceled = new DICOMQuery("", "", "", "", false);
            canceled.QueryResultUpdatingHookHandler += (entry, cancel, error) => { entries.Add(entry); canceled.Cancel(); };
            // Canceling from the handler stops the query after one study here too.
            Assert.Throws<COMException>(() => canceled.Run(5, Local, "QRSCP", Host, 11115, Log, false, null));
            Assert.Single(entries);
        }

        [Fact]
        public void ScheduledProcedure_SendsInProgress_ThenDiscontinuedOnCancel()
        {
            // Counted first, because received.jsonl keeps the lines of earlier tests.
            int before = Received().Count;
            // Creating the procedure already sends the N-CREATE.
            ScheduledProcedure procedure = NewScheduledProcedure();

            Assert.True(procedure.IsMPPSValid);
            // Setting the state to Canceled sends an N-SET with DISCONTINUED.
            procedure.MyState = ProcedureState.Canceled;

            List<string> sent = Received().Skip(before).ToList();
            // Exactly two new messages, in order: the first carries the patient name and the step
            // ID.
            Assert.Equal(2, sent.Count);
            Assert.Contains("\"N-CREATE\"", sent[0]);
            Assert.Contains("IN PROGRESS", sent[0]);
            Assert.Contains("DOE^JOHN", sent[0]);
            Assert.Contains("SPS001", sent[0]);
            Assert.Contains("\"N-SET\"", sent[1]);
            Assert.Contains("DISCONTINUED", sent[1]);
        }

        [Fact]
        public void ScheduledProcedure_SendsCompletedWithTheConvertedInstances()
        {
            ScheduledProcedure procedure = NewScheduledProcedure();
            string picture = Path.Combine(_dir, "a.png");
            using (Bitmap bmp = new Bitmap(4, 3))
                bmp.Save(picture, ImageFormat.Png);
            procedure.AddMedia(MediaFactory.CreateFromFile(picture, false));
            // Set as the global current procedure before PrepareStudy runs.
            GlobalObjects.CurrentProcedure = procedure;
            ConversionParameters parameters = new ConversionParameters
            {
                conversionAction = ConversionAction.Convert, outputFolder = Path.Combine(_dir, "out"),
                repFormat = ReportFormat.SR, reportTitle = "Findings", templatePath = ""
            };
            // WriteDICOMFiles on the prepared study produces the converted instances; counting
            // after it leaves only what the state change sends.
            procedure.PrepareStudy(parameters, p => { }).WriteDICOMFiles();
            int before = Received().Count;

            procedure.MyState = ProcedureState.Completed;

            // Completing sends one N-SET naming the first converted instance's series and SOP
            // instance UIDs.
            string set = Assert.Single(Received().Skip(before));
            Assert.Contains("\"N-SET\"", set);
            Assert.Contains("COMPLETED", set);
            Assert.Contains(procedure.GetAllConvertedInstances()[0].SeriesInstanceUID, set);
            Assert.Contains(procedure.GetAllConvertedInstances()[0].SOPInstanceUID, set);
        }

        ScheduledProcedure NewScheduledProcedure()
        {
            ProcedureInfo info = new ProcedureInfo();
            info.PatientInfo.Patient_Name = "DOE^JOHN";
            info.PatientInfo.Patient_ID = "PID001";
            info.ScheduledProcedureStepID = "SPS001";
            info.AccNo = "ACC001";
            NetConnectionInfo connection = new NetConnectionInfo
            {
                CallingAETitle = Local, CalledETitle = "NODESCP", Host = Host, Port = 11116, Timeout = 5
            };
            // Port 11116 with NODESCP reaches the Node SCP.
            return new ScheduledProcedure(info, true, connection, new DicomSecurity(), false);
        }

        static List<string> Received()
        {
            string path = Path.Combine(Peers, "node", "received.jsonl");
            // A missing file counts as no messages.
            return File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        [Fact]
        public void Commit_TrueForHeldFiles_FailedInstanceNamedOtherwise()
        {
            string held = DicomFile("held.dcm"), missing = DicomFile("missing.dcm");
            // Only held's SOP Instance UID is written to held.txt, replacing any earlier list.
            File.WriteAllText(Path.Combine(Peers, "node", "held.txt"), Instance(held) + "\n");
            string message = "unchanged";

            Assert.True(PACSInteraction.Commit(new[] { held }, Local, "NODESCP", Host, 11116, 5, false, null, ref message));
            // On success, message is left untouched.
            Assert.Equal("unchanged", message);

            Assert.False(PACSInteraction.Commit(new[] { held, missing }, Local, "NODESCP", Host, 11116, 5, false, null, ref message));
            // On failure, message names each failed instance, here missing's UID, after a CRLF and
            // followed by a semicolon.
            Assert.Equal("Commit failed. Failed instances: \r\n" + Instance(missing) + ";", message);
        }

        string DicomFile(string name)
        {
            string path = Path.Combine(_dir, name);
            DCXOBJ obj = new DCXOBJClass();
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.SOPClassUID, false, "1.2.840.10008.5.1.4.1.1.7");
            // Each file gets a new UID from CreateUID, so held and missing never share an
            // instance.
            DCXFunctions.InsertElement(obj, DICOM_TAGS_ENUM.SOPInstanceUID, false, new DCXUIDClass().CreateUID(UID_TYPE.UID_TYPE_SERIES));
            obj.saveFile(path);
            return path;
        }

        static string Instance(string path)
        {
            DCXOBJ obj = new DCXOBJClass();
            obj.openFile(path);
            // 0x00080018 is the SOP Instance UID, the value the failure text names.
            return obj.GetElement(0x00080018).Value.ToString();
        }
    }
}
