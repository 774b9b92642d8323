/*
 * Shared automation helpers: shows a campaign status in words, with a colour per status, on a label
 * from any thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WASender.enums;

namespace WASender
{
    public static class AutomationCommon
    {
        /// <summary>
        /// Sets the label's text and colour for a status. A call from a worker thread is re-posted
        /// to the label's own thread, so any thread may call it.
        /// </summary>
        public static void ChangeCampStatus(CampaignStatusEnum status, Label label)
        {
            // A null or disposed label is skipped without error, so a status change that arrives
            // after the form has closed does nothing.
            if (label == null || label.IsDisposed) return;
            if (label.InvokeRequired)
            {
                try
                {
                    // BeginInvoke queues this same call on the UI thread and returns at once, and
                    // the queued call then reaches the switch. If the label's handle goes away
                    // first, the two catches drop the update.
                    label.BeginInvoke(new Action(() => ChangeCampStatus(status, label)));
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
                return;
            }

            switch (status)
            {
                case CampaignStatusEnum.Running:
                    label.Text = "Running";
                    label.ForeColor = Color.DeepSkyBlue;
                    break;
                case CampaignStatusEnum.Pause:
                    label.Text = "Paused";
                    label.ForeColor = Color.Orange;
                    break;
                case CampaignStatusEnum.Stopped:
                    label.Text = "Stopped";
                    label.ForeColor = Color.OrangeRed;
                    break;
                case CampaignStatusEnum.Completed:
                // Both Completed and Complete show as "Completed" in green.
                case CampaignStatusEnum.Complete:
                    label.Text = "Completed";
                    label.ForeColor = Color.LimeGreen;
                    break;
                case CampaignStatusEnum.Error:
                    label.Text = "Error";
                    label.ForeColor = Color.Red;
                    break;
                // Default, and any value not named above, shows "Ready" in silver.
                default:
                    label.Text = "Ready";
                    label.ForeColor = Color.Silver;
                    break;
            }
        }
    }
}
