/*
 * Turns a DICOM object read through rzdcxLib into an editable XmlDocument tree, and writes an
 * edited tree back into the file. LoadStructure first asks FindOrStartStructure for a cached tree
 * for the path. On a miss, that method reloads the tag dictionary, resets the shared NodeId
 * counter and creates the DICOM root. FillStructure then walks the file meta info and the dataset
 * with LoadFromIterator, which recurses through LoadSequence for sequence items; OB/OW values may
 * be copied to side files named in a BinaryPath attribute. SaveStructure reopens the file, removes
 * every dataset element except pixel data and encapsulated document, and rebuilds the rest from
 * the non-deleted nodes. All state is static, so every load and save shares one cache, one
 * dictionary and one ID counter.
 */
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System;

namespace DICOMCommon
{



    /// <summary>
    /// Has only static members; every caller shares the cache, dictionary list and counters
    /// declared below.
    /// </summary>
    public class DICOMStructure
    {
        /// <summary>
        /// Root for binary side files, an EDITED subfolder under the user's Personal (Documents)
        /// folder.
        /// </summary>
        private static string EditedFolder = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MODALIZERPLUS\\EDITED");
        /// <summary>
        /// Timestamped subfolder of EditedFolder, recomputed each time a binary value is written
        /// out.
        /// </summary>
        static string BinaryFolder;
        /// <summary>
        /// Next value for ID attributes. It is reset to 1 only when a new tree is started, and
        /// every node creation and SetID advance it, so IDs are unique within the most recently
        /// started tree.
        /// </summary>
        static int NodeId;
        /// <summary>
        /// Loaded trees keyed by file path. Entries are added here but never removed, so loading
        /// the same path again returns the same XmlDocument, including any edits made to it.
        /// </summary>
        static List<OneStructure> Structures = new List<OneStructure>();
        /// <summary>
        /// Entries read from dicom.dic; cleared and reloaded on every cache miss and searched by
        /// FindInDicByTag.
        /// </summary>
        static List<DicEntry> DicEntries = new List<DicEntry>();
        /// <summary>
        /// Live item count for each sequence written during a save, keyed by parent node ID and
        /// tag; recreated at the start of every SaveStructure.
        /// </summary>
        static List<SequenceCounter> SeqCounters;
        

        /// <summary>
        /// Builds the tree from an object the caller has already opened, always with ForEdit true.
        /// On a cache hit elDoc stays null and the cached document is returned without reading obj.
        /// </summary>
        public static XmlDocument LoadStructure(rzdcxLib.DCXOBJ obj, string PathToDICOM)
        {

            XmlElement elDoc = null;
            XmlDocument doc = FindOrStartStructure(PathToDICOM, ref elDoc);
            if (elDoc == null)
                return doc;
            FillStructure(PathToDICOM, obj, true, doc, elDoc);
            return doc;
        }

        /// <summary>
        /// Same flow, but opens the file itself; any openFile failure is replaced by an exception
        /// with a fixed message.
        /// </summary>
        public static XmlDocument LoadStructure(string PathToDICOM, bool ForEdit)
        {
            XmlElement elDoc = null;
            XmlDocument doc = FindOrStartStructure(PathToDICOM, ref elDoc);
            if (elDoc == null)
                return doc;
            rzdcxLib.DCXOBJ obj = new rzdcxLib.DCXOBJClass();

            try
            {
                obj.openFile(PathToDICOM);
            }
            catch (Exception ex)
            {
                throw new Exception("Not valid DICOM file");
            }
            FillStructure(PathToDICOM, obj, ForEdit, doc, elDoc);
            return doc;
        }


        /// <summary>
        /// Throws for a missing file even if a cached tree exists. A cache hit returns the cached
        /// document and leaves elDoc null as the hit signal. Otherwise a fresh document is returned
        /// whose only element, DICOM, is passed back through elDoc.
        /// </summary>
        private static XmlDocument FindOrStartStructure(string PathToDICOM, ref XmlElement elDoc)
        {
            if (!System.IO.File.Exists(PathToDICOM))
                throw new Exception("File '" + PathToDICOM + "' doesn't exist");
            foreach (OneStructure os in Structures)
            {
                if (os.PathToFile == PathToDICOM)
                    return os.LoadedStructure;
            }
            LoadDicomDic();
            NodeId = 1;
            XmlDocument doc = new XmlDocument();
            elDoc = (XmlElement)doc.AppendChild(doc.CreateElement("DICOM"));
            return doc;
        }

        private static void FillStructure(string PathToDICOM, rzdcxLib.DCXOBJ obj, bool ForEdit, XmlDocument doc, XmlElement elDoc)
        {
            // Meta elements load first with IsMeta true, so they precede dataset nodes and take
            // the lowest IDs.
            if (obj.FileMetaInfoExists)
                LoadFromIterator(obj.FileMetaInfo.iterator(), doc, elDoc, ForEdit, false, true);
            rzdcxLib.DCXELMIterator it = obj.iterator();
            // UseUnicode is true when the Specific Character Set text contains "192", as in
            // "ISO_IR 192".
            bool UseUnicode = DCXFunctions.GetElementValueAsString(obj, (int)rzdcxLib.DICOM_TAGS_ENUM.SpecificCharacterSet, false).Contains("192");
            // Stored on the root so SaveStructure encodes values the same way without rereading
            // the tag.
            XmlAttribute attr = doc.CreateAttribute("UseUnicode");
            attr.Value = UseUnicode ? "true" : "false";
            elDoc.Attributes.Append(attr);
            LoadFromIterator(it, doc, elDoc, ForEdit, UseUnicode);
            // Frees the COM iterator now rather than waiting for finalization.
            if (it != null && System.Runtime.InteropServices.Marshal.IsComObject(it))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(it);
            // The tree is cached only after a full load, so an exception while filling leaves no
            // cache entry.
            Structures.Add(new OneStructure(PathToDICOM, doc));
        }
        /// <summary>
        /// True for the numeric VRs, both the decimal/integer string forms and the binary integer
        /// and float forms.
        /// </summary>
        static bool IfValueIsNumeric(rzdcxLib.VR_CODE cod)
        {
            return (
                       (cod == rzdcxLib.VR_CODE.VR_CODE_DS) ||
                       (cod == rzdcxLib.VR_CODE.VR_CODE_FD) ||
                       (cod == rzdcxLib.VR_CODE.VR_CODE_FL) ||
                       (cod == rzdcxLib.VR_CODE.VR_CODE_IS) ||
                       (cod == rzdcxLib.VR_CODE.VR_CODE_SL) ||
                       (cod == rzdcxLib.VR_CODE.VR_CODE_SS) ||
                       (cod == rzdcxLib.VR_CODE.VR_CODE_UL) ||
                       (cod == rzdcxLib.VR_CODE.VR_CODE_US)
                   );
        }

        /// <summary>
        /// Returns the node text for one element; FilePath is set only when an OB/OW value is
        /// written to a side file. Any exception while reading makes the text empty.
        /// </summary>
        static string ExtractValue(rzdcxLib.DCXELM el, bool ForEdit, bool IsMeta, bool IsTopLevel, bool UseUnicode, out string FilePath)
        {
            string sRetVal = "";
            FilePath = "";
            bool bIsArray = false;
            try
            {
                // Numeric values with more than one entry are joined with the DICOM backslash
                // separator, for example floats {1.5, 2} give "1.5\2". Single-entry arrays fall
                // through to the scalar path below.
                if (el.ValueArray != null && IfValueIsNumeric(el.ValueRepresentation))
                {
                    float[] val_array_fl = el.ValueArray as float[];
                    int[] val_array_int = el.ValueArray as int[];
                    if (
                            val_array_fl != null && val_array_fl.Length > 1
                            ||
                            val_array_int != null && val_array_int.Length > 1
                        )
                    {
                        if (
                                val_array_fl != null
                            )
                        {
                            bIsArray = true;
                            for (int i = 0; i < val_array_fl.Length; i++)
                            {
                                if (i > 0)
                                    sRetVal += "\\";
                                sRetVal += val_array_fl[i].ToString();
                            }
                        }
                        else if (
                                 val_array_int != null
                                )
                        {
                            bIsArray = true;
                            for (int i = 0; i < val_array_int.Length; i++)
                            {
                                if (i > 0)
                                    sRetVal += "\\";
                                sRetVal += val_array_int[i].ToString();
                            }
                        }
                    }
                }

                if (!bIsArray)
                {
                    // v true means the value is rendered as text with the file's encoding.
                    bool v = el.Value != null;
                    if (v && ForEdit)
                    {
                        // For editing, an OB/OW value whose ushort array length equals el.Length
                        // is treated as raw binary, e.g. Length 4 with four ushorts, so v becomes
                        // false.
                        if (
                                el.ValueRepresentation == rzdcxLib.VR_CODE.VR_CODE_OB ||
                                el.ValueRepresentation == rzdcxLib.VR_CODE.VR_CODE_OW
                            )
                        {
                            if (
                                    el.ValueArray != null && el.Length > 0 && (el.ValueArray as ushort[]).Length > 0
                                    &&
                                    (el.ValueArray as ushort[]).Length == el.Length
                                )
                                v = false;
                        }
                    }
                    if (v)
                        sRetVal = DCXFunctions.GetValueWithEncodingIfNeed(el, UseUnicode);
                    else
                    {
                        // On the binary path the text is just Value.ToString(), or empty when
                        // there is no value.
                        sRetVal = el.Value != null ? el.Value.ToString() : "";
                        // Meta elements, and top-level pixel data and encapsulated documents, are
                        // never written out. SaveStructure keeps the last two from the file itself.
                        if (!IsMeta && !(IsTopLevel && (el.Tag == (int)rzdcxLib.DICOM_TAGS_ENUM.PixelData || el.Tag == (int)rzdcxLib.DICOM_TAGS_ENUM.EncapsulatedDocument)))
                        {
                            if (el.ValueRepresentation == rzdcxLib.VR_CODE.VR_CODE_OB ||
                                el.ValueRepresentation == rzdcxLib.VR_CODE.VR_CODE_OW)
                            {
                                // The binary value is read as a ushort array and copied to a side
                                // file.
                                if (el.ValueArray != null)
                                {
                                    ushort[] arr = el.ValueArray as ushort[];
                                    BinaryFolder = Path.Combine(EditedFolder, DateTime.Now.ToString("yyyyMMddhhmmssttt"));
                                    if (!Directory.Exists(BinaryFolder))
                                        Directory.CreateDirectory(BinaryFolder);
                                    // A new GUID names the file, so files loaded within the same
                                    // second keep their own values; the node's BinaryPath holds
                                    // it. Each ushort is stored as two little-endian bytes.
                                    FilePath = Path.Combine(BinaryFolder, Guid.NewGuid().ToString() + ".txt");

                                    // Because the GUID name is new on every call, OpenOrCreate
                                    // always makes a new file here.
                                    using (FileStream stream = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.Write))
                                    {
                                        using (BinaryWriter writer = new BinaryWriter(stream))
                                        {
                                            foreach (var one in arr)
                                                writer.Write(one);
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure reading one element leaves its text empty instead of aborting the
                // whole load.
                sRetVal = "";
            }
            return sRetVal;
        }

        /// <summary>
        /// Walks one iterator level, appending an Item or Sequence node under Alias for each
        /// element. IsTopLevel is true only when Alias is the root, so pixel data and encapsulated
        /// documents are kept out of side files only at top level. IsMeta defaults to false, so
        /// elements inside sequences are never marked meta.
        /// </summary>
        private static void LoadFromIterator(rzdcxLib.DCXELMIterator elIt, XmlDocument doc, XmlNode Alias, bool ForEdit, bool UseUnicode, bool IsMeta = false)
        {
            rzdcxLib.DCXELM el = null;
            while (!elIt.AtEnd())
            {
                el = elIt.Get();

                string TagName;
                XmlNode newItem;
                try
                {
                    // An unknown tag's enum text is numeric, so a name starting with a digit, or a
                    // failed conversion, becomes "?".
                    TagName = ((rzdcxLib.DICOM_TAGS_ENUM)el.Tag).ToString();
                    if (char.IsDigit(TagName[0]))
                        TagName = "?";
                }
                catch (Exception ex)
                {
                    TagName = "?";
                }
                string Value = "";
                string ValuePath = "";
                Value = ExtractValue(el, ForEdit, IsMeta, Alias == doc.DocumentElement, UseUnicode, out ValuePath);


                // SQ elements become Sequence nodes; everything else becomes an Item.
                string sNodeType = "Item";
                if (el.ValueRepresentation == rzdcxLib.VR_CODE.VR_CODE_SQ)
                    sNodeType = "Sequence";
                newItem = doc.CreateNode(XmlNodeType.Element, sNodeType, "");
                XmlAttribute itemAttr = doc.CreateAttribute("TagName");
                if (
                       el.ValueRepresentation == rzdcxLib.VR_CODE.VR_CODE_SQ
                       &&
                       Alias.Name != "DICOM"
                    )
                    itemAttr.Value = TagName;
                else
                    itemAttr.Value = TagName;
                newItem.Attributes.Append(itemAttr);

                itemAttr = doc.CreateAttribute("IsMeta");
                itemAttr.Value = IsMeta ? "true" : "false";
                newItem.Attributes.Append(itemAttr);

                // The ID is taken before recursing, so a sequence node always gets a lower ID than
                // its items.
                itemAttr = doc.CreateAttribute("ID");
                itemAttr.Value = NodeId.ToString();
                newItem.Attributes.Append(itemAttr);
                NodeId++;

                itemAttr = doc.CreateAttribute("Tag");
                itemAttr.Value = el.Tag.ToString();
                newItem.Attributes.Append(itemAttr);

                itemAttr = doc.CreateAttribute("Length");
                itemAttr.Value = el.Length.ToString();
                newItem.Attributes.Append(itemAttr);

                itemAttr = doc.CreateAttribute("VR");
                // The VR is stored without its prefix, e.g. VR_CODE_DS becomes "DS"; InsertElement
                // adds the prefix back.
                itemAttr.Value = el.ValueRepresentation.ToString().Replace("VR_CODE_", "");
                newItem.Attributes.Append(itemAttr);

                // BinaryPath exists only when a side file was written for this element.
                if (ValuePath != "")
                {
                    itemAttr = doc.CreateAttribute("BinaryPath");
                    itemAttr.Value = ValuePath;
                    newItem.Attributes.Append(itemAttr);
                }

                // Item nodes keep their value as text. A Sequence node is appended before
                // LoadSequence fills it with one child per item.
                if (el.ValueRepresentation != rzdcxLib.VR_CODE.VR_CODE_SQ)
                {
                    newItem.InnerText = Value;
                    Alias.AppendChild(newItem);
                }
                else
                {
                    itemAttr = doc.CreateAttribute("IsSequenceItem");
                    
                    // Marks the sequence element itself, as opposed to the item nodes created in
                    // LoadSequence.
                    itemAttr.Value = "false";
                    newItem.Attributes.Append(itemAttr);
                    Alias.AppendChild(newItem);
                    LoadSequence(el, doc, newItem, TagName, el.Tag.ToString(), el.Length.ToString(), ForEdit, UseUnicode);
                }

                elIt.Next();
            }
        }

        /// <summary>
        /// Each item in the sequence becomes a child Sequence node with IsSequenceItem true and
        /// TagName Item[n], counting from 1. Tag and Length are copied from the parent sequence.
        /// The item's own elements are loaded by LoadFromIterator, which calls back here for nested
        /// sequences. A value that is not an object iterator produces no children.
        /// </summary>
        private static void LoadSequence(rzdcxLib.DCXELM elAlias, XmlDocument doc, XmlNode Alias, string SeqTagName, string SeqTag, string SeqLength, bool ForEdit, bool UseUnicode)
        {

            rzdcxLib.DCXOBJIterator it = elAlias.Value as rzdcxLib.DCXOBJIterator;
            if (it == null)
                return;
            XmlNode nodeSeq = Alias;
            int counter = 1;
            while (!it.AtEnd())
            {
                nodeSeq = doc.CreateNode(XmlNodeType.Element, "Sequence", "");
                XmlAttribute nodeAttr = doc.CreateAttribute("IsMeta");
                nodeAttr.Value = "false";
                nodeSeq.Attributes.Append(nodeAttr);

                nodeAttr = doc.CreateAttribute("ID");
                nodeAttr.Value = NodeId.ToString();
                nodeSeq.Attributes.Append(nodeAttr);
                NodeId++;

                nodeAttr = doc.CreateAttribute("IsSequenceItem");
                nodeAttr.Value = "true";
                nodeSeq.Attributes.Append(nodeAttr);

                nodeAttr = doc.CreateAttribute("TagName");
                nodeAttr.Value = "Item[" + counter.ToString() + "]";
                nodeSeq.Attributes.Append(nodeAttr);

                nodeAttr = doc.CreateAttribute("Tag");
                nodeAttr.Value = SeqTag;
                nodeSeq.Attributes.Append(nodeAttr);

                nodeAttr = doc.CreateAttribute("Length");
                nodeAttr.Value = SeqLength;
                nodeSeq.Attributes.Append(nodeAttr);

                nodeAttr = doc.CreateAttribute("VR");
                nodeAttr.Value = "SQ";
                nodeSeq.Attributes.Append(nodeAttr);

                Alias.AppendChild(nodeSeq);
                counter++;
                // The item's element iterator is released after loading, just as FillStructure
                // releases the dataset iterator.
                rzdcxLib.DCXELMIterator itElm = it.Get().iterator();
                LoadFromIterator(itElm, doc, nodeSeq, ForEdit, UseUnicode);
                if (itElm != null && System.Runtime.InteropServices.Marshal.IsComObject(itElm))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(itElm);
                it.Next();
            }
        }

        /// <summary>
        /// Writes the tree back over the file at PathToDICOM. UseUnicode is false when the root
        /// lacks the attribute. Pixel data and encapsulated document survive from the file itself;
        /// every other dataset element comes only from the tree.
        /// </summary>
        public static void SaveStructure(XmlDocument doc, string PathToDICOM)
        {
            bool UseUnicode = false;
            XmlAttribute attr = doc.DocumentElement.Attributes["UseUnicode"];
            if (attr != null)
            {
                UseUnicode = attr.Value == "true";
            }
            SeqCounters = new List<SequenceCounter>();
            rzdcxLib.DCXOBJ obj = new rzdcxLib.DCXOBJClass();
            obj.openFile(PathToDICOM);
            rzdcxLib.DCXELMIterator it = obj.iterator();
            rzdcxLib.DCXELM el = null;
            while (!it.AtEnd())
            {
                el = it.Get();
                if (el.Tag != (int)rzdcxLib.DICOM_TAGS_ENUM.PixelData && el.Tag != (int)rzdcxLib.DICOM_TAGS_ENUM.EncapsulatedDocument)
                    obj.RemoveElement(el.Tag);
                it.Next();
            }
            if (it != null && System.Runtime.InteropServices.Marshal.IsComObject(it))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(it);
            int tag;
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                // Only direct children of the root are handled here. A Deleted attribute with any
                // value excludes the node, and meta nodes are never written.
                if (GetAttributeText(node, "Deleted") == null)
                {
                    if (node.Name == "Item")
                        if (GetAttributeText(node, "IsMeta") != "true")
                        {
                            tag = Convert.ToInt32(GetAttributeText(node, "Tag"));
                            // Tree nodes for pixel data or encapsulated document are skipped,
                            // since the file's own copies were kept.
                            if (tag != (int)rzdcxLib.DICOM_TAGS_ENUM.PixelData && tag != (int)rzdcxLib.DICOM_TAGS_ENUM.EncapsulatedDocument)
                                InsertElement(obj, node, UseUnicode);
                        }
                    if (node.Name == "Sequence")
                        InsertSequenceToDICOM(node, obj, null, doc, UseUnicode);
                }
            }
            obj.saveFile(PathToDICOM);
        }
        /// <summary>
        /// Returns null when the node has no attribute collection, such as a text node, or lacks
        /// the attribute. Callers test for Deleted this way.
        /// </summary>
        public static string GetAttributeText(XmlNode inXmlNode, string name)
        {
            XmlAttribute attr = inXmlNode.Attributes == null ? null : inXmlNode.Attributes[name];
            return attr == null ? null : attr.Value;
        }
        /// <summary>
        /// Linear search comparing the trimmed argument with each entry's Tag; the first match
        /// wins. Returns null when nothing matches or the dictionary is still empty.
        /// </summary>
        public static DicEntry FindInDicByTag(string ByTag)
        {
            foreach (var item in DicEntries)
                if (item.Tag == ByTag.Trim())
                    return item;
            return null;
        }

        /// <summary>
        /// Gives the node a fresh ID; the counter advances even when the node has no ID attribute.
        /// </summary>
        public static void SetID(XmlNode node)
        {
            XmlAttribute attr = node.Attributes == null ? null : node.Attributes["ID"];
            if (attr != null)
                attr.Value = NodeId.ToString();
            NodeId++;
        }
        /// <summary>
        /// Sets the text of the first direct Item child with a matching tag; does nothing when
        /// there is none.
        /// </summary>
        public static void SetItemNodeValue(int TagEnum, string TagValue, XmlNode Alias)
        {
            foreach (XmlNode node in Alias.ChildNodes)
            {
                if (node.Name == "Item" && Convert.ToInt32(GetAttributeText(node, "Tag")) == TagEnum)
                {
                    node.InnerText = TagValue;
                    return;
                }
            }
        }

        /// <summary>
        /// Returns "" when no Item matches, which looks the same as an empty value.
        /// </summary>
        public static string GetItemNodeValue(int TagEnum, XmlNode Alias)
        {
            foreach (XmlNode node in Alias.ChildNodes)
            {
                if (node.Name == "Item" && Convert.ToInt32(GetAttributeText(node, "Tag")) == TagEnum)
                {
                    return node.InnerText;
                }
            }

            return "";
        }
        /// <summary>
        /// Marks the first matching Item with Deleted rather than removing it, so the node keeps
        /// its ID and saving skips it.
        /// </summary>
        public static void DeleteItemNode(int TagEnum, XmlDocument doc, XmlNode Alias)
        {
            foreach (XmlNode node in Alias.ChildNodes)
            {
                if (node.Name == "Item" && Convert.ToInt32(GetAttributeText(node, "Tag")) == TagEnum)
                {
                    System.Xml.XmlAttribute attr = doc.CreateAttribute("Deleted");
                    attr.Value = "true";
                    node.Attributes.Append(attr);            
                    return;
                }
            }
        }

        /// <summary>
        /// Creates a node for a tag, taking the VR and initial length from rzdcxLib's Init. The
        /// node is appended under Alias, or under the root when Alias is null. TagValue is ignored
        /// for sequences, and no BinaryPath is set, so an OB/OW node made here saves its text
        /// instead.
        /// </summary>
        public static XmlNode CreateNodeFromTag(int TagEnum, XmlDocument doc, XmlNode Alias, string TagValue="")
        {
            XmlNode newItem;
            rzdcxLib.DCXELM el = new rzdcxLib.DCXELMClass();
            el.Init(TagEnum);
            string sNodeType = "Item";
            if (
                       el.ValueRepresentation == rzdcxLib.VR_CODE.VR_CODE_SQ
                    )
                sNodeType = "Sequence";
            newItem = doc.CreateNode(XmlNodeType.Element, sNodeType, "");         

            string TagName;
            try
            {
                TagName = ((rzdcxLib.DICOM_TAGS_ENUM)el.Tag).ToString();
                if (char.IsDigit(TagName[0]))
                    TagName = "?";
            }
            catch (Exception ex)
            {
                TagName = "?";
            }


            XmlAttribute itemAttr = doc.CreateAttribute("TagName");
            if (
                el.ValueRepresentation == rzdcxLib.VR_CODE.VR_CODE_SQ
                &&
                Alias != null
                &&
                Alias.Name != "DICOM"
                )
                itemAttr.Value = TagName;               
            else
                itemAttr.Value = TagName;
            newItem.Attributes.Append(itemAttr);

            itemAttr = doc.CreateAttribute("IsMeta");
            itemAttr.Value = "false";
            newItem.Attributes.Append(itemAttr);

            itemAttr = doc.CreateAttribute("ID");
            itemAttr.Value = NodeId.ToString();
            newItem.Attributes.Append(itemAttr);
            NodeId++;

            itemAttr = doc.CreateAttribute("Tag");
            itemAttr.Value = el.Tag.ToString();
            newItem.Attributes.Append(itemAttr);

            itemAttr = doc.CreateAttribute("Length");
            itemAttr.Value = el.Length.ToString();
            newItem.Attributes.Append(itemAttr);

            itemAttr = doc.CreateAttribute("VR");
            itemAttr.Value = el.ValueRepresentation.ToString().Replace("VR_CODE_", "");
            newItem.Attributes.Append(itemAttr);

            if (el.ValueRepresentation != rzdcxLib.VR_CODE.VR_CODE_SQ)
            {
                newItem.InnerText = TagValue;               
            }
            if (Alias != null)
                Alias.AppendChild(newItem);
            else
                doc.DocumentElement.AppendChild(newItem);
            return newItem;
        }

        /// <summary>
        /// Rebuilds one element from an Item node. The VR text gets its prefix back before
        /// Enum.Parse, which throws on unknown text. Non-binary text is trimmed and set with the
        /// file's encoding.
        /// </summary>
        static void InsertElement(rzdcxLib.DCXOBJ obj, XmlNode node, bool UseUnicode)
        {

            rzdcxLib.DCXELM el = new rzdcxLib.DCXELMClass();
            el.Init(Convert.ToInt32(GetAttributeText(node, "Tag")));
            string sVRCode = "VR_CODE_" + GetAttributeText(node, "VR");
            el.ValueRepresentation = (rzdcxLib.VR_CODE)System.Enum.Parse(typeof(rzdcxLib.VR_CODE), sVRCode);

            if (
                    el.ValueRepresentation != rzdcxLib.VR_CODE.VR_CODE_OB &&
                    el.ValueRepresentation != rzdcxLib.VR_CODE.VR_CODE_OW
                )
                DCXFunctions.SetElementStringValue(el, UseUnicode, node.InnerText.Trim());
            else
            {
                string path = GetAttributeText(node, "BinaryPath");
                // A missing BinaryPath gives null, and File.Exists(null) is false, so the value
                // then falls back to the node's text. The side file is read from offset 0 using
                // the node's Length attribute.
                if (path != "" && File.Exists(path))
                    el.SetValueFromFile(path, 0, Convert.ToInt32(GetAttributeText(node, "Length")));
                else
                    el.Value = node.InnerText.Trim();
            }
            obj.insertElement(el);
        }

        /// <summary>
        /// Builds an SQ element from a Sequence node whose Sequence children are its items. A
        /// counter is recorded with the parent's ID, or "Main" at top level, even for zero items.
        /// For example, three items with one Deleted record 2 and insert two items. With zero live
        /// items no element is inserted, so the sequence disappears from the file.
        /// </summary>
        static void InsertSequenceToDICOM(XmlNode SeqNode, rzdcxLib.DCXOBJ obj, XmlNode ParentNode, XmlDocument doc, bool UseUnicode)
        {
            string SeqTag = GetAttributeText(SeqNode, "Tag");
            string ParentNodeID = ParentNode == null ? "Main" : GetAttributeText(ParentNode, "ID");
            List<XmlNode> sequences = new List<XmlNode>();
            // SelectNodes("Sequence") takes only direct Sequence children, which are the items.
            foreach (XmlNode node in SeqNode.SelectNodes("Sequence"))
            {
                if (GetAttributeText(node, "Deleted") == null)
                    sequences.Add(node);
            }

            SequenceCounter counter = new SequenceCounter();
            counter.ID = ParentNodeID;
            counter.Tag = SeqTag;
            counter.Counter = sequences.Count;
            SeqCounters.Add(counter);

            if (sequences.Count == 0)
                return;
            // Each live item becomes one object in the iterator, in document order.
            rzdcxLib.DCXOBJIterator objects_sq = new rzdcxLib.DCXOBJIteratorClass();
            foreach (XmlNode node in sequences)
                InsertSequenceNode(objects_sq, node, UseUnicode);
            rzdcxLib.DCXELM el = new rzdcxLib.DCXELMClass();
            el.Init(Convert.ToInt32(SeqTag));
            el.ValueRepresentation = rzdcxLib.VR_CODE.VR_CODE_SQ;
            el.Value = objects_sq;
            obj.insertElement(el);
        }

        /// <summary>
        /// Builds one item object from the children of an item node. Nested sequences recurse with
        /// sNode as parent, so their counter entry carries this item's ID; doc is passed as null
        /// because it is not used there.
        /// </summary>
        static void InsertSequenceNode(rzdcxLib.DCXOBJIterator objects_sq, XmlNode sNode, bool UseUnicode)
        {

            rzdcxLib.DCXOBJ obj = new rzdcxLib.DCXOBJClass();
            foreach (XmlNode curSubNode in sNode.ChildNodes)
            {
                if (GetAttributeText(curSubNode, "Deleted") == null)
                {
                    if (curSubNode.Name == "Item")
                        InsertElement(obj, curSubNode, UseUnicode);
                    if (curSubNode.Name == "Sequence")
                        InsertSequenceToDICOM(curSubNode, obj, sNode, null, UseUnicode);
                }
            }
            objects_sq.Insert(obj);
        }

        /// <summary>
        /// Reads dicom.dic from the current working directory, one entry per line. DicEntry decides
        /// whether a line is valid, and entries named NotEntry are dropped. A missing file leaves
        /// the list empty.
        /// </summary>
        static void LoadDicomDic()
        {
            DicEntries.Clear();
            if (File.Exists("dicom.dic"))
            {
                using (StreamReader reader = new StreamReader("dicom.dic"))
                {
                    string str;
                    do
                    {
                        str = reader.ReadLine();
                        DicEntry item = new DicEntry(str);
                        if (item.Name != "NotEntry")
                            DicEntries.Add(item);
                    }
                    while (str != null);
                }
            }
        }
    }
}
