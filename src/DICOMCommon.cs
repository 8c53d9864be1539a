/*
 * Declares the shared contracts of the DICOMCommon namespace. These are callback delegates for
 * transfer progress, listener events, user prompts and archive import; enums that name security
 * roles, conversion choices and procedure states; and the interfaces that procedures, listeners
 * and DICOM-writable objects implement. Nothing here has behaviour of its own. The procedure
 * classes implement IProcedure and supply its members.
 */
using System;
using System.Collections.Generic;


namespace	DICOMCommon
{

    #region delegates

    public delegate void OnConnectionStarted();

    public delegate void OnConnectionEnded();

    public delegate void OnCloseFileSentHandler(bool Succ, string ErrMess);

    public delegate void OnStartFileSentHandler(int MaxValue);

    public delegate void OnFileSentEventHandler(bool Succ, string FilePath);

    public delegate bool ShowMessage(String MessText, string Caption, bool IsError, bool AskYesNo);


    public delegate void OnConnectionEvent(string callingTitle, string calledTitle, string callingHost);

    public delegate void OnNewFile(ArchiveItem rowInfo, string StoredFileName);

    public delegate System.ComponentModel.BindingList<ArchiveItem> GetLocalArchiveData();

    public delegate void DICOMListenerOnError(Exception ex);


    public delegate void RebuildUpdatingHook(int TotalAmount, int Proceeded);

    /// <summary>
    /// RebuildLAOnly is optional and is false when a caller omits it.
    /// </summary>
    public delegate int ImportFilesToLA(string FromFolder, bool DeleteSource, RebuildUpdatingHook updateGui, bool RebuildLAOnly = false);

    public delegate void UpdateProgressBar(int newValue);


    public delegate OverrideAction ObtainOverrideActionFromUser(string outfile);

    #endregion


    #region enums
    public enum SecurityType {StorageClient, MWLClient, Listener, SelfClient };

    public enum OverrideAction { None, Yes, YesToAll, No, Cancel }

    public enum RetriveMethod { CMove, CGet }

    internal enum Timeouts { LOOP_TIMEOUT = 1, INFINITLY = 0, DEFAULT_TIMEOUT = 180 }

    /// <summary>
    /// JPEG is pinned to 0, so Uncompressed is 1 and Automatic is 2 when stored or compared as
    /// integers.
    /// </summary>
    public enum ConversionFormat { JPEG = 0, Uncompressed, Automatic }

    public enum MediaTypes { Image, Video, PDF, TextReport }

    public enum VideoFormat { MPEG2, MPEG4 }

    public enum ReportFormat { SR, PDF }

    public enum ConversionAction { Convert, CreateDICOMDIR, ConvertAndSend }

    public enum ProcedureState { InProgress, Canceled, Completed }

    #endregion


    /// <summary>
    /// Implementers write their own attributes into the supplied rzdcxLib object, as PatientInfo
    /// and ProcedureInfo do.
    /// </summary>
    public interface IDicomizable
    {
        void ToDICOM(rzdcxLib.DCXOBJ output);
    }

    /// <summary>
    /// BasicProcedure implements every member. Its MyState setter also runs state hooks, so
    /// assigning the state has side effects beyond storing it.
    /// </summary>
    public interface IProcedure
    {
        void AddMedia(BaseMedia media);

        void AddReport(string ReportText, bool UseUnicode);

        MediaStudy PrepareStudy(ConversionParameters parameters, UpdateProgressBar pUpdateProgressBar);

        ProcedureInfo GetProcedureInfo();

        string[] GetFilesToSend();

        List<FileMedia> GetAllTakenFiles();

        FileMedia GetMediaByFilePath(string path);

        void DeleteMedia(string path);

        List<ConversionAction> AllAvailableConversionActions { get; }

        ProcedureState MyState { get; set; }

        int FilesCount { get; }     
    }

    /// <summary>
    /// Start receives the TLS choice on each call instead of reading it from stored settings.
    /// </summary>
    public interface IListener
    {
        void Start(bool UseTLS);

        void Stop();

        void AbortActiveAssociations();

        event OnConnectionStarted OnConnectionStartedEvent;

        event OnConnectionEnded OnConnectionEndedEvent;

        event OnNewFile OnNewFileEvent;

        bool IsRunning { get; }
    }
}
