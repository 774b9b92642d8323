/*
 * One test per job of the program (see shared/SCOPE.md), each through the program's own code as the program
 * joins it: Program.Main, the main window's button, the extractor's designer-wired handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OfficeOpenXml;
using WaAutoReplyBot;
using Xunit;

namespace WASender.Tests
{
    /// <summary>
    /// Each test drives the program through its real entry points: Main, the main window's button,
    /// and the extractor's handlers. Private members are reached by name through Priv.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The background colour the material forms are expected to take on.
        /// </summary>
        private static readonly Color Dark = Color.FromArgb(30, 30, 30);

        // Program.Main on a fresh STA thread: when Main's Application.Run returns, Mono (6.8) ends that
        // thread's message loop for good, so Main can't share the Ui thread; and the long-lived Ui thread
        // must be the first to use WinForms, or loops started after Main's thread ended never run.
        // (Mono's SetCompatibleTextRenderingDefault does not throw once windows exist.) A timer on Main's thread
        // hands each newly visible form of the thread to onForm; returns the forms seen.
        private static List<Form> RunMain(string[] args, Action<Form> onForm)
        {
            // An empty action is enough to run Ui's static initializer and wait until its loop
            // exists.
            Ui.Do(() => { });
            // Filled only by timer ticks on Main's thread. The caller reads it after Join.
            var seen = new List<Form>();
            Exception error = null;
            var t = new Thread(() =>
            {
                // A WinForms timer ticks through the message loop of the thread that created it,
                // so ticks only start once Main's Application.Run pumps.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    // !InvokeRequired keeps only forms owned by this thread, skipping any left on
                    // the Ui thread. ToList takes a snapshot because onForm may close forms and
                    // change OpenForms during the loop.
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired && f.Visible && !seen.Contains(f)).ToList())
                    {
                        seen.Add(f);
                        onForm(f);
                    }
                };
                timer.Start();
                // Wrapping args in an object array makes it a single parameter. A bare string[]
                // would be taken as the params array itself.
                try { Priv.Static("Program", "Main", new object[] { args }); }
                catch (Exception e) { error = e; }
                timer.Dispose();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            Assert.True(t.Join(30000), "Main did not return");
            if (error != null) throw error;
            return seen;
        }

        internal static void PressEscape(Form f)
        {
            // Feeds an Escape key-down through the form's own key preprocessing, so the form
            // reacts as if the key were pressed, without a real keyboard.
            var m = Message.Create(f.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Escape, IntPtr.Zero);
            f.PreProcessMessage(ref m);
        }

        // Opens the main window, then the extractor through the main window's button; closes both after.
        internal static void WithExtractor(Func<WaSenderForm, SocialMediaExtractor, Task> body, int timeoutMs = 60000)
        {
            // The whole scenario runs on the UI thread, bounded by timeoutMs.
            Ui.Run(async () =>
            {
                // An empty argument list is the manual-start path.
                var main = new WaSenderForm(new string[0]);
                main.Show();
                try
                {
                    ((Button)Priv.Get(main, "socialMediaExtractorButton")).PerformClick();
                    var ex = Ui.Open<SocialMediaExtractor>();
                    Assert.NotNull(ex);
                    // The nested finally blocks close the extractor before the main window, even
                    // when body throws or an assertion fails.
                    try { await body(main, ex); }
                    finally { ex.Close(); }
                }
                finally { main.Close(); }
            }, timeoutMs);
        }

        /// <summary>
        /// These helpers reach designer fields by name: label2 holds the status text and
        /// dataGridView1 the results.
        /// </summary>
        internal static void Click(object form, string button) => ((Button)Priv.Get(form, button)).PerformClick();
        internal static string Status(SocialMediaExtractor ex) => ((Label)Priv.Get(ex, "label2")).Text;
        internal static DataGridView Grid(SocialMediaExtractor ex) => (DataGridView)Priv.Get(ex, "dataGridView1");

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ManualStart_AcceptOpensMainWindow_EscapeEndsWithoutIt(bool accept)
        {
            // Accepting clicks the notice's AcceptButton and declining presses Escape. Any other
            // form, that is the main window, is closed so Main's loop can end.
            var seen = RunMain(new string[0], f =>
            {
                if (f is ConsentNotice && accept) ((Button)f.AcceptButton).PerformClick();
                else if (f is ConsentNotice) PressEscape(f);
                else f.Close();
            });
            // The notice must be the first form to become visible, and the main window must appear
            // only after accepting.
            Assert.IsType<ConsentNotice>(seen.First());
            Assert.Equal(accept, seen.Any(f => f is WaSenderForm));
        }

        [Fact]
        public void ScheduledStart_SkipsNoticeAndPassesTheOneId()
        {
            string[] launchArgs = null;
            var seen = RunMain(new[] { "--scheduled-launch", "abc" }, f =>
            {
                // The scheduled id is expected to reach the main window's LaunchArgs as the only
                // element.
                if (f is WaSenderForm w) launchArgs = w.LaunchArgs;
                f.Close();
            });
            Assert.DoesNotContain(seen, f => f is ConsentNotice);
            Assert.Equal(new[] { "abc" }, launchArgs);
        }

        [Fact]
        public void ProcessLogger_AppendsRecords_DropsRepeatWithin5s_RotatesAt5MB()
        {
            // LogPath is read as a static member. The rotated file is expected beside it under a
            // fixed name.
            string log = (string)Priv.Get(Priv.Type("ProcessLogger"), null, "LogPath");
            string prev = Path.Combine(Path.GetDirectoryName(log), "desktop_debug_prev.log");
            // Existing log files are backed up and written back in finally, so the test leaves
            // earlier logs as they were.
            var saved = new[] { log, prev }.Where(File.Exists).ToDictionary(p => p, File.ReadAllBytes);
            Action<string> info = msg => Priv.Static("ProcessLogger", "Info", "Tests", "Probe", msg, null);
            // A fresh id keeps these messages apart from lines written by other runs.
            string id = Guid.NewGuid().ToString("N");
            try
            {
                foreach (var p in saved.Keys) File.Delete(p);
                info("a" + id);
                // Repeating the same message right away is expected to be dropped. Only the first
                // and third calls should give lines, each starting with the record tag.
                info("a" + id);
                info("b" + id);
                string[] lines = File.ReadAllLines(log);
                Assert.Equal(2, lines.Length);
                Assert.All(lines, l => Assert.StartsWith("WSPL1|", l));
                Assert.NotEqual(lines[0], lines[1]);

                // Appending 5 × 1024 × 1024 = 5,242,880 characters pushes the file past the size
                // limit. The next Info call is expected to move the whole file to prev and start a
                // new log holding one line.
                File.AppendAllText(log, new string('x', 5 * 1024 * 1024) + Environment.NewLine);
                string[] full = File.ReadAllLines(log);
                info("c" + id);
                Assert.Equal(full, File.ReadAllLines(prev));
                Assert.Single(File.ReadAllLines(log));
            }
            finally
            {
                File.Delete(log);
                File.Delete(prev);
                foreach (var kv in saved) File.WriteAllBytes(kv.Key, kv.Value);
            }
        }

        [Fact]
        public void WriteDebugLog_AppendsTimestampedAreaLine()
        {
            // A Guid in "N" form is plain hex, so msg can go straight into the regex below without
            // escaping.
            string msg = "probe " + Guid.NewGuid().ToString("N");
            Priv.Static("Config", "WriteDebugLog", "Tests", msg);
            string path = (string)Priv.Get(Priv.Type("Config"), null, "DebugLogPath");
            string line = File.ReadAllLines(path).Single(l => l.Contains(msg));
            // Expected shape: date, time with milliseconds, the area in brackets, then the
            // message, and nothing after it.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[Tests\] " + msg + "$", line);
        }

        [Fact]
        public void PendingHelperDll_ReplacesTheAppFolderCopy()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string pendingDir = Path.Combine(appDir, "PendingHelperDlls");
            // A one-byte helper sits in the app folder and a three-byte copy waits in the pending
            // folder. After the call the target must hold the new bytes and the pending folder
            // must be empty.
            string target = Path.Combine(appDir, "T9Helper.dll");
            Directory.CreateDirectory(pendingDir);
            File.WriteAllBytes(target, new byte[] { 0 });
            File.WriteAllBytes(Path.Combine(pendingDir, "T9Helper.dll"), new byte[] { 1, 2, 3 });
            try
            {
                // The single null slot receives the out message, which Invoke writes back into
                // args.
                var args = new object[] { null };
                Assert.True((bool)Priv.Static("Config", "ApplyPendingHelperDllUpdates", args));
                Assert.Equal("Applied 1 pending helper DLL update(s).", args[0]);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));
                Assert.Empty(Directory.GetFiles(pendingDir));
            }
            finally
            {
                // Cleanup runs even when an assertion fails, so later runs start with no pending
                // folder.
                Directory.Delete(pendingDir, true);
                File.Delete(target);
            }
        }

        [Fact]
        public void MainWindow_OpensTheExtractor()
        {
            WithExtractor((main, ex) =>
            {
                Assert.True(ex.Visible);
                // The extractor must keep a reference to the very window that opened it.
                Assert.Same(main, Priv.Get(ex, "waSenderForm"));
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void LocationBox_ShowsTheCountryPrefixInMobileBox()
        {
            WithExtractor((main, ex) =>
            {
                ((ComboBox)Priv.Get(ex, "materialComboBox2")).SelectedItem = "United Arab Emirates";
                Assert.Equal("+971", ((TextBox)Priv.Get(ex, "textBox2")).Text);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void Start_WithoutKeywordOrCountry_AsksForThem()
        {
            WithExtractor((main, ex) =>
            {
                // materialButton1 starts a run. The keyword is checked first; once it is filled,
                // the location is reported next.
                Click(ex, "materialButton1");
                Assert.Equal("Keyword is required.", Status(ex));
                ((TextBox)Priv.Get(ex, "textBox1")).Text = "bakery";
                Click(ex, "materialButton1");
                Assert.Equal("Location is required.", Status(ex));
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void Export_WritesTheGridToTheChosenXlsx()
        {
            string path = Path.Combine(Path.GetTempPath(), "t9_export_" + Guid.NewGuid().ToString("N") + ".xlsx");
            string saved = null;
            WithExtractor((main, ex) =>
            {
                // Columns are number, title, email, mobile and URL; the second row has a blank
                // email.
                Grid(ex).Rows.Add(1, "Crumbs & Co", "crumbs@gmail.com", "+971504127789", "https://www.facebook.com/crumbs");
                Grid(ex).Rows.Add(2, "Golden Oven", "", "+971567341180", "https://www.facebook.com/goldenoven");
                ((SaveFileDialog)Priv.Get(ex, "savesampleExceldialog")).FileName = path;
                // Mono's save dialog and message box are forms: accept the one, note and close the other.
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                    {
                        // The dialog types are matched by type name only.
                        if (f.GetType().Name == "DialogForm") f.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
                        // The message box caption is kept so it can be compared with
                        // Strings.Export.
                        if (f.GetType().Name == "MessageBoxForm") { saved = f.Text; f.Close(); }
                    }
                };
                timer.Start();
                try { Click(ex, "materialButton3"); }
                finally { timer.Dispose(); }
                return Task.CompletedTask;
            });
            try
            {
                // The sheet must have a header plus two rows, with the header texts shown and the
                // first data row copied cell by cell. A number 1 reads back as the text "1".
                Assert.Equal(Strings.Export, saved);
                using (var package = new ExcelPackage(new FileInfo(path)))
                {
                    var sheet = package.Workbook.Worksheets["Results"];
                    Assert.Equal(3, sheet.Dimension.End.Row);
                    Assert.Equal(new[] { "#", "Title", "Email Id", "Mobile Number", "URL" }, Enumerable.Range(1, 5).Select(c => sheet.Cells[1, c].Text));
                    Assert.Equal(new[] { "1", "Crumbs & Co", "crumbs@gmail.com", "+971504127789", "https://www.facebook.com/crumbs" }, Enumerable.Range(1, 5).Select(c => sheet.Cells[2, c].Text));
                    Assert.Equal("Golden Oven", sheet.Cells[3, 2].Text);
                }
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Import_HandsTheGridsNumbersToTheMainWindow()
        {
            WithExtractor((main, ex) =>
            {
                // Four rows hold a repeated mobile and a blank one. The main window should receive
                // only the two distinct numbers, in first-seen order.
                foreach (string mobile in new[] { "+971504127789", "", "+971504127789", "+971567341180" })
                    Grid(ex).Rows.Add(1, "t", "", mobile, "https://www.facebook.com/x");
                var link = (LinkLabel)Priv.Get(ex, "linkLabel1");
                // LinkLabel has no PerformClick, so OnLinkClicked is called to raise LinkClicked
                // for the first link.
                Priv.Call(link, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(link.Links[0]));
                Assert.Equal(new[] { "+971504127789", "+971567341180" }, ((TextBox)Priv.Get(main, "importedNumbersBox")).Lines);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void HelpPicture_HoverShowsItsBalloonTip()
        {
            WithExtractor((main, ex) =>
            {
                Priv.Call(Priv.Get(ex, "pictureBox2"), "OnMouseHover", EventArgs.Empty);
                // m_ttip wraps the ToolTip in its _toolTip field.
                var tip = (ToolTip)Priv.Get(Priv.Get(ex, "m_ttip"), "_toolTip");
                Assert.True(tip.IsBalloon);
                Assert.Equal(Strings.Mobile, tip.ToolTipTitle);
                string text = "To grab mobile numbers." + Environment.NewLine + "Add your country code only, e.g. 971" + Environment.NewLine + "Keep each country code in one line";
                // The balloon text is read from Mono's private tooltip window. It is three lines
                // joined with Environment.NewLine.
                Assert.Equal(text, ((Control)Priv.Get(tip, "tooltip_window")).Text); // Mono's balloon window
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void MaterialForms_GetDarkStyling_AndPopOpClosesOnEscape()
        {
            Ui.Run(async () =>
            {
                var form = new MyMaterialForm();
                form.Show();
                try
                {
                    // Styling may apply after Show, so the test polls up to 3 s. A control added
                    // later must take the dark colour at once, even if it set its own.
                    Assert.True(await Ui.Until(() => form.BackColor == Dark, 3000));
                    var added = new Label { BackColor = Color.Red };
                    form.Controls.Add(added);
                    Assert.Equal(Dark, added.BackColor);
                }
                finally { form.Close(); }

                // After Escape the non-modal pop-up is expected to close, and closing disposes it.
                var popOp = new MyMaterialPopOp();
                popOp.Show();
                PressEscape(popOp);
                Assert.True(await Ui.Until(() => popOp.IsDisposed, 3000));
            });
        }
    }
}
