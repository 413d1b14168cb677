using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Logger
{
    /// <summary>
    /// Represents a ZENDATRA Logger.
    /// </summary>
    public class ZENDATRALogger
    {
        #region Constants

        /// <summary>
        /// Past this size (10 × 1,048,576 = 10,485,760 bytes) the next write deletes the file and
        /// starts a new one.
        /// </summary>
        const long MAX_LOG_FILE_SIZE = 1048576 * 10; // 10 MB

        #endregion

        #region Global Fields

        /// <summary>
        /// Static, so every instance writes to the one path worked out on first use.
        /// </summary>
        static string mLogPath;
        /// <summary>
        /// Gates every write: an instance built without the flag never writes to the file.
        /// </summary>
        readonly bool bShowDebugInfo;
        /// <summary>
        /// One writer or reader at a time across all instances, so a delete or read never
        /// interleaves with an append.
        /// </summary>
        static readonly SemaphoreSlim fileSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Creates new instance of ZENDATRALogger
        /// </summary>
        /// <param name="showDebugInfo">If the showDebugInfo flag is set, additional debug
        /// output will be written to thre log file.</param>
        public ZENDATRALogger(bool showDebugInfo = false)
        {
            bShowDebugInfo = showDebugInfo;
        }

        #endregion

        #region Private Functions

        /// <summary>Gets the path for the log file.</summary>
        /// <returns>The path and name of the log file. e.g. "c:\logs\xxxlog.log"</returns>
        static string GetLogFileName()
        {
            if(mLogPath == null)
            {
                // Only letters and digits are kept, e.g. "MelveVo.PerfectCookie" gives
                // "MelveVoPerfectCookie.LOG"; a name with none of them falls back to
                // "PLUGINLOGGER".
                string strPluginNameOnlyAlphanumeric = Regex.Replace(PluginLog.SystemName, @"[^0-9a-zA-Z]+", "");
                if (strPluginNameOnlyAlphanumeric.Length == 0)
                    strPluginNameOnlyAlphanumeric = "PLUGINLOGGER";

                INopFileProvider fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
                mLogPath = fileProvider.MapPath(@"~\App_Data\" + strPluginNameOnlyAlphanumeric + ".LOG");
            }

            return mLogPath;
        }

        #endregion

        #region Public Functions

        /// <summary>Gets the logger for scripting debug messages, which go to the log file.</summary>
        public ZENDATRALogger ScriptingDebugLogger => this;

        /// <summary>Writes a debug message to the log file.</summary>
        public void Debug(string message) => LogMessageAsync(message).Wait();

        /// <summary>Writes a message to the log file.</summary>
        /// <remarks>The log message is prefixed with the current date time.
        /// The log file should be automatically maintained. Once it exceeds a certain size (See
        /// MAX_LOG_FILE_SIZE), the log file is emptied before adding the new log message.
        /// </remarks>
        /// <param name="message">The message to log.</param>
        /// <returns>Task</returns>
        public async Task LogMessageAsync(string message)
        {
            try
            {
                if (!bShowDebugInfo)
                    return;

                // Local time on its own line, then the message on the next.
                message = string.Format("{0} {1}{2}", DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), Environment.NewLine, message);

                await fileSemaphore.WaitAsync();
                try
                {
                    FileInfo fileInfo = new FileInfo(GetLogFileName());

                    // If the file is too big, empty it:
                    if (fileInfo.Exists && fileInfo.Length > MAX_LOG_FILE_SIZE)
                        fileInfo.Delete();

                    // Append creates the file when missing, including right after the size delete.
                    using (FileStream fs = new FileStream(fileInfo.FullName, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (StreamWriter sw = new StreamWriter(fs))
                        await sw.WriteLineAsync(message);
                }
                finally
                {
                    // Released in finally so a failed write cannot leave later writers waiting.
                    fileSemaphore.Release();
                }
            }
            catch
            {
                // Ignore.
            }
        }

        /// <summary>Allows for clearing the log file. Note that this function
        /// is blocking.</summary>
        public void ClearLogFile()
        {
            fileSemaphore.Wait();
            try
            {
                FileInfo fileInfo = new FileInfo(GetLogFileName());
                if (fileInfo.Exists)
                    fileInfo.Delete();
            }
            catch
            {
                // Ignore.
            }
            finally
            {
                fileSemaphore.Release();
            }
        }

        /// <summary>Gets the path of the log file.</summary>
        /// <returns>The path and filename to the log file.</returns>
        public string GetLogFilePath()
        {
            return GetLogFileName();
        }

        /// <summary>Reads the entire log file asynchronously.</summary>
        /// <returns>The bytes of the log file or null if the file doesn't exist.</returns>
        public async Task<byte[]> ReadAllBytesAsync()
        {
            // Returns null both when the file is missing and when reading fails.
            await fileSemaphore.WaitAsync();
            try
            {
                string logPath = GetLogFileName();

                if (!File.Exists(logPath))
                    return null;

                return await File.ReadAllBytesAsync(logPath);
            }
            catch
            {
                return null;
            }
            finally
            {
                fileSemaphore.Release();
            }
        }

        #endregion
    }
}
