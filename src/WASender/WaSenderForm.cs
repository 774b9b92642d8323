/*
 * The main window: keeps its launch arguments (a scheduled launch passes one schedule id), opens
 * the Social Media Data Extractor and shows the numbers the extractor's Import link hands it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WaAutoReplyBot;

namespace WASender
{
    public class WaSenderForm : MyMaterialForm
    {
        private readonly Button socialMediaExtractorButton;
        private readonly Label launchLabel;
        private readonly TextBox importedNumbersBox;

        public string[] LaunchArgs { get; private set; }

        public WaSenderForm(string[] args)
        {
            LaunchArgs = args ?? new string[0];

            Text = "WaSender";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 420);

            socialMediaExtractorButton = new Button
            {
                Text = "Social Media Data Extractor",
                Location = new Point(12, 12),
                Size = new Size(240, 36)
            };
            socialMediaExtractorButton.Click += (s, e) => new SocialMediaExtractor(this).Show();

            launchLabel = new Label
            {
                Text = LaunchArgs.Length == 1 ? "Scheduled launch: " + LaunchArgs[0] : "Manual launch",
                Location = new Point(12, 58),
                AutoSize = true
            };
            var numbersLabel = new Label
            {
                Text = "Imported numbers:",
                Location = new Point(12, 86),
                AutoSize = true
            };
            importedNumbersBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(12, 108),
                Size = new Size(536, 300),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            Controls.Add(socialMediaExtractorButton);
            Controls.Add(launchLabel);
            Controls.Add(numbersLabel);
            Controls.Add(importedNumbersBox);
        }

        /// <summary>
        /// Called by the extractor's Import link: shows one number per line, replacing earlier
        /// content, and brings this window forward.
        /// </summary>
        public void ImportNumbers(IEnumerable<string> numbers)
        {
            importedNumbersBox.Lines = numbers == null ? new string[0] : new List<string>(numbers).ToArray();
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            BringToFront();
            Activate();
        }
    }
}
