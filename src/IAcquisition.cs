/*
 * Declares the contract for an image source. A caller sets write-only input and output locations
 * and patient info, assigns handler delegates, selects a source by index and drives it through
 * start, acquire and end calls.
 */
namespace DICOMIZERInterfaces
{
    /// <summary>
    /// Raised when an acquisition ends; HasImages tells whether any image came.
    /// </summary>
    public delegate void OnAcquisitionProcessEnd(bool HasImages);

    public delegate void OnAcquisitionProcessStart();

    public delegate void OnFileAcquisitionStart();

    public delegate void OnFileAcquisitionEnd();

    public delegate void OnFileAcquisitionError();

    /// <summary>
    /// A source of images for a procedure: an external program, a camera or a video device.
    /// </summary>
    public interface IAcquisition
    {
        /// <summary>
        /// Write-only, so a caller cannot read these inputs back through the interface.
        /// </summary>
        string PathToExternalExecutable { set; }

        string InputFolder { set; }

        /// <summary>
        /// Typed object, so the interface fixes no type; caller and implementation must agree on
        /// what is passed.
        /// </summary>
        object InputPatientInfo { set; }

        string OutputFolder { set; }

        object VideoStreamOutput { set; }

        /// <summary>
        /// Readable as well as settable, unlike the inputs above.
        /// </summary>
        OnAcquisitionProcessEnd OnAcquisitionProcessEndHandler { get; set; }

        OnAcquisitionProcessStart OnAcquisitionProcessStartHandler { get; set; }

        OnFileAcquisitionStart OnFileAcquisitionStartHandler { get; set; }

        OnFileAcquisitionEnd OnFileAcquisitionEndHandler { get; set; }

        OnFileAcquisitionError OnFileAcquisitionErrorHandler { get; set; }

        bool IsCamera { get; }

        int CameraResolutionX { get; }

        int CameraResolutionY { get; }

        string SourceName { get; }

        int SourcesCount { get; }

        void StartAcquisitionProcess();

        void EndAcquisitionProcess();

        void AcquireFile();

        /// <summary>
        /// Takes a short index while SetImageSource takes an int, so an int index needs a cast
        /// here.
        /// </summary>
        string GetSourceName(short SourceIndex);

        /// <summary>
        /// Failure comes back as false, with the reason in ErrorMessage.
        /// </summary>
        bool SetImageSource(int SourceIndex, out string ErrorMessage);

        void ResizeVideoWindow(int left, int top, int width, int height);

        void RemoveImage();

        void RemoveAllImages();
    }
}
