/*
 * Shared UI helpers: the dark template styling applied to every MyMaterialForm.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WASender
{
    public static class Utils
    {
        private static readonly Color DarkBack = Color.FromArgb(30, 30, 30);
        private static readonly Color LightText = Color.WhiteSmoke;

        /// <summary>
        /// Dark background and light text on the form and every control in it, recursively.
        /// </summary>
        public static void ApplyBlackTemplateStyling(Form form)
        {
            if (form == null) return;
            StyleControl(form);
        }

        private static void StyleControl(Control control)
        {
            control.BackColor = DarkBack;
            control.ForeColor = LightText;

            var grid = control as DataGridView;
            if (grid != null)
            {
                grid.BackgroundColor = DarkBack;
                grid.DefaultCellStyle.BackColor = DarkBack;
                grid.DefaultCellStyle.ForeColor = LightText;
            }

            var link = control as LinkLabel;
            if (link != null) link.LinkColor = Color.LightSkyBlue;

            foreach (Control child in control.Controls)
            {
                StyleControl(child);
            }
        }
    }
}
