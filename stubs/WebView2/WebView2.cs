/*
 * Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms / .Core): Edge's WebView2
 * runtime does not exist on Linux, so this drives Debian's headless chromium through chromedriver
 * (Selenium.WebDriver 3.141.0). Only the members the program calls. Extra chromium arguments come from
 * WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS, as with the real runtime. The control itself just shows the URL.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using OpenQA.Selenium.Chrome;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Task _init;

        public CoreWebView2 CoreWebView2 { get; private set; }

        // Starts chromium once, off the UI thread; later calls get the same task.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            return _init ?? (_init = InitAsync());
        }

        private async Task InitAsync()
        {
            var core = new CoreWebView2(this, SynchronizationContext.Current ?? new SynchronizationContext());
            await Task.Run(() => core.Start());
            CoreWebView2 = core;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
    }

    public class CoreWebView2
    {
        private readonly Control _owner;
        private readonly SynchronizationContext _ui;
        private readonly object _gate = new object();   // one page load or script at a time
        private ChromeDriver _driver;
        private string _profile;
        private ulong _navigationId;

        public string Source { get; internal set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal CoreWebView2(Control owner, SynchronizationContext ui)
        {
            _owner = owner;
            _ui = ui;
        }

        internal void Start()
        {
            // Selenium 3.141 under Mono needs chromedriver's folder and file name given explicitly.
            var driverPath = Which("chromedriver");
            var service = ChromeDriverService.CreateDefaultService(Path.GetDirectoryName(driverPath), Path.GetFileName(driverPath));
            service.HideCommandPromptWindow = true;
            service.SuppressInitialDiagnosticInformation = true;
            _profile = Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N"));
            var options = new ChromeOptions { BinaryLocation = Which("chromium") };
            options.AddArguments("--headless", "--no-sandbox", "--disable-gpu", "--disable-background-networking",
                "--disable-component-update", "--disable-sync", "--no-first-run", "--user-data-dir=" + _profile);
            // Split on blanks outside quotes, so --x="a b, c" stays one argument; the quotes are dropped.
            var extra = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "";
            foreach (Match m in Regex.Matches(extra, "(?:[^\\s\"]+|\"[^\"]*\")+"))
                options.AddArgument(m.Value.Replace("\"", ""));
            _driver = new ChromeDriver(service, options, TimeSpan.FromSeconds(90));
            _driver.Manage().Timeouts().PageLoad = TimeSpan.FromSeconds(60);
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        }

        private static string Which(string name)
        {
            return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists) ?? Path.Combine("/usr/bin", name);
        }

        // Like WebView2, returns at once: NavigationStarting is raised later on the UI thread (Cancel
        // stops it there), the page loads off the UI thread, then NavigationCompleted is raised.
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = ++_navigationId };
            _ui.Post(_ =>
            {
                NavigationStarting?.Invoke(this, starting);
                if (!starting.Cancel)
                    Task.Run(() => Load(uri, starting.NavigationId));
            }, null);
        }

        private void Load(string uri, ulong navigationId)
        {
            bool ok;
            lock (_gate)
            {
                try
                {
                    _driver.Navigate().GoToUrl(uri);
                    Source = _driver.Url;
                    // chromedriver reports the requested URL for an error page; the document knows better.
                    ok = !((string)_driver.ExecuteScript("return document.URL;")).StartsWith("chrome-error://");
                }
                catch (Exception)
                {
                    Source = uri;
                    ok = false;
                }
            }
            var completed = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok, NavigationId = navigationId };
            _ui.Post(_ =>
            {
                NavigationCompleted?.Invoke(this, completed);
                _owner.Invalidate();
            }, null);
        }

        // The result comes back JSON-encoded like WebView2's: strings quoted, undefined and thrown errors as null.
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.Run(() =>
            {
                lock (_gate)
                    return JsonConvert.SerializeObject(_driver.ExecuteScript(
                        "try { return eval(arguments[0]); } catch (e) { return null; }", javaScript));
            });
        }

        private void OnProcessExit(object sender, EventArgs e)
        {
            Close();
        }

        // Quits chromium and chromedriver and removes the temporary profile.
        internal void Close()
        {
            var driver = Interlocked.Exchange(ref _driver, null);
            if (driver == null)
                return;
            AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
            try { driver.Quit(); } catch (Exception) { }
            try { Directory.Delete(_profile, true); } catch (Exception) { }
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
        public ulong NavigationId { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public ulong NavigationId { get; internal set; }
    }
}
