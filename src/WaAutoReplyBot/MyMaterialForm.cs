/*
 * Hooks dark-theme styling into form display and control addition, except inside the designer, and
 * adds a window class style; a pop-up subclass closes itself on Escape.
 */
using System;
using System.Windows.Forms;
using MaterialSkin.Controls;
using System.ComponentModel;

namespace WaAutoReplyBot
{
    public class MyMaterialForm : MaterialForm
    {
        public MyMaterialForm()
        {
            // Returning early attaches no handlers, so a form hosted in the designer is never
            // restyled.
            if (IsInDesignMode()) return;

            this.Shown += (s, e) => { ApplyBlackThemeIfNeeded(); };
            // Styling reruns for every added control, so controls added after the form is shown
            // also get the theme.
            this.ControlAdded += (s, e) => { ApplyBlackThemeIfNeeded(); };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams prams = base.CreateParams;
                // OR-ing keeps every class style the base form already set.
                prams.ClassStyle |= 0x00020000;
                return prams;
            }
        }

        private void ApplyBlackThemeIfNeeded()
        {
            try
            {
                WASender.Utils.ApplyBlackTemplateStyling(this);
            }
            catch { /* no crash in the designer or when the styling fails */ }
        }

        protected bool IsInDesignMode()
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return true;
            return this.Site != null && this.Site.DesignMode;
        }
    }

    public class MyMaterialPopOp : MyMaterialForm
    {
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Escape held with Shift, Ctrl or Alt falls through to the base handling; returning
            // true marks the key as handled.
            if (ModifierKeys == Keys.None && keyData == Keys.Escape)
            {
                this.Close();
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }
    }
}
