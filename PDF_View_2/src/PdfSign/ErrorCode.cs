namespace PdfSign
{
    /// <summary>
    /// Result of every SDK call and of a sign session (SignEndArgs).
    /// </summary>
    public enum ErrorCode
    {
        Success,
        AlreadyInitialized,
        DeviceUninitalized,
        DllLoadFail,
        DeviceNotFound,
        DeviceOpenFail,
        GetPackageError,
        Busy,
        FileNotFound,
        FileOpenFail,
        PdfNeedPassword,
        SaveInvalidPath,
        OutputFileConflict,
        CloseNotSaved,
        IOException,
        InvalidOperation,
        OtherError,
        // Sent by the WebSocket server (TelraRix_WS_Server) to its clients.
        InvalidParameters,
        InvalidFIle,
        OutFileOpenFail,
        // Named by the demo (WpfDemo) for an expired trial SDK; nothing returns it.
        LICENSE
    }

    public enum DeviceType
    {
        None,
        LD1000,
        LD1000F
    }
}
