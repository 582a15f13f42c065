using System;
using System.IO;

namespace PPHttpWebSignMgr.Class
{
    /// <summary>
    /// Dump log of PPHttpWebSignMgr: timestamped lines appended to %APPDATA%\PPHttpWebSignMgr.log,
    /// written only while switched on (by the DumpLog setting of PPHttpWebSignDriver.ini).
    /// </summary>
    public static class DebugWriter
    {
        static bool m_bDebugOn = false;
        static readonly object m_lock = new object();
        static readonly string m_strLogFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PPHttpWebSignMgr.log");

        public static void DebugOn()
        {
            m_bDebugOn = true;
        }

        public static void DebugOff()
        {
            m_bDebugOn = false;
        }

        public static void WriteLog(string strMessage)
        {
            if (!m_bDebugOn)
            {
                return;
            }
            // The pen and fingerprint workers log from their own threads.
            lock (m_lock)
            {
                try
                {
                    File.AppendAllText(m_strLogFilePath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + strMessage + Environment.NewLine);
                }
                catch (IOException)
                {
                    // A log line that cannot be written must not stop the sign session.
                }
            }
        }
    }
}
