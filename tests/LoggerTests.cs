/*
 * Checks Logger's filter with no level set: a LL_SUB_FUNC line reaches a per-name log file, and a
 * LL_TRACE_LOG line creates no file at all.
 */
using System;
using System.Globalization;
using System.IO;
using PDF_View_2;
using Xunit;

namespace PPLD1000Sign.Tests
{
    public class LoggerTests
    {
        // Where Logger writes: the PdfSdk folder under local application data, one file a day.
        private static string LogFile(string name)
        {
            // The file name is the given name followed by today's yyyyMMdd date, so a name made
            // unique per run points to a file that only this test writes.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\PenPower\PdfSdk\"
                + name + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";
        }

        [Fact]
        public void WithoutASetLevel_SubFuncLinesAreWrittenAndTraceLinesAreNot()
        {
            // Both later assertions assume this default level, since a trace line would be written
            // under a more verbose level.
            Assert.Equal(LOG_LEVEL.LL_SUB_FUNC, Logger.GetLogLevel());

            // Fresh GUID suffixes keep these files apart from earlier runs, so the File.Exists
            // check on the skipped name cannot see a leftover file.
            string written = "written" + Guid.NewGuid().ToString("N");
            string skipped = "skipped" + Guid.NewGuid().ToString("N");
            Logger.WriteLog(written, LOG_LEVEL.LL_SUB_FUNC, "kept line");
            Logger.WriteLog(skipped, LOG_LEVEL.LL_TRACE_LOG, "trace line");

            Assert.Contains("(LL_SUB_FUNC) kept line", File.ReadAllText(LogFile(written)));
            Assert.False(File.Exists(LogFile(skipped)));
            // Only the written file is deleted, because the skipped one is expected never to
            // exist.
            File.Delete(LogFile(written));
        }
    }
}
