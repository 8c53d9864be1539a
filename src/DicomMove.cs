namespace DICOMCommon
{
    /// <summary>
    /// Held by GlobalObjects for the retrieve service; no member of it is used here.
    /// </summary>
    public class DicomMove
    {
    }
}
