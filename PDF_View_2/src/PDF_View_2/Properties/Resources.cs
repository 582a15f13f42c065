namespace PDF_View_2.Properties
{
    /// <summary>
    /// The texts of the Sign PDF app and its sign window. A literal \n becomes a line break in the
    /// status line.
    /// </summary>
    internal static class Resources
    {
        internal static string WinTitle => "Sign PDF";
        internal static string MsgStatus => "Status: ";
        internal static string MsgReady => "Ready. Please choose a PDF file.";
        internal static string MsgClickStart => "Please click [Sign] to start.";
        internal static string MsgSigning => "Please sign on the sign pad.\nClick [Close] on the sign pad to finish.";
        internal static string MsgAborted => "Signing aborted.";
        internal static string MsgFinished => "The signed PDF is saved.";
        internal static string MsgFinishNotSaved => "Signing finished, no file saved.";
        internal static string MsgDisplayError => "Sign pad display error: ";
        internal static string FileFilter => "PDF Files (*.pdf)|*.pdf";
        internal static string OpenFile => "Open PDF file...";
        internal static string SaveFileTitle => "Save signed PDF file...";
        internal static string SaveExistingFileError => "This file is the target already, please choose another one.";
        internal static string ERRID_NULL_OR_EMPTY_SOURCE_PDF_FILEPATH => "Invalid source PDF file";
        internal static string ERRID_NULL_OR_EMPTY_TARGET_PDF_FILEPATH => "Invalid target PDF file";
        internal static string LD1000Initial => "Opening the PPLD1000 sign pad...";
        internal static string LD1000InitialError => "PPLD1000 sign pad error";
        internal static string LD700InitialError => "Sign pad error: ";
        internal static string ErrorIdNoDevice => ": no device found";
        internal static string ErrorIdFingerprintInitFail => "The fingerprint reader could not be opened.";
        internal static string SignHintHeading => "How to sign";
        internal static string SignHintText => "Write your signature in the box with the pen and tap [Place] to put it on the page; drag it where it belongs. Tap [Close] to finish.";
        internal static string SaveFailed => "The signed PDF could not be saved";
    }
}
