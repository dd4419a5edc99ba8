/*
 * ILoggerProvider that writes lines from its SimpleFileLogger instances into one text file,
 * optionally rolled by day, month or year. The constructor creates the directory and opens the
 * first file. Each WriteLine recomputes the target path from the local clock and swaps the writer
 * when the path changes, so rolling happens on the first write after a period boundary. One lock
 * guards the writer and current path, and every line is flushed at once. ShouldLog combines a
 * minimum level with a category predicate.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace AgentApp.Core
{
    public sealed class SimpleFileLoggerProvider : ILoggerProvider
    {
        private readonly string basePath;                // t-log.txt
        private readonly LogLevel minLevel;
        private readonly Func<string, bool> categoryFilter;

        // NEW: ค่าหมุนไฟล์
        private readonly RollingInterval rollingInterval;

        private StreamWriter? writer;
        private string? currentFilePath;
        private readonly object sync = new();

        public SimpleFileLoggerProvider(
            string path,
            LogLevel minLevel = LogLevel.Debug,
            Func<string, bool>? categoryFilter = null,
            RollingInterval rolling = RollingInterval.None)   // NEW
        {
            basePath = path;
            this.minLevel = minLevel;
            // A null filter accepts every category.
            this.categoryFilter = categoryFilter ?? (_ => true);
            rollingInterval = rolling; // NEW

            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            OpenWriter(); // NEW
        }

        public ILogger CreateLogger(string categoryName)
            => new SimpleFileLogger(this, categoryName);

        // NEW: ตัดสินใจว่าจะใช้ path ไฟล์ใดในตอนนี้
        private string GetCurrentFilePath()
        {
            if (rollingInterval == RollingInterval.None)
                return basePath;

            // แยก filename + ext
            string dir = Path.GetDirectoryName(basePath) ?? "";
            string namePath = Path.GetFileNameWithoutExtension(basePath);
            string fileExtension = Path.GetExtension(basePath);

            // Local time, not UTC, decides the period, so rollover follows the machine's clock and
            // time zone.
            var now = DateTime.Now;

            // กำหนด token ให้ตรง Serilog
            // yyyyMMdd  -> Daily
            // yyyyMM    -> Monthly
            // yyyy      -> Yearly
            string tokenDate = rollingInterval switch
            {
                RollingInterval.Daily => now.ToString("yyyyMMdd"),
                RollingInterval.Monthly => now.ToString("yyyyMM"),
                RollingInterval.Yearly => now.ToString("yyyy"),
                _ => ""
            };

            // An enum value outside the three rolling cases yields an empty token and falls back
            // to the base path.
            if (string.IsNullOrEmpty(tokenDate))
                return basePath;

            // pattern: {Base}_{Token}{Ext}
            // ex: AgentApp_20250926.log
            //     AgentApp_202509.log
            //     AgentApp_2025.log
            string combinedName = $"{namePath}_{tokenDate}{fileExtension}";
            // Trace: base logs/AgentApp.log with Monthly gives dir logs, name AgentApp, extension
            // .log, and so logs/AgentApp_<yyyyMM>.log.
            return Path.Combine(dir, combinedName);
        }

        // NEW: เปิดไฟล์ตาม currentPath (หมุน๗ถ้าต้อง)
        private void OpenWriter()
        {
            lock (sync)
            {
                var neededPath = GetCurrentFilePath();

                // ถ้าไฟล์ที่ควรจะใช้ ไม่ใช่อันที่เปิดอยู่ → ปิดเก่าและเปิดใหม่
                if (currentFilePath != neededPath)
                {
                    writer?.Dispose();
                    writer = null;
                    currentFilePath = neededPath;
                }

                if (writer == null)
                {
                    // Append keeps existing content when the process restarts or reopens a period
                    // file that already exists.
                    var fs = new FileStream(
                        currentFilePath!,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.ReadWrite); // แชร์อ่านได้ระหว่างเขียน
                    writer = new StreamWriter(fs);
                }
            }
        }

        /// <summary>
        /// Called by each logger's IsEnabled before formatting, so filtered entries do no string
        /// work; both the level and the category check must pass.
        /// </summary>
        internal bool ShouldLog(string category, LogLevel level)
            => level >= minLevel && categoryFilter(category);

        internal void WriteLine(string message)
        {
            lock (sync)
            {
                // เช็คเวลา ถ้าพาธเปลี่ยน (เช่น ขึ้นวันใหม่) ให้ OpenWriter() ซ้ำก่อนเขียน
                var wanted = GetCurrentFilePath();
                if (currentFilePath != wanted)
                {
                    // OpenWriter takes the same lock again, which is allowed because C# lock
                    // (Monitor) is reentrant on the owning thread.
                    OpenWriter();
                }

                writer?.WriteLine(message);
                // Flushing per line makes each entry visible to readers immediately, at the cost
                // of one write per call.
                writer?.Flush();
            }
        }

        /// <summary>
        /// Closes the writer but keeps currentFilePath, so a later WriteLine writes nothing unless
        /// the period path has changed and OpenWriter opens a new file.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                writer?.Dispose();
                writer = null;
            }
        }

        public enum RollingInterval
        {
            None,
            Daily,
            Monthly,
            Yearly
        }
    }
}
