/*
 * Builds a user-facing error message from a numeric device status code.
 */
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Windows;

namespace PDF_View_2.LD700
{
    internal static class ErrorId
    {
        public static string ErrorIdToMessage(int status)
        {
            string msg = string.Empty;

            if (status == 1)
            {
                msg += Properties.Resources.ErrorIdNoDevice;
            }

            // Always appended: status 1 yields the no-device text plus "(1)"; status 5 yields only
            // "(5)".
            msg += string.Format("({0})", status);

            return msg;
        }
    }
}
