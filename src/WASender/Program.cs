/*
 * Starts the desktop application and records what happens during startup. Main first attaches the
 * global exception and assembly-resolution handlers, then tries to apply pending helper DLL
 * updates. It then uses TryResolveSchedulerLaunch to decide whether a scheduler started the
 * process, skips or requires the consent dialog, and runs WaSenderForm. A scheduler launch passes
 * the form one normalized schedule id argument. ProcessLogger turns each event into a JSON record,
 * drops repeats that arrive within five seconds, rotates the file at 5 MB, and appends each record
 * as gzip-compressed Base64 under one lock. Every logging path swallows its own failures, so
 * logging never halts startup.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace WASender
{
    internal static class Program
    {
        /*
         Scheduler must start this exact application with this argument style:

         1) Preferred:
         WaSender.exe --scheduled-launch {SCHEDULE_ID}

         2) Compatible fallback (still supported):
         WaSender.exe {SCHEDULE_ID}

         Notes:
         - Windows Task Scheduler "Program/script" = full path to WaSender.exe
         - "Add arguments" = either one of the forms above
        */

        private const string ScheduledLaunchFlag = "--scheduled-launch";

        /// <summary>
        /// Windows Forms and the consent dialog need a single-threaded apartment. The handlers are
        /// attached before any other work so that failures in later steps are logged.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Log uncaught exceptions
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += new EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>(TaskScheduler_UnobservedTaskException);
            // The runtime raises AssemblyResolve only after normal probing fails. The handler only
            // logs and returns null, so the load still fails as it would without it.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            ProcessLogger.Info("Program", "Main.Start", "Application startup sequence entered.");

            // The update check runs before any form exists. A false result or an exception is only
            // logged as a warning, and startup always continues.
            try
            {
                string helperDllApplyMessage;
                if (Config.ApplyPendingHelperDllUpdates(out helperDllApplyMessage))
                {
                    ProcessLogger.Info("Program", "InternalUpdate.HelperDlls.Apply", helperDllApplyMessage);
                }
                else
                {
                    ProcessLogger.Warn(
                        "Program",
                        "InternalUpdate.HelperDlls.Apply",
                        helperDllApplyMessage);
                }
            }
            catch (Exception pendingHelperDllException)
            {
                ProcessLogger.Warn(
                    "Program",
                    "InternalUpdate.HelperDlls.Apply",
                    "Pending helper DLL apply check failed: " + pendingHelperDllException.Message);
            }

            // Both calls must happen before the first window is created, which is why they come
            // before ConsentNotice is shown.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string scheduleId;
            bool isSchedulerLaunch = TryResolveSchedulerLaunch(args, out scheduleId);
            string launchSource = isSchedulerLaunch ? "scheduler" : "manual";

            Config.WriteDebugLog("Startup", "Launch source detected: " + launchSource + (isSchedulerLaunch ? (", scheduleId=" + scheduleId) : string.Empty));
            // TryResolveSchedulerLaunch always sets scheduleId to a non-null string, so the ?? is
            // only a guard. argsCount reports "0" when args is null.
            ProcessLogger.Info("Program", "Launch.SourceDetected", "Launch source resolved.", new System.Collections.Generic.Dictionary<string, string> {
                { "launchSource", launchSource },
                { "scheduleId", scheduleId ?? string.Empty },
                { "argsCount", args == null ? "0" : args.Length.ToString() }
            });

            // Scheduler launches never see the dialog. A manual launch continues only when the
            // dialog returns OK, and any other result returns from Main without opening the main
            // window.
            try
            {
                if (isSchedulerLaunch)
                {
                    Config.WriteDebugLog("Consent", "Consent skipped for scheduler launch. scheduleId=" + scheduleId);
                    ProcessLogger.Info("Program", "Consent.Skipped", "Consent skipped for scheduler launch.", new System.Collections.Generic.Dictionary<string, string> {
                        { "scheduleId", scheduleId ?? string.Empty }
                    });
                }
                else
                {
                    Config.WriteDebugLog("Consent", "Showing startup consent notice.");
                    ProcessLogger.Info("Program", "Consent.Open", "Showing startup consent notice.");

                    using (var consentForm = new ConsentNotice())
                    {
                        if (consentForm.ShowDialog() != DialogResult.OK)
                        {
                            Config.WriteDebugLog("Consent", "Consent declined. Application closing.");
                            ProcessLogger.Warn("Program", "Consent.Declined", "Consent declined by user. Application closing.");
                            return;
                        }
                    }

                    Config.WriteDebugLog("Consent", "Consent accepted.");
                    ProcessLogger.Info("Program", "Consent.Accepted", "Consent accepted.");
                }
            }
            catch (Exception consentEx)
            {
                // If the dialog itself throws, the application exits rather than treating consent
                // as given.
                Config.WriteDebugLog("Consent", "Consent dialog failed: " + consentEx.Message);
                ProcessLogger.Critical("Program", "Consent.Failed", "Consent dialog failed during startup.", consentEx);
                return;
            }

            try
            {
                // Manual launches pass args unchanged. A scheduler launch reduces the arguments to
                // one element, for example "--scheduled-launch abc" becomes ["abc"], so both
                // accepted forms reach WaSenderForm identically.
                string[] mainArgs = args;

                if (isSchedulerLaunch)
                {
                    mainArgs = new string[] { scheduleId };
                    Config.WriteDebugLog("Startup", "Starting app in scheduler mode with normalized schedule argument.");
                    ProcessLogger.Info("Program", "Schedule.Startup.Continue", "Launching form for scheduled task execution.", new System.Collections.Generic.Dictionary<string, string> {
                        { "scheduleId", scheduleId ?? string.Empty }
                    });
                }

                Application.Run(new WaSenderForm(mainArgs));
                ProcessLogger.Info("Program", "Main.Exit", "Application main loop exited normally.");
            }
            catch (Exception runEx)
            {
                // The bare throw keeps the original stack. The exception can then also reach
                // CurrentDomain_UnhandledException, which logs it under a different event name, so
                // the repeat filter does not merge the two records.
                ProcessLogger.Critical("Program", "Main.RunFailed", "Application main loop crashed unexpectedly.", runEx);
                throw;
            }
        }

        /// <summary>
        /// While this handler is attached, Windows Forms reports UI-thread exceptions here. The
        /// user sees the message and the message loop keeps running.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            try
            {
                ProcessLogger.Critical("Program", "ThreadException", "Unhandled UI thread exception captured.", e.Exception);

                // Show error to user instead of silent failure
                MessageBox.Show(e.Exception.Message, "Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch
            {
                // ProcessLogger swallows its own errors, so this catch is reached mainly when the
                // first MessageBox.Show throws.
                MessageBox.Show("Fatal error occurred and could not be logged.", "Critical Error");
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject need not be an Exception. In that case ex is null and the record
                // carries empty exception fields.
                Exception ex = e.ExceptionObject as Exception;
                ProcessLogger.Critical("Program", "UnhandledException", "Unhandled non-UI exception captured. IsTerminating=" + e.IsTerminating, ex);
            }
            catch { }
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                // The handler only logs. It does not mark the exception as observed, so the
                // runtime's default policy for unobserved exceptions still applies.
                ProcessLogger.Error("Program", "Task.UnobservedException", "Unobserved task exception captured.", e.Exception);
            }
            catch { }
        }

        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                ProcessLogger.Warn("Program", "AssemblyResolve", "Assembly resolution failed for dependency.", null, new System.Collections.Generic.Dictionary<string, string> {
                    { "requestedAssembly", args.Name ?? string.Empty },
                    { "requestingAssembly", args.RequestingAssembly == null ? string.Empty : args.RequestingAssembly.FullName }
                });
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Accepts two shapes, and extra arguments after the second are ignored.
        /// ["--SCHEDULED-LAUNCH", " 42 "] returns true with "42", because the flag is compared
        /// case-insensitively and the id is trimmed. A single argument counts only if it parses as
        /// a Guid, so ["42"] returns false, as does ["--scheduled-launch", " "].
        /// </summary>
        private static bool TryResolveSchedulerLaunch(string[] args, out string scheduleId)
        {
            // Set before any early return, so callers get an empty string rather than null on
            // every false result.
            scheduleId = string.Empty;

            if (args == null || args.Length == 0)
            {
                return false;
            }

            // Modern form:
            // WaSender.exe --scheduled-launch {SCHEDULE_ID}
            if (args.Length >= 2 &&
                string.Equals(args[0], ScheduledLaunchFlag, StringComparison.OrdinalIgnoreCase))
            {
                string candidate = args[1];
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    scheduleId = candidate.Trim();
                    return true;
                }
            }

            // Compatible fallback:
            // WaSender.exe {SCHEDULE_ID}
            // Only accept if first arg looks like a Guid schedule id.
            if (args.Length == 1)
            {
                // A single argument that is not a Guid is treated as a manual launch. Its value
                // still reaches WaSenderForm unchanged through mainArgs.
                string candidate = args[0];
                Guid parsed;
                if (!string.IsNullOrWhiteSpace(candidate) &&
                    Guid.TryParse(candidate, out parsed))
                {
                    scheduleId = candidate.Trim();
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Static logger used by every handler in Program. All of its file access goes through _sync,
    /// and none of its public methods ever throws.
    /// </summary>
    internal static class ProcessLogger
    {
        /// <summary>
        /// Newtonsoft serializes these public fields under their own names, so renaming a field
        /// changes the JSON that readers of the log receive.
        /// </summary>
        private sealed class Entry
        {
            public string version = "WSPL1";
            public string utc;
            public string local;
            public string level;
            public string component;
            public string evt;
            public string message;
            public string exceptionType;
            public string exceptionMessage;
            public string stackTrace;
            public string machine;
            public string appVersion;
            public System.Collections.Generic.Dictionary<string, string> context;
        }

        private static readonly object _sync = new object();
        /// <summary>
        /// CommonApplicationData is machine-wide, so every user writes the same file. _sync
        /// serializes threads only within this process, not across separate processes.
        /// </summary>
        private static readonly string _baseDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "WaSender",
            "ProcessLogger");
        private static readonly string _logFilePath = System.IO.Path.Combine(_baseDir, "desktop_debug.log");
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes. The size is checked before each append, so the file
        /// can exceed the limit by at most one record.
        /// </summary>
        private static readonly long _maxBytes = 5 * 1024 * 1024; // 5 MB
        /// <summary>
        /// These two fields hold the repeat-filter state. They are read and written only inside the
        /// lock.
        /// </summary>
        private static string _lastSignature = string.Empty;
        private static DateTime _lastSignatureAtUtc = DateTime.MinValue;

        public static string LogPath { get { return _logFilePath; } }

        public static void Info(string component, string evt, string message, System.Collections.Generic.Dictionary<string, string> context = null)
        {
            Write("INFO", component, evt, message, null, context);
        }

        public static void Warn(string component, string evt, string message, Exception ex = null, System.Collections.Generic.Dictionary<string, string> context = null)
        {
            Write("WARNING", component, evt, message, ex, context);
        }

        public static void Error(string component, string evt, string message, Exception ex = null, System.Collections.Generic.Dictionary<string, string> context = null)
        {
            Write("ERROR", component, evt, message, ex, context);
        }

        public static void Critical(string component, string evt, string message, Exception ex = null, System.Collections.Generic.Dictionary<string, string> context = null)
        {
            Write("CRITICAL", component, evt, message, ex, context);
        }

        private static void Write(string level, string component, string evt, string message, Exception ex, System.Collections.Generic.Dictionary<string, string> context)
        {
            try
            {
                // UTC is derived from the same local reading, so both timestamps describe one
                // instant.
                DateTime localNow = DateTime.Now;
                DateTime utcNow = localNow.ToUniversalTime();

                // Every text field passes through Safe with its own cap. stackTrace uses
                // ex.ToString(), which also includes the message and any inner exceptions, capped
                // at 8000 characters.
                var entry = new Entry
                {
                    utc = utcNow.ToString("o"),
                    local = localNow.ToString("o"),
                    level = level ?? "INFO",
                    component = Safe(component, 120),
                    evt = Safe(evt, 120),
                    message = Safe(message, 400),
                    exceptionType = ex == null ? string.Empty : Safe(ex.GetType().FullName, 200),
                    exceptionMessage = ex == null ? string.Empty : Safe(ex.Message, 1200),
                    stackTrace = ex == null ? string.Empty : Safe(ex.ToString(), 8000),
                    machine = Safe(Environment.MachineName, 120),
                    appVersion = Safe(GetAppVersion(), 50),
                    context = SanitizeContext(context)
                };

                // Serialization happens outside the lock. Only the repeat check and the file work
                // are serialized.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(entry, Newtonsoft.Json.Formatting.None);
                // The signature leaves out context and stack trace, so two events that differ only
                // in context count as repeats.
                string sig = level + "|" + entry.component + "|" + entry.evt + "|" + entry.message + "|" + entry.exceptionType + "|" + entry.exceptionMessage;

                lock (_sync)
                {
                    DateTime now = DateTime.UtcNow;
                    // The timestamp is updated only when a record is written. A warning repeated
                    // every 2 seconds is written at 0 s, dropped at 2 s and 4 s, and written again
                    // at 6 s.
                    if (string.Equals(_lastSignature, sig, StringComparison.Ordinal) && (now - _lastSignatureAtUtc).TotalSeconds < 5)
                    {
                        return;
                    }

                    _lastSignature = sig;
                    _lastSignatureAtUtc = now;

                    // If the directory cannot be created, the outer catch discards the record, but
                    // the signature has already been stored.
                    EnsureDirectory();
                    RotateIfNeeded_NoThrow();

                    string encoded = Encode(json);
                    // Base64 output contains no line breaks, so each record stays on exactly one
                    // line after the fixed prefix.
                    System.IO.File.AppendAllText(_logFilePath, "WSPL1|" + encoded + Environment.NewLine,
                        System.Text.Encoding.UTF8);
                }
            }
            catch
            {
                // intentionally swallow all logging errors
            }
        }

        /// <summary>
        /// Null or empty input becomes empty. CR and LF become spaces, the result is trimmed, and
        /// it is then cut to maxLen. For example, " a\r\nb " becomes "a  b".
        /// </summary>
        private static string Safe(string value, int maxLen)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            string normalized = value.Replace("\r", " ").Replace("\n", " ").Trim();
            if (normalized.Length > maxLen) return normalized.Substring(0, maxLen);
            return normalized;
        }

        private static System.Collections.Generic.Dictionary<string, string> SanitizeContext(System.Collections.Generic.Dictionary<string, string> context)
        {
            // The ignore-case comparer means keys that differ only in case collapse into one
            // entry, and the last one wins.
            var dict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (context == null) return dict;

            foreach (var kv in context)
            {
                string key = Safe(kv.Key, 80);
                if (string.IsNullOrWhiteSpace(key)) continue;

                // The match is on a substring, so keys such as "messageId" or "bodyLength" are
                // redacted too.
                if (key.IndexOf("message", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    key.IndexOf("body", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    key.IndexOf("caption", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    dict[key] = "[REDACTED]";
                }
                else
                {
                    dict[key] = Safe(kv.Value, 300);
                }
            }

            return dict;
        }

        private static string GetAppVersion()
        {
            try
            {
                // Reports the executing assembly's version. Any failure yields "unknown" so that
                // building the record never stops.
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch
            {
                return "unknown";
            }
        }

        private static void EnsureDirectory()
        {
            if (!System.IO.Directory.Exists(_baseDir)) System.IO.Directory.CreateDirectory(_baseDir);
        }

        /// <summary>
        /// Keeps at most one previous file. If the delete fails, Move throws and is swallowed, and
        /// appending continues to the current file.
        /// </summary>
        private static void RotateIfNeeded_NoThrow()
        {
            try
            {
                if (!System.IO.File.Exists(_logFilePath)) return;
                var fi = new System.IO.FileInfo(_logFilePath);
                if (fi.Length < _maxBytes) return;

                string rotated = System.IO.Path.Combine(_baseDir, "desktop_debug_prev.log");
                try
                {
                    if (System.IO.File.Exists(rotated)) System.IO.File.Delete(rotated);
                }
                catch { }

                System.IO.File.Move(_logFilePath, rotated);
            }
            catch
            {
                // no-op
            }
        }

        /// <summary>
        /// Readers reverse these steps: strip the prefix, decode the Base64, gunzip, then read the
        /// bytes as UTF-8 JSON.
        /// </summary>
        private static string Encode(string plainJson)
        {
            byte[] input = System.Text.Encoding.UTF8.GetBytes(plainJson);
            using (var ms = new System.IO.MemoryStream())
            {
                // leaveOpen keeps ms usable after gzip is disposed. Disposing gzip before ToArray
                // flushes the final compressed block and footer.
                using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
                {
                    gz.Write(input, 0, input.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
