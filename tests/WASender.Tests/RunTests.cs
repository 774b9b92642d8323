/*
 * Jobs 7 and 8 end to end: a search run and Stop, started with the extractor's own Start button, through the
 * WebView2 stand-in (headless chromium) against the local web replacement stubs/SearchSite (scripts/run.sh test
 * starts it and points the browser at it).
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace WASender.Tests
{
    public class RunTests
    {
        // bakery / United Arab Emirates / facebook (the default site), one second between pages.
        private static void Start(SocialMediaExtractor ex)
        {
            ((TextBox)Priv.Get(ex, "textBox1")).Text = "bakery";
            ((ComboBox)Priv.Get(ex, "materialComboBox2")).SelectedItem = "United Arab Emirates";
            ((TextBox)Priv.Get(ex, "materialTextBox23")).Text = "1";
            ((TextBox)Priv.Get(ex, "materialTextBox24")).Text = "1";
            JobTests.Click(ex, "materialButton1");
        }

        [Fact]
        public void SearchRun_FillsGridFromResultPages_EnrichesFromFoundPages_Completes()
        {
            JobTests.WithExtractor(async (main, ex) =>
            {
                Start(ex);
                Assert.True(await Ui.Until(() => JobTests.Status(ex).StartsWith("Completed:"), 360000), JobTests.Status(ex));
                Assert.Matches(@"^Completed: \d+ results found, [1-9]\d* enriched\.$", JobTests.Status(ex));
                var rows = JobTests.Grid(ex).Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value as string).ToArray()).ToList();
                Assert.True(rows.Count >= 10, rows.Count + " rows");
                // Contacts that only the pages themselves carry: a tel: link, and a mailto: link with the
                // phone in a paragraph the result snippet cuts off (stubs/SearchSite/pages.json).
                Assert.Equal("+971503349072", rows.Single(r => r[4] == "https://www.facebook.com/alainfreshbread")[3]);
                Assert.Equal(new[] { "alnakheel.bakery@hotmail.com", "+971553182046" }, rows.Single(r => r[4] == "https://www.facebook.com/alnakheelbakery").Skip(2).Take(2));
            }, 420000);
        }

        [Fact]
        public void Stop_EndsTheRunAndKeepsTheRows()
        {
            JobTests.WithExtractor(async (main, ex) =>
            {
                Start(ex);
                var grid = JobTests.Grid(ex);
                Assert.True(await Ui.Until(() => grid.RowCount > 0, 120000), JobTests.Status(ex));
                JobTests.Click(ex, "materialButton2");
                await Task.Delay(1000);
                int rows = grid.RowCount, navigations = 0;
                ((WebView2)Priv.Get(ex, "webBrowser1")).CoreWebView2.NavigationStarting += (s, e) => navigations++;
                await Task.Delay(8000);
                Assert.Equal(0, navigations);
                Assert.Equal(rows, grid.RowCount);
                Assert.Equal("Stopped: " + rows + " results found.", JobTests.Status(ex));
            }, 180000);
        }
    }
}
