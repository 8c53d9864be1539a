// Stand-in for the rzdcxLib DICOM toolkit's file and data set coding (PS3.5, PS3.10): implicit
// and explicit VR little endian, sequences and items of defined and undefined length, and
// encapsulated pixel data. Writing uses undefined lengths for sequences and items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace rzdcxLib
{
    internal static partial class DicomDictionary
    {
        static readonly Dictionary<int, VR_CODE> Vrs = new Dictionary<int, VR_CODE>();

        static DicomDictionary()
        {
            Fill(Vrs);
        }

        public static VR_CODE VR(int tag)
        {
            VR_CODE vr;
            if (Vrs.TryGetValue(tag, out vr))
                return vr;
            if ((tag & 0xFFFF) == 0)
                return VR_CODE.VR_CODE_UL;
            if ((tag & 0x10000) != 0 && (tag & 0xFFFF) >= 0x10 && (tag & 0xFFFF) <= 0xFF)
                return VR_CODE.VR_CODE_LO; // private creator
            return VR_CODE.VR_CODE_UN;
        }
    }

    internal static class DicomCodec
    {
        public const string ImplicitLittleEndian = "1.2.840.10008.1.2";
        public const string ExplicitLittleEndian = "1.2.840.10008.1.2.1";
        internal const string ImplementationClassUID = "2.25.305821467339052768297405385826345530907";
        const int PixelData = 0x7FE00010;
        const int Item = unchecked((int)0xFFFEE000), ItemEnd = unchecked((int)0xFFFEE00D), SequenceEnd = unchecked((int)0xFFFEE0DD);
        const uint Undefined = 0xFFFFFFFF;
        static readonly string LongVRs = "OB OD OF OL OV OW SQ SV UC UN UR UT UV";

        static bool IsNative(string ts)
        {
            return ts == ImplicitLittleEndian || ts == ExplicitLittleEndian || ts == "1.2.840.10008.1.2.2";
        }

        /// <summary>Reads the file's data set into obj and returns its file meta.</summary>
        public static DCXOBJ ReadFile(string path, DCXOBJ obj)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 132 || Encoding.ASCII.GetString(bytes, 128, 4) != "DICM")
                throw new COMException("Not a DICOM file: " + path);
            DCXOBJ meta = new DCXOBJClass();
            int pos = 132;
            while (pos + 4 <= bytes.Length && BitConverter.ToUInt16(bytes, pos) == 2)
                pos = ReadElement(bytes, pos, true, meta);
            string ts = TransferSyntax(meta);
            if (ts == "1.2.840.10008.1.2.2" || ts == "1.2.840.10008.1.2.1.99")
                throw new COMException("Transfer syntax not supported: " + ts);
            ReadDataset(bytes, pos, bytes.Length, ts != ImplicitLittleEndian, obj);
            return meta;
        }

        static string TransferSyntax(DCXOBJ meta)
        {
            DCXELM el = meta.GetElement(0x00020010);
            return el == null || el.Value == null ? ImplicitLittleEndian : el.Value.ToString();
        }

        /// <summary>Writes obj as a Part 10 file and returns the meta written.</summary>
        public static DCXOBJ WriteFile(string path, DCXOBJ obj, DCXOBJ oldMeta)
        {
            DCXELM pixel = obj.GetElement(PixelData);
            string ts = oldMeta == null ? ExplicitLittleEndian : TransferSyntax(oldMeta);
            if (pixel == null || !(pixel.Fragments != null || !IsNative(ts)))
                ts = ExplicitLittleEndian;
            DCXOBJ meta = new DCXOBJClass();
            Put(meta, 0x00020001, VR_CODE.VR_CODE_OB, new byte[] { 0, 1 });
            Put(meta, 0x00020002, VR_CODE.VR_CODE_UI, Uid(obj, oldMeta, 0x00080016, 0x00020002));
            Put(meta, 0x00020003, VR_CODE.VR_CODE_UI, Uid(obj, oldMeta, 0x00080018, 0x00020003));
            Put(meta, 0x00020010, VR_CODE.VR_CODE_UI, Encoding.ASCII.GetBytes(ts));
            Put(meta, 0x00020012, VR_CODE.VR_CODE_UI, Encoding.ASCII.GetBytes(ImplementationClassUID));
            byte[] group = Encode(meta, true);
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(new byte[128]);
                w.Write(Encoding.ASCII.GetBytes("DICM"));
                w.Write((ushort)2); w.Write((ushort)0); w.Write(Encoding.ASCII.GetBytes("UL")); w.Write((ushort)4);
                w.Write((uint)group.Length);
                w.Write(group);
                WriteDataset(w, obj, ts != ImplicitLittleEndian, !IsNative(ts));
            }
            return meta;
        }

        static byte[] Uid(DCXOBJ obj, DCXOBJ oldMeta, int tag, int metaTag)
        {
            DCXELM el = obj.GetElement(tag) ?? (oldMeta == null ? null : oldMeta.GetElement(metaTag));
            return el == null ? new byte[0] : el.Bytes;
        }

        static void Put(DCXOBJ obj, int tag, VR_CODE vr, byte[] data)
        {
            obj.Elements[(uint)tag] = DCXELM.Create(tag, vr, data);
        }

        /// <summary>A data set's bytes, for the network.</summary>
        public static byte[] Encode(DCXOBJ obj, bool explicitVR)
        {
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms))
                WriteDataset(w, obj, explicitVR, false);
            return ms.ToArray();
        }

        public static DCXOBJ Decode(byte[] bytes, bool explicitVR)
        {
            DCXOBJ obj = new DCXOBJClass();
            ReadDataset(bytes, 0, bytes.Length, explicitVR, obj);
            return obj;
        }

        /// <summary>Reads elements from pos up to end, or up to an item delimiter; returns the
        /// position after what was read.</summary>
        static int ReadDataset(byte[] b, int pos, int end, bool explicitVR, DCXOBJ obj)
        {
            while (pos + 8 <= end)
            {
                if (Tag(b, pos) == ItemEnd)
                    return pos + 8;
                pos = ReadElement(b, pos, explicitVR, obj);
            }
            return end;
        }

        static int Tag(byte[] b, int pos)
        {
            return (BitConverter.ToUInt16(b, pos) << 16) | BitConverter.ToUInt16(b, pos + 2);
        }

        static int ReadElement(byte[] b, int pos, bool explicitVR, DCXOBJ obj)
        {
            int tag = Tag(b, pos);
            VR_CODE vr;
            uint length;
            string name = Encoding.ASCII.GetString(b, pos + 4, 2);
            if (explicitVR && Enum.TryParse("VR_CODE_" + name, out vr) && name.ToUpper() == name)
            {
                if (LongVRs.Contains(name))
                {
                    length = BitConverter.ToUInt32(b, pos + 8);
                    pos += 12;
                }
                else
                {
                    length = BitConverter.ToUInt16(b, pos + 6);
                    pos += 8;
                }
            }
            else
            {
                // A VR the dictionary does not know is taken as OB: the bytes as they are.
                vr = DicomDictionary.VR(tag);
                if (vr == VR_CODE.VR_CODE_UN)
                    vr = VR_CODE.VR_CODE_OB;
                length = BitConverter.ToUInt32(b, pos + 4);
                pos += 8;
            }
            DCXELM el = DCXELM.Create(tag, vr, new byte[0]);
            if (tag == PixelData && length == Undefined)
            {
                el.Fragments = new List<byte[]>();
                while (Tag(b, pos) == Item)
                {
                    int len = BitConverter.ToInt32(b, pos + 4);
                    el.Fragments.Add(Slice(b, pos + 8, len));
                    pos += 8 + len;
                }
                pos += 8; // sequence delimiter
            }
            else if (vr == VR_CODE.VR_CODE_SQ || length == Undefined)
            {
                // An unknown VR of undefined length is a sequence in implicit VR (PS3.5 6.2.2).
                bool itemsExplicit = explicitVR && vr == VR_CODE.VR_CODE_SQ;
                el.ValueRepresentation = VR_CODE.VR_CODE_SQ;
                int end = length == Undefined ? b.Length : pos + (int)length;
                while (pos + 8 <= end)
                {
                    int itemTag = Tag(b, pos);
                    uint itemLength = BitConverter.ToUInt32(b, pos + 4);
                    pos += 8;
                    if (itemTag == SequenceEnd)
                        break;
                    DCXOBJ item = new DCXOBJClass();
                    pos = ReadDataset(b, pos, itemLength == Undefined ? end : pos + (int)itemLength, itemsExplicit, item);
                    el.Items.Add(item);
                }
            }
            else
            {
                el.Data = Slice(b, pos, (int)length);
                pos += (int)length;
            }
            if ((tag & 0xFFFF) != 0 || tag >> 16 == 2)
                obj.Elements[(uint)tag] = el;
            return pos;
        }

        static byte[] Slice(byte[] b, int pos, int length)
        {
            if (length < 0 || pos + length > b.Length)
                throw new COMException("DICOM data ends inside an element");
            byte[] data = new byte[length];
            Buffer.BlockCopy(b, pos, data, 0, length);
            return data;
        }

        static void WriteDataset(BinaryWriter w, DCXOBJ obj, bool explicitVR, bool encapsulated)
        {
            foreach (DCXELM el in obj.Elements.Values)
            {
                string vr = DCXELM.VrName(el.ValueRepresentation);
                if (el.ValueRepresentation == VR_CODE.VR_CODE_SQ)
                {
                    WriteHeader(w, el.Tag, vr, Undefined, explicitVR);
                    foreach (DCXOBJ item in el.Items)
                    {
                        WriteHeader(w, Item, null, Undefined, false);
                        WriteDataset(w, item, explicitVR, false);
                        WriteHeader(w, ItemEnd, null, 0, false);
                    }
                    WriteHeader(w, SequenceEnd, null, 0, false);
                }
                else if (el.Tag == PixelData && encapsulated)
                {
                    WriteHeader(w, el.Tag, "OB", Undefined, explicitVR);
                    foreach (byte[] fragment in el.Fragments ?? new List<byte[]> { new byte[0], el.Data })
                    {
                        byte[] data = Padded(fragment, 0);
                        WriteHeader(w, Item, null, (uint)data.Length, false);
                        w.Write(data);
                    }
                    WriteHeader(w, SequenceEnd, null, 0, false);
                }
                else
                {
                    byte[] data = Padded(el.Bytes, el.ValueRepresentation == VR_CODE.VR_CODE_UI ? (byte)0 :
                                                   DCXELM.IsText(el.ValueRepresentation) ? (byte)' ' : (byte)0);
                    WriteHeader(w, el.Tag, vr, (uint)data.Length, explicitVR);
                    w.Write(data);
                }
            }
        }

        static byte[] Padded(byte[] data, byte pad)
        {
            if (data.Length % 2 == 0)
                return data;
            byte[] padded = new byte[data.Length + 1];
            Buffer.BlockCopy(data, 0, padded, 0, data.Length);
            padded[data.Length] = pad;
            return padded;
        }

        static void WriteHeader(BinaryWriter w, int tag, string vr, uint length, bool explicitVR)
        {
            w.Write((ushort)(tag >> 16));
            w.Write((ushort)tag);
            if (explicitVR && vr != null)
            {
                if (!LongVRs.Contains(vr) && length > 0xFFFF)
                    vr = "UN";
                w.Write(Encoding.ASCII.GetBytes(vr));
                if (LongVRs.Contains(vr))
                    w.Write((ushort)0);
                else
                {
                    w.Write((ushort)length);
                    return;
                }
            }
            w.Write(length);
        }
    }
}
