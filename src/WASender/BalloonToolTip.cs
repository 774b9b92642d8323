/*
 * Help tooltips: TooltipInfo holds one balloon's title, icon and text; BalloonToolTip shows it as a
 * WinForms balloon at a control of its form.
 */
using System.Windows.Forms;

namespace WASender
{
    public class TooltipInfo
    {
        public TooltipInfo(string title, ToolTipIcon icon, string text)
        {
            Title = title;
            Icon = icon;
            Text = text;
        }

        public string Title { get; private set; }
        public ToolTipIcon Icon { get; private set; }
        public string Text { get; private set; }
    }

    public class BalloonToolTip
    {
        private readonly Form _form;
        private ToolTip _toolTip;

        public BalloonToolTip(Form form)
        {
            _form = form;
        }

        public void Create()
        {
            _toolTip = new ToolTip { IsBalloon = true };
        }

        public void Show(Control control, TooltipInfo info)
        {
            _toolTip.ToolTipTitle = info.Title;
            _toolTip.ToolTipIcon = info.Icon;
            _toolTip.Show(info.Text, control, control.Width / 2, control.Height / 2, 5000);
        }
    }
}
