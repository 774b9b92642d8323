/*
 * UI handlers of the social-media extractor form: the Location box (filled from the country map,
 * its choice shown as mobile prefixes in the read-only Mobile box), Stop, Export of the grid to
 * .xlsx, Import of the grid's mobile numbers into the main window, and the help-picture tooltips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OfficeOpenXml;
using WASender.enums;

namespace WASender
{
    public partial class SocialMediaExtractor : WaAutoReplyBot.MyMaterialForm
    {
        /// <summary>
        /// Lists the country map's names with nothing selected, so Start asks for a location until
        /// one is chosen.
        /// </summary>
        private void InitCountryDropdown()
        {
            EnsureCountryMapLoaded();
            _suppressCountryChange = true;
            try
            {
                materialComboBox2.Items.Clear();
                materialComboBox2.Items.AddRange(_countrySearchMap.Select(x => (object)x.country_name).ToArray());
                materialComboBox2.SelectedIndex = -1;
            }
            finally
            {
                _suppressCountryChange = false;
            }
        }

        private string GetSelectedCountryName()
        {
            return materialComboBox2.SelectedItem?.ToString() ?? "";
        }

        private void materialComboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressCountryChange) return;
            string selectedCountryName = GetSelectedCountryName();
            if (string.IsNullOrWhiteSpace(selectedCountryName)) return;
            string source;
            var entry = ResolveCountryMapEntry(selectedCountryName, new List<string>(), selectedCountryName, out source);
            ApplyCountrySelectionToMobileField(entry);
        }

        /// <summary>
        /// Shows the entry's prefixes as "+digits", one a line, in the read-only Mobile box and makes
        /// them the requested prefixes.
        /// </summary>
        private void ApplyCountrySelectionToMobileField(CountrySearchMapEntry entry)
        {
            List<string> prefixes = GetCountryPhonePrefixes(entry);
            textBox2.Text = string.Join(Environment.NewLine, prefixes.Select(p => "+" + p));
            _requestedMobilePrefixes = prefixes;
        }

        /// <summary>
        /// Digits-only prefixes, phone_country_prefix first, then the dial codes, without repeats.
        /// Example: "971" with dial codes "+971", "971", "00971" gives just "971".
        /// </summary>
        private List<string> GetCountryPhonePrefixes(CountrySearchMapEntry entry)
        {
            var prefixes = new List<string>();
            foreach (string raw in new[] { entry.phone_country_prefix }.Concat(entry.dial_codes ?? new List<string>()))
            {
                string p = NormalizePrefixForMatch(raw);
                if (p.Length > 0 && !prefixes.Contains(p)) prefixes.Add(p);
            }
            return prefixes;
        }

        /// <summary>
        /// Stop: cancels the run token (which also ends a deep enrichment pass) and clears the run
        /// flags the navigation and paging code gate on; the rows found stay in the grid.
        /// </summary>
        private void materialButton2_Click(object sender, EventArgs e)
        {
            if (!_runActive) return;
            _runCts?.Cancel();
            _runActive = false;
            keepRunning = false;
            StopPageTimeoutWatch();
            stopProgressbar();
            SetCycleState(ExtractorCycleState.Stopped, "user_stop");
            ChangeCampStatus(CampaignStatusEnum.Stopped);
            UpdateRunStatusMessage("Stopped: " + dataGridView1.RowCount + " results found.");
        }

        /// <summary>
        /// Export: writes a header row and one row per grid row to the chosen .xlsx file.
        /// </summary>
        private void materialButton3_Click(object sender, EventArgs e)
        {
            if (dataGridView1.RowCount == 0)
            {
                MessageBox.Show("There are no results to export.", Strings.Export, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (savesampleExceldialog.ShowDialog() != DialogResult.OK) return;
            string path = savesampleExceldialog.FileName;
            using (var package = new ExcelPackage())
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Results");
                for (int c = 0; c < dataGridView1.ColumnCount; c++)
                {
                    sheet.Cells[1, c + 1].Value = dataGridView1.Columns[c].HeaderText;
                }
                _runExportRowCount = 0;
                foreach (DataGridViewRow row in dataGridView1.Rows)
                {
                    for (int c = 0; c < dataGridView1.ColumnCount; c++)
                    {
                        sheet.Cells[_runExportRowCount + 2, c + 1].Value = row.Cells[c].Value;
                    }
                    _runExportRowCount++;
                }
                package.SaveAs(new FileInfo(path));
            }
            LogExtractor("EXPORT_COMPLETED path=" + path + " rows=" + _runExportRowCount);
            MessageBox.Show("Saved " + _runExportRowCount + " rows to " + path, Strings.Export, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Import: hands the grid's distinct, non-empty mobile numbers to the main window.
        /// </summary>
        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            List<string> numbers = dataGridView1.Rows.Cast<DataGridViewRow>()
                .Select(r => (r.Cells[3].Value?.ToString() ?? "").Trim())
                .Where(n => n.Length > 0)
                .Distinct()
                .ToList();
            LogExtractor("IMPORT_NUMBERS count=" + numbers.Count);
            waSenderForm.ImportNumbers(numbers);
        }

        private void pictureBox_MouseHover(object sender, EventArgs e)
        {
            var control = (Control)sender;
            m_ttip.Show(control, m_ttipMessages[control]);
        }
    }
}
