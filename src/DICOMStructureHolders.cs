/*
 * Holds plain data: a sequence counter with an ID, a tag and a count, and an XML structure
 * document paired with a file path.
 */
using System;
using rzdcxLib;
using System.Xml;


namespace DICOMCommon
{
    public class SequenceCounter
    {
        public String ID;
        public String Tag;
        public int Counter;
    }

    public class OneStructure
    {
        public String PathToFile;
        public XmlDocument LoadedStructure;

        public OneStructure(String pPathToFile, XmlDocument pLoadedStructure)
        {
            this.PathToFile = pPathToFile;
            this.LoadedStructure = pLoadedStructure;
        }
    }
}
