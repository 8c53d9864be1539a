/*
 * Holds one referenced SOP instance (class UID, instance UID and an optional frame number) and
 * converts it to and from a rzdcxLib item object.
 */
namespace DICOMCommon
{
    public class RelationshipSOPInstance
    {
        public string SOPClassUID { get; set; }
        public string SOPInstanceUID { get; set; }
        public string ReferencedFrameNumber { get; set; }

        /// <summary>
        /// Reads the three referenced tags from one sequence item.
        /// </summary>
        public RelationshipSOPInstance(rzdcxLib.DCXOBJ obj)
        {
            SOPClassUID = DCXFunctions.GetElementValueAsString(obj, (int)rzdcxLib.DICOM_TAGS_ENUM.ReferencedSOPClassUID, false);
            SOPInstanceUID = DCXFunctions.GetElementValueAsString(obj, (int)rzdcxLib.DICOM_TAGS_ENUM.ReferencedSOPInstanceUID, false);
            ReferencedFrameNumber = DCXFunctions.GetElementValueAsString(obj, (int)rzdcxLib.DICOM_TAGS_ENUM.ReferencedFrameNumber, false);
        }

        /// <summary>
        /// The instance UID comes before the class UID in the parameter order; the frame number
        /// stays null.
        /// </summary>
        public RelationshipSOPInstance(string pSOPInstanceUID, string pSOPClassUID) 
        {
            SOPClassUID = pSOPClassUID;
            SOPInstanceUID = pSOPInstanceUID;
        }

        public RelationshipSOPInstance(string pSOPInstanceUID, string pSOPClassUID, string FrameNo)
        {
            SOPClassUID = pSOPClassUID;
            SOPInstanceUID = pSOPInstanceUID;
            ReferencedFrameNumber = FrameNo;
        }

        /// <summary>
        /// Builds a new item object. The frame number is added only when it is non-empty, so the
        /// two-argument constructor yields an item with just the two UIDs.
        /// </summary>
        public rzdcxLib.DCXOBJ GetMyDICOM()
        {
            rzdcxLib.DCXOBJ obj = new rzdcxLib.DCXOBJClass();
            DCXFunctions.InsertElement(obj
                                     , rzdcxLib.DICOM_TAGS_ENUM.ReferencedSOPClassUID
                                     , false, SOPClassUID);
                                     
            DCXFunctions.InsertElement(obj
                                     , rzdcxLib.DICOM_TAGS_ENUM.ReferencedSOPInstanceUID
                                     , false, SOPInstanceUID);
            if (ReferencedFrameNumber != null 
                && ReferencedFrameNumber != "")
                DCXFunctions.InsertElement(obj
                                         , rzdcxLib.DICOM_TAGS_ENUM.ReferencedFrameNumber
                                         , false, ReferencedFrameNumber);

            return obj;
        }

    }
}
