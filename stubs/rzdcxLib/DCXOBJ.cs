// Stand-in for the rzdcxLib DICOM toolkit's data set object and the item iterator that an SQ
// element's Value gives. Files are read and written by DicomCodec.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace rzdcxLib
{
    public class DCXOBJ
    {
        /// <summary>The elements in tag order (tags compared unsigned).</summary>
        internal SortedDictionary<uint, DCXELM> Elements = new SortedDictionary<uint, DCXELM>();
        DCXOBJ _meta;

        /// <summary>Reads a DICOM Part 10 file; anything else throws.</summary>
        public void openFile(string path)
        {
            Elements.Clear();
            _meta = DicomCodec.ReadFile(path, this);
        }

        /// <summary>Writes a Part 10 file, its meta built from the SOP class and instance UIDs.</summary>
        public void saveFile(string path)
        {
            _meta = DicomCodec.WriteFile(path, this, _meta);
        }

        public bool FileMetaInfoExists
        {
            get { return _meta != null && _meta.Elements.Count > 0; }
        }

        /// <summary>The file meta elements (group 0002); its Transfer Syntax UID is kept on save
        /// when the object holds encapsulated pixel data.</summary>
        public DCXOBJ FileMetaInfo
        {
            get { return _meta ?? (_meta = new DCXOBJClass()); }
        }

        public DCXELMIterator iterator()
        {
            return new DCXELMIterator(Elements.Values);
        }

        public DCXELM GetElement(int tag)
        {
            DCXELM el;
            return Elements.TryGetValue((uint)tag, out el) ? el : null;
        }

        public DCXELM getElementByTag(int tag)
        {
            DCXELM el = GetElement(tag);
            if (el == null)
                throw new COMException("Element " + ((uint)tag).ToString("X8") + " not found");
            return el;
        }

        /// <summary>Stores a copy, in place of any element of the same tag.</summary>
        public void insertElement(DCXELM el)
        {
            Elements[(uint)el.Tag] = el.Clone();
        }

        public void RemoveElement(int tag)
        {
            Elements.Remove((uint)tag);
        }

        internal DCXOBJ Clone()
        {
            DCXOBJ copy = new DCXOBJClass();
            foreach (var pair in Elements)
                copy.Elements[pair.Key] = pair.Value.Clone();
            return copy;
        }
    }

    public class DCXOBJClass : DCXOBJ { }

    /// <summary>The items of a sequence.</summary>
    public class DCXOBJIterator
    {
        internal readonly List<DCXOBJ> Objects;
        int _index;

        public DCXOBJIterator() : this(new List<DCXOBJ>()) { }

        internal DCXOBJIterator(List<DCXOBJ> objects)
        {
            Objects = objects;
        }

        public bool AtEnd()
        {
            return _index >= Objects.Count;
        }

        public DCXOBJ Get()
        {
            if (AtEnd())
                throw new COMException("Iterator is at its end");
            return Objects[_index];
        }

        public void Next()
        {
            _index++;
        }

        public void Insert(DCXOBJ obj)
        {
            Objects.Add(obj);
        }
    }

    public class DCXOBJIteratorClass : DCXOBJIterator
    {
        public DCXOBJIteratorClass() { }

        internal DCXOBJIteratorClass(List<DCXOBJ> objects) : base(objects) { }
    }
}
