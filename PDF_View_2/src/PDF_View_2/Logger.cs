/*
 * Appends timestamped lines to text files, one per name and day, under the user's local
 * application data folder, and keeps a numeric log level in a current-user registry value.
 * WriteLog asks IsNeedWritelog, which loads the level through GetLogLevel once and caches it in
 * _log_level. Lines whose level number is above the cached one are dropped. WriteLevel checks a
 * new level, stores it and updates the cache at once. IsLogLevelSet reports whether a valid DWORD
 * level is stored. Every writer in the process shares one lock around the file append.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace PDF_View_2
{
    public class Logger
    {
        private const string LOGPATH = @"\PenPower\PdfSdk\";                 //系統暫存日誌存寫目錄名稱
        private const string SUBKEY_PATH = @"SOFTWARE\SollaNo\PdfSdk";

        /// <summary>
        /// One static lock for the whole process, so concurrent WriteLog calls are serialized
        /// whatever file name they use; other processes appending the same file are not covered by
        /// it.
        /// </summary>
        private static readonly object m_sLockFlag = new Object();          //lock 標記
        /// <summary>
        /// A value of 0 means the level has not been read yet. Once it is set, only WriteLevel in
        /// this process changes it, so a registry edit made elsewhere is not picked up while the
        /// process runs.
        /// </summary>
        private static int _log_level = 0;

        /// <summary>
        /// 寫入系統暫存日誌
        /// </summary>
        /// <param name="FileName">檔案名稱</param>
        /// <param name="llLogLevel">日誌等級</param>
        /// <param name="LogStr">輸入字串</param>
        public static void WriteLog(string FileName, LOG_LEVEL llLogLevel, string LogStr)
        {
            if (true == IsNeedWritelog(llLogLevel))
            {
                // Example: FileName "WebSocket" has no extension, so the file becomes WebSocket +
                // yyyyMMdd + ".log". A name like "a.txt" gives a + yyyyMMdd + ".txt", so each name
                // starts a new file every day.
                string extension = Path.GetExtension(FileName);         //取得檔案副檔名
                if (string.IsNullOrEmpty(extension))
                    extension = ".log";

                string outputFileName = Path.GetFileNameWithoutExtension(FileName); //取得檔案名(去除副檔名)

                //日誌存寫路徑
                string logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + LOGPATH;

                string date = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);   //目前日期yyyyMMdd

                //寫日誌檔的目錄名稱: C:\Users\Administrator\AppData\Local\SollaNo\PdfSdk\PdfSignClientyyyymmdd.log

                string FileName_log = logPath + outputFileName + date + extension;

                // CreateDirectory also creates any missing parent folders.
                if (false == System.IO.Directory.Exists(logPath))   //判斷目錄是否存在..否:則新建一目錄
                {
                    System.IO.Directory.CreateDirectory(logPath);
                }

                lock (m_sLockFlag)   //lock object critical section 確保程式執行緒安全
                {
                    try
                    {
                        // AppendText creates the file when it is absent and otherwise appends to
                        // its end.
                        using (StreamWriter sw = File.AppendText(FileName_log))   //附加文字到檔案尾端
                        {
                            string strLogLevel = "(str)";                //日誌等級代號
                            // Enum ToString gives the member name, so the tag reads, for example,
                            // (LL_TRACE_LOG) rather than (6).
                            strLogLevel = strLogLevel.Replace("str", llLogLevel.ToString());    //替換為日誌等級

                            date = DateTime.Now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);  //目前日期yyyy/MM/dd
                            // The finished line looks like "[yyyy/MM/dd HH:mm:ss:fff] (LL_ERROR)
                            // text", with 24-hour time and milliseconds.
                            string logTime = "[" + date + " " + DateTime.Now.ToString("HH:mm:ss:fff", CultureInfo.InvariantCulture) + "]"; //時間

                            sw.WriteLine("{0} {1} {2}", logTime, strLogLevel, LogStr);

                            sw.Flush();   //清除目前緩衝區,將緩衝區資料寫入檔案中,為目前編碼檔之相關緩衝區進行，並清除緩衝區 

                            sw.Close();   //關閉物件(關閉流:釋出流所佔用資源)
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures inside the append are printed to the console and swallowed, so
                        // the caller does not see them.
                        Console.WriteLine(ex);
                    }
                }
            }
        }

        /// <summary>
        /// 取得日誌等級
        /// </summary>
        /// <param name="iLevel">日誌層級</param>
        /// <returns>判斷結果</returns>
        private static bool IsNeedWritelog(LOG_LEVEL iLevel)
        {
            // GetLogLevel never returns 0, so this load runs only on the first call.
            if (_log_level == 0)
            {
                _log_level = (int)GetLogLevel();
            }

            // A lower number means more severe. Example: a cached 2 (the default) lets
            // LL_SERIOUS_ERROR (1) and LL_SUB_FUNC (2) through but drops LL_ERROR (3). A cached 6
            // lets every level through.
            if ((int)iLevel > _log_level)
                return false;

            return true;
        }

        public static LOG_LEVEL GetLogLevel()
        {
            int LogLevel = 0;

            try
            {
                // A missing key, a missing value or a non-DWORD value all leave LogLevel at 0,
                // which becomes the default below. Registry exceptions are swallowed and handled
                // the same way.
                RegistryKey key = Registry.CurrentUser.OpenSubKey(SUBKEY_PATH);
                if (key != null)
                {
                    object objData = key.GetValue("LogLevel");
                    if (objData != null)
                    {
                        if (key.GetValueKind("LogLevel") != RegistryValueKind.DWord)
                        {
                            LogLevel = 0;
                        }
                        else
                        {
                            LogLevel = Convert.ToInt32(objData);
                        }
                    }
                    else
                    {
                        LogLevel = 0;
                    }

                    key.Close();
                    key.Dispose();
                }
            }
            catch
            {

            }

            // Example: a stored 0 or an absent value gives 2, a stored 9 is outside 1..6 and also
            // gives 2, and a stored 4 gives LL_MAIN_FUNC.
            LogLevel = (LogLevel == 0) ? 2 : LogLevel;
            if (LogLevel > (int)LOG_LEVEL.LL_TRACE_LOG || LogLevel < (int)LOG_LEVEL.LL_SERIOUS_ERROR)
            {
                LogLevel = 2;
            }

            return (LOG_LEVEL)LogLevel;
        }

        public static bool WriteLevel(LOG_LEVEL level)
        {
            int logLevel = (int)level;
            // Anything outside 1..6 is rejected without touching the registry or the cache.
            if (logLevel > (int)LOG_LEVEL.LL_TRACE_LOG || logLevel < (int)LOG_LEVEL.LL_SERIOUS_ERROR)
            {
                return false;
            }

            try
            {
                // The key is opened writable. SetValue with an int stores a DWORD, so both
                // branches write the kind that GetLogLevel accepts.
                RegistryKey key = Registry.CurrentUser.OpenSubKey(SUBKEY_PATH, true);
                if (key != null)
                {
                    key.SetValue("LogLevel", logLevel);
                    key.Close();
                    key.Dispose();
                }
                else
                {
                    // When the key is absent it is created, parents included, and the value is
                    // written to it.
                    key = Registry.CurrentUser.CreateSubKey(SUBKEY_PATH, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (key != null)
                    {
                        key.SetValue("LogLevel", logLevel, RegistryValueKind.DWord);
                        key.Close();
                        key.Dispose();
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            // The cache is updated only after a successful write, so the next WriteLog in this
            // process uses the new level without rereading the registry.
            _log_level = logLevel;

            return true;
        }

        public static bool IsLogLevelSet()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(SUBKEY_PATH, true);
                if (key != null)
                {
                    object obj = key.GetValue("LogLevel");
                    if (obj != null)
                    {
                        // The result is true only for a DWORD that holds a defined LOG_LEVEL
                        // number. For example, 2 or 6 counts, while 0 or 7 does not.
                        if (key.GetValueKind("LogLevel") == RegistryValueKind.DWord)
                        {
                            int logLevel = Convert.ToInt32(obj);
                            if (Enum.IsDefined(typeof(LOG_LEVEL), logLevel))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return false;
        }
    }

    /// <summary>
    /// A line is written when its level is at most the configured one (default LL_SUB_FUNC);
    /// the settings window's trace log switch writes LL_TRACE_LOG or LL_SUB_FUNC.
    /// </summary>
    public enum LOG_LEVEL
    {
        LL_SERIOUS_ERROR = 1,
        LL_ERROR = 3,
        LL_MAIN_FUNC = 4,
        /// <summary>
        /// The numbers, not the declaration order, decide filtering. LL_SUB_FUNC (2) sits between 1
        /// and 3, so under the default level it is written and LL_ERROR is not.
        /// </summary>
        LL_SUB_FUNC = 2,
        LL_NORMAL_LOG = 5,
        LL_TRACE_LOG = 6
    }
}
