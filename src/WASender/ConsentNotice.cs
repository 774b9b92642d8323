/*
 * Start-up consent notice shown on a manual launch: "I Agree" returns OK, "Decline" (or Escape,
 * handled by MyMaterialPopOp) returns Cancel.
 */
using System.Drawing;
using System.Windows.Forms;
using WaAutoReplyBot;

namespace WASender
{
    /// <summary>
    /// Modal notice whose DialogResult tells the caller the choice: OK means the user agreed and
    /// Cancel means the user declined.
    /// </summary>
    public class ConsentNotice : MyMaterialPopOp
    {
        /// <summary>
        /// Each doubled \r\n leaves a blank line between paragraphs, and the whole text must fit
        /// the 488x220 label.
        /// </summary>
        private const string NoticeText =
            "This program searches Google and Bing for social-media pages that match your keywords and country, "
            + "and collects the page titles, e-mail addresses and mobile numbers it finds there."
            + "\r\n\r\n"
            + "You are responsible for using the collected contact details lawfully, for example under the consent, "
            + "anti-spam and data-protection laws that apply to you and to the people you contact."
            + "\r\n\r\n"
            + "The program writes log files on this computer."
            + "\r\n\r\n"
            + "Choose \"I Agree\" to continue or \"Decline\" to close the program.";

        public ConsentNotice()
        {
            Text = "Notice";
            StartPosition = FormStartPosition.CenterScreen;
            // Every control is placed by absolute coordinates inside this 520x300 area. The label
            // spans 16+488+16 = 520, and the buttons end at 404 and 504, which leaves a 16-pixel
            // right margin. Resizing the form means moving them too.
            ClientSize = new Size(520, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var noticeLabel = new Label
            {
                Text = NoticeText,
                Location = new Point(16, 16),
                Size = new Size(488, 220)
            };
            // A button with a DialogResult closes a dialog shown with ShowDialog and returns that
            // result, so it needs no Click handler.
            var agreeButton = new Button
            {
                Text = "I Agree",
                DialogResult = DialogResult.OK,
                Location = new Point(312, 252),
                Size = new Size(92, 32)
            };
            var declineButton = new Button
            {
                Text = "Decline",
                DialogResult = DialogResult.Cancel,
                Location = new Point(412, 252),
                Size = new Size(92, 32)
            };

            Controls.Add(noticeLabel);
            Controls.Add(agreeButton);
            Controls.Add(declineButton);
            // AcceptButton maps Enter to "I Agree", and CancelButton maps Escape to "Decline".
            AcceptButton = agreeButton;
            CancelButton = declineButton;
        }
    }
}
