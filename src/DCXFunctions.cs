/*
 * Helpers around the rzdcx DICOM library: extension checks for files that can be turned into
 * DICOM, reading and writing element strings with a chosen text encoding, building DICOM date or
 * time range strings, and reading a numeric element as a point. The text VRs SH, LO, ST, LT, UT
 * and PN bypass the library's Value property in both directions and go through raw byte buffers.
 * SetElementStringValue and GetValueWithEncodingIfNeed must therefore be given the same UseUnicode
 * choice for text to round-trip.
 */
using System;
using System.Linq;
using System.Text;
using rzdcxLib;
using System.Runtime.InteropServices;
using System.Drawing;


namespace DICOMCommon
{
    public static class DCXFunctions
    {
         /// <summary>
         /// fExt is matched with case-sensitive substring tests, so callers must pass it
         /// upper-case: ".JPG" matches but "jpg" does not, and "TIF" already covers "TIFF".
         /// </summary>
         public static bool IsFileConvertable(string fExt)
         {
            return IsFileImage(fExt) || IsFileVideo(fExt) || fExt.Contains("PDF");
         }

         public static bool IsFileVideo(string fExt)
         {
            return fExt.Contains("MPG") || fExt.Contains("MPEG") || fExt.Contains("M2V") || fExt.Contains("MP4") || fExt.Contains("M4V");
         }

         public static bool IsFileImage(string fExt)
         {
            return fExt.Contains("JPG") || fExt.Contains("JPEG") || fExt.Contains("BMP") || fExt.Contains("PNG") || fExt.Contains("TIF") || fExt.Contains("TIFF");
         }

        /// <summary>
        /// this function set the DICOM String Value - it's handle the Unicode issue
        /// </summary>
        /// <param name="el"></param>
        /// <param name="UseUnicode"></param>
        /// <param name="Value"></param>
        public unsafe static void SetElementStringValue(DCXELM el, bool UseUnicode, string Value)
        {
            // The enum name has its "VR_CODE_" prefix stripped to get the two-letter VR, e.g.
            // VR_CODE_PN becomes "PN".
            string VR = el.ValueRepresentation.ToString().Replace("VR_CODE_", "");
            if (VR == "SH" || VR == "LO" || VR == "ST" || VR == "LT" || VR == "UT" || VR == "PN")
            {
                // UTF-8 when UseUnicode is set, otherwise the system default code page. The
                // element then receives these exact bytes, with no padding or terminator added
                // here.
                byte[] bValue;
                if (UseUnicode)
                {
                     bValue = System.Text.Encoding.UTF8.GetBytes(Value);
                }
                else
                {
                     bValue = System.Text.Encoding.Default.GetBytes(Value);
                }

                // fixed pins the array so its address stays valid while SetRawDataEx reads
                // bValue.Length bytes from it.
                fixed(byte* ptrValue = bValue)
                    el.SetRawDataEx((Int64)ptrValue, bValue.Length);
            }
            else
            {
                el.Value = Value;
            }
        }


        /// <summary>
        /// wrapper to insert element - string
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="tag"></param>
        /// <param name="UseUnicode"></param>
        public static void InsertElement(DCXOBJ obj, DICOM_TAGS_ENUM tag, bool UseUnicode, string Value = "")
        {
            // An empty Value leaves the element without a value, but it is still inserted, giving
            // an empty attribute rather than a missing one.
            DCXELM el = new DCXELM();
            el.Init((int)tag);
            if (Value != "")
                DCXFunctions.SetElementStringValue(el, UseUnicode, Value);
            obj.insertElement(el);
        }

        public static void InsertElement(DCXOBJ obj, DICOM_TAGS_ENUM tag, object Value)
        {
            DCXELM el = new DCXELM();
            el.Init((int)tag);
            // A null Value likewise inserts the element with no value.
            if (Value != null)
                el.Value = Value;
            obj.insertElement(el);
        }

        /// <summary>
        /// this function builds DICOM date\time and veryfiy that it's not empty
        /// </summary>
        /// <param name="checkDateExact"></param>
        /// <param name="dateExact"></param>
        /// <param name="checkDateFrom"></param>
        /// <param name="dateStartDate"></param>
        /// <param name="checkDateTo"></param>
        /// <param name="dateEndDate"></param>
        /// <param name="IsDate"></param>
        /// <returns></returns>
        public static string BuildDateTimeRange(bool checkDateExact, DateTime dateExact, bool checkDateFrom, DateTime dateStartDate, bool checkDateTo, DateTime dateEndDate, bool IsDate)
        {
            string DateRange = string.Empty;
            // The same flags serve dates and times; only the format changes. An exact value wins
            // over the range flags. Both bounds give "start-end", only a start gives "start-",
            // only an end gives "-end", and no flag gives an empty string. For times, a start of
            // 08:30:00 alone gives "083000-".
            string DateFormat = (IsDate) ? "yyyyMMdd" : "HHmmss";
            if (checkDateExact)
                DateRange = dateExact.ToString(DateFormat);
            else if (checkDateTo & checkDateFrom)
                DateRange = dateStartDate.ToString(DateFormat) + "-" + dateEndDate.ToString(DateFormat);
            else if (checkDateFrom && !checkDateTo)
                DateRange = dateStartDate.ToString(DateFormat) + "-";
            else if (!checkDateFrom & checkDateTo)
                DateRange = "-" + dateEndDate.ToString(DateFormat);
            return DateRange;
        }

        /// <summary>
        /// returns a single string value from a DICOM object's element
        /// for example:MODALITY
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="ElementTag"></param>
        /// <returns></returns>
        public static string GetElementValueAsString(DCXOBJ obj, Int32 ElementTag, bool UseUnicode)
        {
            // Returns an empty string both when the tag is absent and when its value is null, so
            // callers cannot tell the two apart.
            DCXELM el = obj.GetElement(ElementTag);
            if (el == null)
                return string.Empty;
            if (el.Value != null)
                return GetValueWithEncodingIfNeed(el, UseUnicode);
            return string.Empty;
        }

        public static string GetValueWithEncodingIfNeed(DCXELM e, bool UseUnicode)
        {
            string VR = e.ValueRepresentation.ToString().Replace("VR_CODE_", "");
            if (VR == "SH" || VR == "LO" || VR == "ST" || VR == "LT" || VR == "UT" || VR == "PN")
            {
                Int32 BufferLength;
                Int64 RawData;
                // Gets the address and length of the element's stored bytes; they are copied into
                // a managed array before decoding.
                e.GetRawDataEx(out RawData, out BufferLength);
                if (BufferLength > 0)
                {
                    byte[] stringByte = new byte[BufferLength];
                    Marshal.Copy(new IntPtr(RawData), stringByte, 0, BufferLength);
                    // Either decoder's output has NUL bytes turned into spaces and is then
                    // trimmed, so padding is dropped: the bytes "CT" followed by a NUL give "CT".
                    if (UseUnicode)
                    {
                        return System.Text.Encoding.UTF8.GetString(stringByte).Replace('\0',' ').Trim();
                    }
                    else
                    {
                        return System.Text.Encoding.Default.GetString(stringByte).Replace('\0',' ').Trim();
                    }
                }
                else
                {
                    return "";
                }
            }
            else
            {
                // Non-text VRs use the library's own string form of Value.
                return e.Value.ToString();
            }
        }

        public static PointF GetPointFromValueArray(DCXELM el)
        {
            // FL elements are read as a float array, every other VR as an int array. With two or
            // more values the first two become X and Y; a single value v gives the point (v, v).
            if (el.ValueRepresentation == VR_CODE.VR_CODE_FL)
            {
                float[] f = el.ValueArray as float[];
                if (f.Length > 1)
                    return new PointF(f[0], f[1]);
                else
                    return new PointF(f[0], f[0]);
            }
            else
            {
                int[] f = el.ValueArray as int[];
                if (f.Length > 1)
                    return new PointF(f[0], f[1]);
                else
                    return new PointF(f[0], f[0]);
            }
        }
    }
}
