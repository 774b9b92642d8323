/*
 * Start-up configuration helpers: applies helper DLL updates waiting in the PendingHelperDlls folder
 * beside the executable, and writes the plain-text debug log (one timestamped line per call).
 */
using System;
using System.IO;

namespace WASender
{
    internal static class Config
    {
        private const string PendingHelperDllFolderName = "PendingHelperDlls";
        private static readonly object _debugLogSync = new object();

        /// <summary>
        /// Folder of the debug log; the extractor's HTML snapshots go here too.
        /// </summary>
        public static string LogDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "WaSender",
                    "Logs");
            }
        }

        public static string DebugLogPath
        {
            get { return Path.Combine(LogDirectory, "debug.log"); }
        }

        /// <summary>
        /// Moves every *.dll waiting in PendingHelperDlls over the file of the same name in the
        /// application folder. Stops at the first file that can't be applied and returns false.
        /// </summary>
        public static bool ApplyPendingHelperDllUpdates(out string message)
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string pendingDir = Path.Combine(appDir, PendingHelperDllFolderName);
            if (!Directory.Exists(pendingDir))
            {
                message = "No pending helper DLL updates were waiting.";
                return true;
            }

            string[] pending = Directory.GetFiles(pendingDir, "*.dll");
            int applied = 0;
            foreach (string source in pending)
            {
                string fileName = Path.GetFileName(source);
                try
                {
                    File.Copy(source, Path.Combine(appDir, fileName), true);
                    File.Delete(source);
                    applied++;
                }
                catch (Exception ex)
                {
                    message = "Pending helper DLL " + fileName + " could not be applied (" + applied + " applied before it): " + ex.Message;
                    return false;
                }
            }

            message = applied == 0
                ? "No pending helper DLL updates were waiting."
                : "Applied " + applied + " pending helper DLL update(s).";
            return true;
        }

        /// <summary>
        /// Appends "yyyy-MM-dd HH:mm:ss.fff [area] message" to the debug log; never throws.
        /// </summary>
        public static void WriteDebugLog(string area, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + area + "] " + message + Environment.NewLine;
                lock (_debugLogSync)
                {
                    Directory.CreateDirectory(LogDirectory);
                    File.AppendAllText(DebugLogPath, line);
                }
            }
            catch
            {
                // logging must never stop the caller
            }
        }
    }
}
