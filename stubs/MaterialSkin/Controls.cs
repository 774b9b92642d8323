/*
 * Stand-in for the MaterialSkin controls library (not served by any registry here): plain
 * WinForms controls with only the members the program uses. No material drawing.
 */
using System;
using System.Windows.Forms;

namespace MaterialSkin.Controls
{
    public class MaterialForm : Form
    {
    }

    public class MaterialCard : Panel
    {
    }

    public class MaterialButton : Button
    {
    }

    public class MaterialTextBox2 : TextBox
    {
        public string Hint { get; set; } = "";
    }

    public class MaterialComboBox : ComboBox
    {
        public string Hint { get; set; } = "";

        private int _startIndex = -1;

        /// <summary>Index selected once the items are bound (-1 leaves nothing selected).</summary>
        public int StartIndex
        {
            get { return _startIndex; }
            set { _startIndex = value; SelectStartIndex(); }
        }

        protected override void OnDataSourceChanged(EventArgs e)
        {
            base.OnDataSourceChanged(e);
            SelectStartIndex();
        }

        private void SelectStartIndex()
        {
            if (StartIndex >= 0 && StartIndex < Items.Count) SelectedIndex = StartIndex;
        }
    }
}
