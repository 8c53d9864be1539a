using System.Collections.Generic;
using rzdcxLib;

namespace DICOMCommon
{
    /// <summary>
    /// A sequence of series items, each referencing its SOP instances, written under the module's
    /// tag. Subclasses make the series and add their own module and series level tags.
    /// </summary>
    public abstract class RelationshipModule
    {
        private DICOM_TAGS_ENUM _SequenceTag;
        private List<RelationshipSeries> _Series = new List<RelationshipSeries>();

        protected RelationshipModule(DICOM_TAGS_ENUM pSequenceTag)
        {
            _SequenceTag = pSequenceTag;
        }

        protected abstract RelationshipSeries GetNewSeries(string pSeriesInstanceUID);

        protected abstract RelationshipSeries GetNewSeries(DCXOBJ obj);

        protected abstract void InsertAdditionalModuleLevelTags(DCXOBJ output);

        /// <summary>
        /// Adds the instance to the series of that UID, made on first use, and returns the series.
        /// </summary>
        public RelationshipSeries AddInstance(string pSeriesInstanceUID, string pSOPInstanceUID, string pSOPClassUID)
        {
            RelationshipSeries series = _Series.Find(s => s.SeriesInstanceUID == pSeriesInstanceUID);
            if (series == null)
            {
                series = GetNewSeries(pSeriesInstanceUID);
                _Series.Add(series);
            }
            series.Instances.Add(new RelationshipSOPInstance(pSOPInstanceUID, pSOPClassUID));
            return series;
        }

        public void ToDICOM(DCXOBJ output)
        {
            DCXOBJIterator items = new DCXOBJIteratorClass();
            foreach (RelationshipSeries series in _Series)
                items.Insert(series.GetMyDICOM());
            DCXFunctions.InsertElement(output, _SequenceTag, items);
            InsertAdditionalModuleLevelTags(output);
        }
    }

    /// <summary>
    /// One series item: its UID and its instances in the sequence under MySequenceTag.
    /// </summary>
    public abstract class RelationshipSeries
    {
        public string SeriesInstanceUID { get; private set; }

        public DICOM_TAGS_ENUM MySequenceTag { get; set; }

        public List<RelationshipSOPInstance> Instances { get; private set; }

        protected RelationshipSeries(string pSeriesInstanceUID)
        {
            SeriesInstanceUID = pSeriesInstanceUID;
            Instances = new List<RelationshipSOPInstance>();
        }

        protected abstract void InsertAdditionalSeriesLevelTags(DCXOBJ series_item);

        public DCXOBJ GetMyDICOM()
        {
            DCXOBJ item = new DCXOBJClass();
            DCXFunctions.InsertElement(item, DICOM_TAGS_ENUM.SeriesInstanceUID, false, SeriesInstanceUID);
            DCXOBJIterator instances = new DCXOBJIteratorClass();
            foreach (RelationshipSOPInstance instance in Instances)
                instances.Insert(instance.GetMyDICOM());
            DCXFunctions.InsertElement(item, MySequenceTag, instances);
            InsertAdditionalSeriesLevelTags(item);
            return item;
        }
    }
}
