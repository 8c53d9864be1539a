// Stand-in for the rzdcxLib DICOM toolkit's network requester: the DICOM upper layer (PS3.8) and the
// DIMSE-C/N services (PS3.7) over TCP, wrapped in TLS when a DCXSEC is set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace rzdcxLib
{
    public delegate void IDCXREQEvents_OnQueryResponseRecievedEventHandler(DCXOBJ queryResponse);

    public class DCXREQ
    {
        const string Verification = "1.2.840.10008.1.1";
        const string MPPSClass = "1.2.840.10008.3.1.2.3.3";
        const string CommitClass = "1.2.840.10008.1.20.1", CommitInstance = "1.2.840.10008.1.20.1.1";

        /// <summary>TLS settings; null for a plain connection.</summary>
        public DCXSEC SecurityContext { get; set; }

        /// <summary>Raised once per pending C-FIND response's data set.</summary>
        public event IDCXREQEvents_OnQueryResponseRecievedEventHandler OnQueryResponseRecieved;

        public void Echo(string localAE, string targetAE, string host, ushort port)
        {
            Run("C-ECHO", localAE, targetAE, host, port, Verification, false, a =>
            {
                a.Send(Command(0x0030, Verification, null, false), null);
                a.CheckStatus(a.Receive(), "C-ECHO");
            });
        }

        public void Query(string localAE, string targetAE, string host, ushort port, string sopClassUID, DCXOBJ query)
        {
            Run("C-FIND", localAE, targetAE, host, port, sopClassUID, false, a =>
            {
                DCXOBJ cmd = Command(0x0020, sopClassUID, null, false);
                Put(cmd, 0x00000700, 0);
                a.Send(cmd, query);
                while (true)
                {
                    Message rsp = a.Receive();
                    int status = Int(rsp.Command, 0x00000900);
                    if (status != 0xFF00 && status != 0xFF01)
                    {
                        a.CheckStatus(rsp, "C-FIND");
                        return;
                    }
                    if (rsp.Data == null || OnQueryResponseRecieved == null)
                        continue;
                    try
                    {
                        OnQueryResponseRecieved(rsp.Data);
                    }
                    catch (Exception ex)
                    {
                        throw new HandlerFault(ex);
                    }
                }
            });
        }

        public string MPPS_Create(string localAE, string targetAE, string host, ushort port, DCXOBJ mpps)
        {
            string uid = new DCXUIDClass().CreateUID((UID_TYPE)3);
            Run("N-CREATE", localAE, targetAE, host, port, MPPSClass, false, a =>
            {
                a.Send(Command(0x0140, MPPSClass, uid, false), mpps);
                Message rsp = a.CheckStatus(a.Receive(), "N-CREATE");
                string returned = Text(rsp.Command, 0x00001000);
                if (!string.IsNullOrEmpty(returned))
                    uid = returned;
            });
            return uid;
        }

        public void MPPS_Set(string localAE, string targetAE, string host, ushort port, DCXOBJ mpps, string sopInstanceUID)
        {
            Run("N-SET", localAE, targetAE, host, port, MPPSClass, false, a =>
            {
                a.Send(Command(0x0120, MPPSClass, sopInstanceUID, true), mpps);
                a.CheckStatus(a.Receive(), "N-SET");
            });
        }

        /// <summary>
        /// Asks for commitment of the files and waits up to timeout seconds for the N-EVENT-REPORT
        /// on the same association; no report in time gives completed false.
        /// </summary>
        public void CommitFilesAndWaitForResult(string localAE, string targetAE, string host, ushort port, string fileNames, int timeout,
            out bool completed, out bool succeeded, out string failedSOPClasses, out string failedSOPInstances)
        {
            bool done = false, ok = false;
            string classes = "", instances = "";
            Run("N-ACTION", localAE, targetAE, host, port, CommitClass, true, a =>
            {
                DCXOBJ request = new DCXOBJClass();
                Put(request, 0x00081195, new DCXUIDClass().CreateUID((UID_TYPE)3));
                DCXOBJIterator items = new DCXOBJIteratorClass();
                foreach (string file in fileNames.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    DCXOBJ obj = new DCXOBJClass();
                    obj.openFile(file);
                    DCXOBJ item = new DCXOBJClass();
                    Put(item, 0x00081150, Text(obj, 0x00080016));
                    Put(item, 0x00081155, Text(obj, 0x00080018));
                    items.Insert(item);
                }
                Put(request, 0x00081199, items);
                DCXOBJ cmd = Command(0x0130, CommitClass, CommitInstance, true);
                Put(cmd, 0x00001008, 1);
                a.Send(cmd, request);
                a.CheckStatus(a.Receive(), "N-ACTION");
                Message report;
                try
                {
                    report = a.Receive(timeout);
                }
                catch (TimeoutException)
                {
                    DCXAPP.Log(LOG_LEVEL.LOG_LEVEL_ERROR, "No storage commitment result within " + timeout + " s");
                    a.Abort();
                    return;
                }
                if (Int(report.Command, 0x00000100) != 0x0100)
                    throw new COMException("Expected N-EVENT-REPORT, got command 0x" + Int(report.Command, 0x00000100).ToString("X4"));
                int eventType = Int(report.Command, 0x00001002);
                DCXOBJ answer = new DCXOBJClass();
                Put(answer, 0x00000002, Text(report.Command, 0x00000002));
                Put(answer, 0x00000100, 0x8100);
                Put(answer, 0x00000120, Int(report.Command, 0x00000110));
                Put(answer, 0x00000800, 0x0101);
                Put(answer, 0x00000900, 0);
                Put(answer, 0x00001000, Text(report.Command, 0x00001000));
                Put(answer, 0x00001002, eventType);
                a.Send(answer, null);
                done = true;
                ok = eventType == 1;
                DCXELM failed = report.Data == null ? null : report.Data.GetElement(0x00081198);
                if (failed != null && failed.Value is DCXOBJIterator)
                {
                    for (DCXOBJIterator it = (DCXOBJIterator)failed.Value; !it.AtEnd(); it.Next())
                    {
                        classes += Text(it.Get(), 0x00081150) + ";";
                        instances += Text(it.Get(), 0x00081155) + ";";
                    }
                }
            });
            completed = done;
            succeeded = ok;
            failedSOPClasses = classes;
            failedSOPInstances = instances;
        }

        /// <summary>
        /// Opens an association, runs body on it and releases it. Failures abort it and reach the
        /// caller as COMException; an exception from the query handler reaches it unchanged.
        /// </summary>
        void Run(string service, string localAE, string targetAE, string host, ushort port, string sopClass, bool scpRole, Action<Association> body)
        {
            try
            {
                using (Association a = new Association(SecurityContext))
                {
                    a.Open(localAE, targetAE, host, port, sopClass, scpRole);
                    body(a);
                    a.Release();
                }
            }
            catch (HandlerFault f)
            {
                ExceptionDispatchInfo.Capture(f.InnerException).Throw();
            }
            catch (COMException ex)
            {
                DCXAPP.Log(LOG_LEVEL.LOG_LEVEL_ERROR, service + " failed: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                string text = ex is TimeoutException ? ex.Message : service + " to " + host + ":" + port + " failed: " + Innermost(ex).Message;
                DCXAPP.Log(LOG_LEVEL.LOG_LEVEL_ERROR, text);
                throw new COMException(text, ex);
            }
        }

        static Exception Innermost(Exception ex)
        {
            while (ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }

        /// <summary>A request command set; instanceUID goes in the Requested or the Affected SOP
        /// Instance UID.</summary>
        static DCXOBJ Command(int field, string sopClass, string instanceUID, bool requested)
        {
            DCXOBJ cmd = new DCXOBJClass();
            Put(cmd, requested ? 0x00000003 : 0x00000002, sopClass);
            Put(cmd, 0x00000100, field);
            Put(cmd, 0x00000110, 1);
            if (instanceUID != null)
                Put(cmd, requested ? 0x00001001 : 0x00001000, instanceUID);
            return cmd;
        }

        static void Put(DCXOBJ obj, int tag, object value)
        {
            DCXELM el = new DCXELMClass();
            el.Init(tag);
            el.Value = value;
            obj.insertElement(el);
        }

        static int Int(DCXOBJ obj, int tag)
        {
            DCXELM el = obj.GetElement(tag);
            return el == null || el.Value == null ? -1 : Convert.ToInt32(el.Value);
        }

        static string Text(DCXOBJ obj, int tag)
        {
            DCXELM el = obj.GetElement(tag);
            return el == null || el.Value == null ? "" : el.Value.ToString();
        }

        /// <summary>Carries an exception thrown by the query handler past the COMException wrapping.</summary>
        class HandlerFault : Exception
        {
            public HandlerFault(Exception inner) : base(inner.Message, inner) { }
        }

        class Message
        {
            public DCXOBJ Command;
            public DCXOBJ Data;
        }

        /// <summary>One association as requester: PDUs in and out, commands and data sets in PDVs.</summary>
        class Association : IDisposable
        {
            const int OwnMaxPdu = 65536;
            readonly DCXSEC _Security;
            TcpClient _Client;
            Stream _Stream;
            string _Peer;
            byte _ContextID = 1;
            bool _Explicit;
            bool _Open;
            int _PeerMaxPdu = OwnMaxPdu;

            public Association(DCXSEC security)
            {
                _Security = security;
            }

            public void Open(string localAE, string targetAE, string host, ushort port, string sopClass, bool scpRole)
            {
                _Peer = targetAE + "@" + host + ":" + port;
                int ms = Math.Max(1, DCXAPP.Timeout) * 1000;
                _Client = new TcpClient();
                if (!_Client.ConnectAsync(host, port).Wait(ms))
                    throw new TimeoutException("Timeout connecting to " + host + ":" + port);
                NetworkStream net = _Client.GetStream();
                net.ReadTimeout = ms;
                net.WriteTimeout = ms;
                _Stream = _Security == null ? (Stream)net : Secure(net, host);

                MemoryStream rq = new MemoryStream();
                rq.Write(new byte[] { 0, 1, 0, 0 }, 0, 4);
                rq.Write(AE(targetAE), 0, 16);
                rq.Write(AE(localAE), 0, 16);
                rq.Write(new byte[32], 0, 32);
                Item(rq, 0x10, Ascii("1.2.840.10008.3.1.1.1"));
                MemoryStream pc = new MemoryStream();
                pc.Write(new byte[] { _ContextID, 0, 0, 0 }, 0, 4);
                Item(pc, 0x30, Ascii(sopClass));
                Item(pc, 0x40, Ascii(DicomCodec.ImplicitLittleEndian));
                Item(pc, 0x40, Ascii(DicomCodec.ExplicitLittleEndian));
                Item(rq, 0x20, pc.ToArray());
                MemoryStream user = new MemoryStream();
                Item(user, 0x51, BigEndian(OwnMaxPdu, 4));
                Item(user, 0x52, Ascii(DicomCodec.ImplementationClassUID));
                if (scpRole)
                {
                    byte[] uid = Ascii(sopClass);
                    Item(user, 0x54, BigEndian(uid.Length, 2).Concat(uid).Concat(new byte[] { 1, 1 }).ToArray());
                }
                Item(rq, 0x50, user.ToArray());
                WritePdu(0x01, rq.ToArray());

                byte type;
                byte[] ac = ReadPdu(out type);
                if (type == 0x03)
                    throw new COMException("Association rejected by " + _Peer + " (result " + ac[1] + ", source " + ac[2] + ", reason " + ac[3] + ")");
                if (type != 0x02)
                    throw new COMException("Unexpected PDU type " + type + " from " + _Peer + " instead of A-ASSOCIATE-AC");
                _Open = true;
                bool accepted = false;
                for (int pos = 68; pos + 4 <= ac.Length;)
                {
                    int len = (ac[pos + 2] << 8) | ac[pos + 3];
                    if (ac[pos] == 0x21 && ac[pos + 4] == _ContextID && ac[pos + 6] == 0)
                    {
                        accepted = true;
                        int sub = pos + 8;
                        string ts = Encoding.ASCII.GetString(ac, sub + 4, (ac[sub + 2] << 8) | ac[sub + 3]).TrimEnd('\0', ' ');
                        _Explicit = ts == DicomCodec.ExplicitLittleEndian;
                    }
                    else if (ac[pos] == 0x50)
                    {
                        for (int u = pos + 4; u + 4 <= pos + 4 + len; u += 4 + ((ac[u + 2] << 8) | ac[u + 3]))
                            if (ac[u] == 0x51)
                            {
                                int max = (ac[u + 4] << 24) | (ac[u + 5] << 16) | (ac[u + 6] << 8) | ac[u + 7];
                                _PeerMaxPdu = max <= 0 ? OwnMaxPdu : Math.Min(max, 1 << 20);
                            }
                    }
                    pos += 4 + len;
                }
                if (!accepted)
                    throw new COMException("Presentation context for " + sopClass + " not accepted by " + _Peer);
                DCXAPP.Log(LOG_LEVEL.LOG_LEVEL_INFO, "Association with " + _Peer + " accepted (" + (_Explicit ? "explicit" : "implicit") + " VR)");
            }

            /// <summary>Wraps the socket in TLS 1.2 with the own certificate from the store, named by
            /// its subject name (as SubjectName.Name gives it) or its thumbprint.</summary>
            Stream Secure(NetworkStream net, string host)
            {
                X509CertificateCollection own = new X509CertificateCollection();
                if (!string.IsNullOrEmpty(_Security.CertSubjectName))
                {
                    X509Store store = new X509Store(StoreName.My, _Security.CertStore == DCXSEC_CERT_STORE.DCXSEC_CST_LocalMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2 cert = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey &&
                        (c.SubjectName.Name == _Security.CertSubjectName || string.Equals(c.Thumbprint, _Security.CertSubjectName, StringComparison.OrdinalIgnoreCase)));
                    store.Close();
                    if (cert == null)
                        throw new COMException("No certificate with a private key for \"" + _Security.CertSubjectName + "\" in the store");
                    own.Add(cert);
                }
                SslStream ssl = new SslStream(net, false, Verify, (s, t, local, remote, issuers) => local.Count > 0 ? local[0] : null);
                ssl.AuthenticateAsClient(host, own, SslProtocols.Tls12, false);
                return ssl;
            }

            bool Verify(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
            {
                switch (_Security.VerificationMethod)
                {
                    case DCXSEC_VERIFICATION_METHOD.DCXSEC_VM_None:
                        return true;
                    case DCXSEC_VERIFICATION_METHOD.DCXSEC_VM_Chain:
                        return errors == SslPolicyErrors.None;
                    default:
                        return cert != null && (_Security.AcceptedThumbprints ?? "").Split(';', ',', '|', '\n')
                            .Any(t => Hex(t) == Hex(cert.GetCertHashString()));
                }
            }

            static string Hex(string text)
            {
                return new string(text.ToUpperInvariant().Where(Uri.IsHexDigit).ToArray());
            }

            /// <summary>Sends the command, with CommandGroupLength and the data set type filled
            /// in, and its data set, each fragmented to the peer's maximum PDU.</summary>
            public void Send(DCXOBJ command, DCXOBJ data)
            {
                Put(command, 0x00000800, data == null ? 0x0101 : 0x0000);
                command.RemoveElement(0x00000000);
                Put(command, 0x00000000, DicomCodec.Encode(command, false).Length);
                DCXAPP.Log(LOG_LEVEL.LOG_LEVEL_DEBUG, "Sending command 0x" + Int(command, 0x00000100).ToString("X4") + " to " + _Peer);
                Fragments(DicomCodec.Encode(command, false), true);
                if (data != null)
                    Fragments(DicomCodec.Encode(data, _Explicit), false);
            }

            void Fragments(byte[] bytes, bool command)
            {
                int chunk = _PeerMaxPdu - 6, pos = 0;
                do
                {
                    int n = Math.Min(chunk, bytes.Length - pos);
                    bool last = pos + n == bytes.Length;
                    byte[] pdv = BigEndian(n + 2, 4).Concat(new byte[] { _ContextID, (byte)((command ? 1 : 0) | (last ? 2 : 0)) })
                        .Concat(bytes.Skip(pos).Take(n)).ToArray();
                    WritePdu(0x04, pdv);
                    pos += n;
                }
                while (pos < bytes.Length);
            }

            public Message Receive()
            {
                Message m = new Message();
                m.Command = DicomCodec.Decode(ReadPdvs(true), false);
                DCXAPP.Log(LOG_LEVEL.LOG_LEVEL_DEBUG, "Received command 0x" + Int(m.Command, 0x00000100).ToString("X4") +
                    " status 0x" + Int(m.Command, 0x00000900).ToString("X4") + " from " + _Peer);
                if (Int(m.Command, 0x00000800) != 0x0101)
                    m.Data = DicomCodec.Decode(ReadPdvs(false), _Explicit);
                return m;
            }

            /// <summary>Waits up to seconds for the next message; TimeoutException when none comes.</summary>
            public Message Receive(int seconds)
            {
                _Client.GetStream().ReadTimeout = Math.Max(1, seconds) * 1000;
                try
                {
                    return Receive();
                }
                catch (IOException ex) when (Innermost(ex) is SocketException)
                {
                    throw new TimeoutException("Timeout waiting for " + _Peer, ex);
                }
            }

            byte[] ReadPdvs(bool command)
            {
                MemoryStream ms = new MemoryStream();
                while (true)
                {
                    byte type;
                    byte[] pdu = ReadPdu(out type);
                    if (type == 0x07)
                    {
                        _Open = false;
                        throw new COMException("Association aborted by " + _Peer);
                    }
                    if (type != 0x04)
                        throw new COMException("Unexpected PDU type " + type + " from " + _Peer);
                    bool last = false;
                    for (int pos = 0; pos + 6 <= pdu.Length;)
                    {
                        int len = (pdu[pos] << 24) | (pdu[pos + 1] << 16) | (pdu[pos + 2] << 8) | pdu[pos + 3];
                        byte header = pdu[pos + 5];
                        if (((header & 1) != 0) != command)
                            throw new COMException("Unexpected " + (command ? "data set" : "command") + " fragment from " + _Peer);
                        ms.Write(pdu, pos + 6, len - 2);
                        last = (header & 2) != 0;
                        pos += 4 + len;
                    }
                    if (last)
                        return ms.ToArray();
                }
            }

            /// <summary>Fails on any status other than success or warning.</summary>
            public Message CheckStatus(Message rsp, string service)
            {
                int status = Int(rsp.Command, 0x00000900);
                if (status != 0 && status != 0x0001 && (status & 0xF000) != 0xB000)
                {
                    string comment = Text(rsp.Command, 0x00000902);
                    throw new COMException(service + " failed with status 0x" + status.ToString("X4") + (comment == "" ? "" : ": " + comment));
                }
                return rsp;
            }

            public void Release()
            {
                if (!_Open)
                    return;
                WritePdu(0x05, new byte[4]);
                byte type;
                do
                    ReadPdu(out type);
                while (type == 0x04);
                _Open = false;
                DCXAPP.Log(LOG_LEVEL.LOG_LEVEL_INFO, "Association with " + _Peer + " released");
            }

            public void Abort()
            {
                if (!_Open)
                    return;
                _Open = false;
                DCXAPP.Log(LOG_LEVEL.LOG_LEVEL_INFO, "Association with " + _Peer + " aborted");
                try
                {
                    WritePdu(0x07, new byte[4]);
                }
                catch (Exception)
                {
                    // The peer may already be gone; the socket is closed next either way.
                }
            }

            public void Dispose()
            {
                Abort();
                if (_Stream != null)
                    _Stream.Dispose();
                _Client.Close();
            }

            void WritePdu(byte type, byte[] body)
            {
                byte[] header = new byte[] { type, 0 }.Concat(BigEndian(body.Length, 4)).ToArray();
                _Stream.Write(header, 0, 6);
                _Stream.Write(body, 0, body.Length);
                _Stream.Flush();
            }

            byte[] ReadPdu(out byte type)
            {
                byte[] header = ReadExactly(6);
                type = header[0];
                return ReadExactly((header[2] << 24) | (header[3] << 16) | (header[4] << 8) | header[5]);
            }

            byte[] ReadExactly(int count)
            {
                byte[] buffer = new byte[count];
                for (int pos = 0; pos < count;)
                {
                    int n = _Stream.Read(buffer, pos, count - pos);
                    if (n <= 0)
                    {
                        _Open = false;
                        throw new COMException("Connection closed by " + _Peer);
                    }
                    pos += n;
                }
                return buffer;
            }

            static void Item(Stream s, byte type, byte[] body)
            {
                s.WriteByte(type);
                s.WriteByte(0);
                s.Write(BigEndian(body.Length, 2), 0, 2);
                s.Write(body, 0, body.Length);
            }

            static byte[] BigEndian(int value, int size)
            {
                byte[] b = new byte[size];
                for (int i = 0; i < size; i++)
                    b[i] = (byte)(value >> (8 * (size - 1 - i)));
                return b;
            }

            static byte[] Ascii(string text)
            {
                return Encoding.ASCII.GetBytes(text);
            }

            static byte[] AE(string title)
            {
                return Ascii((title ?? "").PadRight(16).Substring(0, 16));
            }
        }
    }

    public class DCXREQClass : DCXREQ { }
}
