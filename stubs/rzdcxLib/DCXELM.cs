// Stand-in for the rzdcxLib DICOM toolkit's data element, and the element iterator.
// Values are kept as the bytes a file holds, without padding; an SQ keeps its item objects, and
// encapsulated pixel data its fragments. For OB and OW, Length and SetValueFromFile count 16-bit
// words, as ValueArray gives them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace rzdcxLib
{
    public class DCXELM
    {
        static readonly string TextVRs = "AE AS CS DA DS DT IS LO LT PN SH ST TM UI UT UC UR";
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        int _tag;
        VR_CODE _vr;
        internal byte[] Data = new byte[0];
        internal List<DCXOBJ> Items;
        /// <summary>Encapsulated pixel data as read: the offset table item first.</summary>
        internal List<byte[]> Fragments;
        IntPtr _raw = IntPtr.Zero;

        ~DCXELM()
        {
            if (_raw != IntPtr.Zero)
                Marshal.FreeHGlobal(_raw);
        }

        internal static bool IsText(VR_CODE vr)
        {
            return TextVRs.Contains(VrName(vr));
        }

        internal static string VrName(VR_CODE vr)
        {
            return vr.ToString().Substring(8);
        }

        /// <summary>Resets the element to an empty one of the tag, its VR from the dictionary.</summary>
        public void Init(int tag)
        {
            _tag = tag;
            _vr = DicomDictionary.VR(tag);
            Data = new byte[0];
            Items = _vr == VR_CODE.VR_CODE_SQ ? new List<DCXOBJ>() : null;
            Fragments = null;
        }

        public int Tag
        {
            get { return _tag; }
        }

        public VR_CODE ValueRepresentation
        {
            get { return _vr; }
            set
            {
                _vr = value;
                if (value == VR_CODE.VR_CODE_SQ && Items == null)
                    Items = new List<DCXOBJ>();
            }
        }

        bool IsWords
        {
            get { return _vr == VR_CODE.VR_CODE_OB || _vr == VR_CODE.VR_CODE_OW; }
        }

        /// <summary>Bytes of the value; 16-bit words for OB and OW; items for SQ.</summary>
        public int Length
        {
            get
            {
                if (_vr == VR_CODE.VR_CODE_SQ)
                    return Items.Count;
                byte[] data = Bytes;
                return IsWords ? (data.Length + 1) / 2 : data.Length;
            }
        }

        /// <summary>The value's bytes; encapsulated fragments joined.</summary>
        internal byte[] Bytes
        {
            get { return Fragments == null ? Data : Fragments.Skip(1).SelectMany(f => f).ToArray(); }
        }

        void SetBytes(byte[] data)
        {
            Data = data;
            Fragments = null;
        }

        public object Value
        {
            get
            {
                if (_vr == VR_CODE.VR_CODE_SQ)
                    return new DCXOBJIteratorClass(Items);
                byte[] data = Bytes;
                if (data.Length == 0)
                    return null;
                if (IsText(_vr))
                    return Encoding.Default.GetString(data).TrimEnd('\0', ' ');
                object[] numbers = Numbers(data);
                if (numbers == null)
                    return data.Clone();
                if (numbers.Length == 1)
                    return numbers[0];
                return string.Join("\\", numbers.Select(n => Convert.ToString(n, Invariant)));
            }
            set
            {
                Items = _vr == VR_CODE.VR_CODE_SQ ? new List<DCXOBJ>() : null;
                if (value == null)
                    SetBytes(new byte[0]);
                else if (value is DCXOBJIterator)
                {
                    _vr = VR_CODE.VR_CODE_SQ;
                    Items = new List<DCXOBJ>(((DCXOBJIterator)value).Objects);
                    SetBytes(new byte[0]);
                }
                else if (value is byte[])
                    SetBytes((byte[])((byte[])value).Clone());
                else if (value is DateTime)
                {
                    DateTime d = (DateTime)value;
                    SetText(_vr == VR_CODE.VR_CODE_DA ? d.ToString("yyyyMMdd") :
                            _vr == VR_CODE.VR_CODE_TM ? d.ToString("HHmmss") : d.ToString("yyyyMMddHHmmss"));
                }
                else
                    SetText(Convert.ToString(value, Invariant));
            }
        }

        void SetText(string text)
        {
            if (IsText(_vr) || Width == 0)
                SetBytes(Encoding.Default.GetBytes(text));
            else
                SetBytes(EncodeNumbers(text.Split('\\')));
        }

        /// <summary>Bytes per value of the binary numeric VRs, 0 for the others.</summary>
        int Width
        {
            get
            {
                switch (_vr)
                {
                    case VR_CODE.VR_CODE_US: case VR_CODE.VR_CODE_SS: return 2;
                    case VR_CODE.VR_CODE_UL: case VR_CODE.VR_CODE_SL: case VR_CODE.VR_CODE_FL: case VR_CODE.VR_CODE_AT: return 4;
                    case VR_CODE.VR_CODE_FD: return 8;
                    default: return 0;
                }
            }
        }

        object[] Numbers(byte[] data)
        {
            int w = Width;
            if (w == 0)
                return null;
            object[] result = new object[data.Length / w];
            for (int i = 0; i < result.Length; i++)
            {
                int o = i * w;
                switch (_vr)
                {
                    case VR_CODE.VR_CODE_US: result[i] = (int)BitConverter.ToUInt16(data, o); break;
                    case VR_CODE.VR_CODE_SS: result[i] = (int)BitConverter.ToInt16(data, o); break;
                    case VR_CODE.VR_CODE_UL: result[i] = BitConverter.ToUInt32(data, o); break;
                    case VR_CODE.VR_CODE_SL: result[i] = BitConverter.ToInt32(data, o); break;
                    case VR_CODE.VR_CODE_AT: result[i] = (BitConverter.ToUInt16(data, o) << 16) | BitConverter.ToUInt16(data, o + 2); break;
                    case VR_CODE.VR_CODE_FL: result[i] = BitConverter.ToSingle(data, o); break;
                    default: result[i] = BitConverter.ToDouble(data, o); break;
                }
            }
            return result;
        }

        byte[] EncodeNumbers(string[] values)
        {
            List<byte> bytes = new List<byte>();
            foreach (string s in values.Where(v => v.Trim() != ""))
            {
                switch (_vr)
                {
                    case VR_CODE.VR_CODE_US: bytes.AddRange(BitConverter.GetBytes(ushort.Parse(s, Invariant))); break;
                    case VR_CODE.VR_CODE_SS: bytes.AddRange(BitConverter.GetBytes(short.Parse(s, Invariant))); break;
                    case VR_CODE.VR_CODE_UL: bytes.AddRange(BitConverter.GetBytes(uint.Parse(s, Invariant))); break;
                    case VR_CODE.VR_CODE_SL: bytes.AddRange(BitConverter.GetBytes(int.Parse(s, Invariant))); break;
                    case VR_CODE.VR_CODE_AT:
                        int tag = int.Parse(s, Invariant);
                        bytes.AddRange(BitConverter.GetBytes((ushort)(tag >> 16)));
                        bytes.AddRange(BitConverter.GetBytes((ushort)tag));
                        break;
                    case VR_CODE.VR_CODE_FL: bytes.AddRange(BitConverter.GetBytes(float.Parse(s, Invariant))); break;
                    default: bytes.AddRange(BitConverter.GetBytes(double.Parse(s, Invariant))); break;
                }
            }
            return bytes.ToArray();
        }

        /// <summary>float[] for FL, FD and DS; int[] for the other numbers; ushort[] for OB and OW.</summary>
        public object ValueArray
        {
            get
            {
                byte[] data = Bytes;
                if (data.Length == 0 || _vr == VR_CODE.VR_CODE_SQ)
                    return null;
                if (IsWords)
                {
                    ushort[] words = new ushort[(data.Length + 1) / 2];
                    Buffer.BlockCopy(data, 0, words, 0, data.Length);
                    return words;
                }
                if (_vr == VR_CODE.VR_CODE_DS || _vr == VR_CODE.VR_CODE_IS)
                {
                    string[] parts = Value.ToString().Split('\\');
                    if (_vr == VR_CODE.VR_CODE_DS)
                        return parts.Select(p => float.Parse(p, Invariant)).ToArray();
                    return parts.Select(p => int.Parse(p, Invariant)).ToArray();
                }
                object[] numbers = Numbers(data);
                if (numbers == null)
                    return null;
                if (_vr == VR_CODE.VR_CODE_FL || _vr == VR_CODE.VR_CODE_FD)
                    return numbers.Select(n => Convert.ToSingle(n)).ToArray();
                return numbers.Select(n => unchecked((int)Convert.ToInt64(n))).ToArray();
            }
        }

        /// <summary>Copies length bytes from the address as the value.</summary>
        public void SetRawDataEx(long address, int length)
        {
            byte[] data = new byte[length];
            if (length > 0)
                Marshal.Copy(new IntPtr(address), data, 0, length);
            SetBytes(data);
        }

        /// <summary>The value's bytes, at an address that stays valid until the next call.</summary>
        public void GetRawDataEx(out long address, out int length)
        {
            byte[] data = Bytes;
            if (_raw != IntPtr.Zero)
                Marshal.FreeHGlobal(_raw);
            _raw = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
            Marshal.Copy(data, 0, _raw, data.Length);
            address = _raw.ToInt64();
            length = data.Length;
        }

        /// <summary>The value from a file's bytes; zeros pad a file shorter than asked.</summary>
        public void SetValueFromFile(string path, int offset, int length)
        {
            byte[] data = new byte[IsWords ? length * 2 : length];
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                int read, total = 0;
                while (total < data.Length && (read = fs.Read(data, total, data.Length - total)) > 0)
                    total += read;
            }
            SetBytes(data);
        }

        internal DCXELM Clone()
        {
            DCXELM copy = (DCXELM)MemberwiseClone();
            copy._raw = IntPtr.Zero;
            if (Items != null)
                copy.Items = Items.Select(o => o.Clone()).ToList();
            return copy;
        }

        internal static DCXELM Create(int tag, VR_CODE vr, byte[] data)
        {
            DCXELM el = new DCXELMClass();
            el.Init(tag);
            el.ValueRepresentation = vr;
            el.Data = data;
            return el;
        }
    }

    public class DCXELMClass : DCXELM { }

    /// <summary>Walks a list of elements taken when the iterator was made.</summary>
    public class DCXELMIterator
    {
        readonly List<DCXELM> _elements;
        int _index;

        internal DCXELMIterator(IEnumerable<DCXELM> elements)
        {
            _elements = elements.ToList();
        }

        public bool AtEnd()
        {
            return _index >= _elements.Count;
        }

        public DCXELM Get()
        {
            if (AtEnd())
                throw new COMException("Iterator is at its end");
            return _elements[_index];
        }

        public void Next()
        {
            _index++;
        }
    }
}
