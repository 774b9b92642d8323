/*
 * Designer part of the Social Media Data Extractor form: creates and lays out the controls declared
 * in SocialMediaExtractor.cs (input card on the left, result grid and browser on the right) and
 * wires their events. Texts are set at Load by initLanguages.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WASender
{
    partial class SocialMediaExtractor
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
                webBrowser1?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.materialCard1 = new MaterialSkin.Controls.MaterialCard();
            this.materialCard2 = new MaterialSkin.Controls.MaterialCard();
            this.materialCard3 = new MaterialSkin.Controls.MaterialCard();
            this.materialComboBox1 = new MaterialSkin.Controls.MaterialComboBox();
            this.materialComboBox2 = new MaterialSkin.Controls.MaterialComboBox();
            this.materialTextBox21 = new MaterialSkin.Controls.MaterialTextBox2();
            this.materialLabel3 = new Label();
            this.pictureBox1 = new PictureBox();
            this.textBox1 = new TextBox();
            this.materialLabel4 = new Label();
            this.pictureBox2 = new PictureBox();
            this.textBox2 = new TextBox();
            this.materialLabel5 = new Label();
            this.pictureBox3 = new PictureBox();
            this.textBox3 = new TextBox();
            this.materialLabel1 = new Label();
            this.materialTextBox23 = new MaterialSkin.Controls.MaterialTextBox2();
            this.materialLabel2 = new Label();
            this.materialTextBox24 = new MaterialSkin.Controls.MaterialTextBox2();
            this.materialButton1 = new MaterialSkin.Controls.MaterialButton();
            this.materialButton2 = new MaterialSkin.Controls.MaterialButton();
            this.materialButton3 = new MaterialSkin.Controls.MaterialButton();
            this.label1 = new Label();
            this.label2 = new Label();
            this.linkLabel1 = new LinkLabel();
            this.dataGridView1 = new DataGridView();
            this.No = new DataGridViewTextBoxColumn();
            this.Title = new DataGridViewTextBoxColumn();
            this.EmailId = new DataGridViewTextBoxColumn();
            this.MobileNumber = new DataGridViewTextBoxColumn();
            this.URL = new DataGridViewTextBoxColumn();
            this.progressBar1 = new ProgressBar();
            this.webBrowser1 = new Microsoft.Web.WebView2.WinForms.WebView2();
            this.savesampleExceldialog = new SaveFileDialog();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.materialCard1.SuspendLayout();
            this.materialCard2.SuspendLayout();
            this.materialCard3.SuspendLayout();
            this.SuspendLayout();

            // Left column: the input card over both rows; right column: grid card above the browser card.
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.ColumnCount = 2;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 390F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 220F));
            this.tableLayoutPanel1.Controls.Add(this.materialCard1, 0, 0);
            this.tableLayoutPanel1.SetRowSpan(this.materialCard1, 2);
            this.tableLayoutPanel1.Controls.Add(this.materialCard2, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.materialCard3, 1, 1);
            this.materialCard1.Dock = DockStyle.Fill;
            this.materialCard2.Dock = DockStyle.Fill;
            this.materialCard3.Dock = DockStyle.Fill;

            this.materialComboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.materialComboBox1.SetBounds(10, 10, 360, 28);
            this.materialComboBox2.DropDownStyle = ComboBoxStyle.DropDownList;
            this.materialComboBox2.SetBounds(10, 44, 360, 28);
            this.materialTextBox21.SetBounds(10, 44, 360, 28);
            this.materialTextBox21.Visible = false;

            this.materialLabel3.AutoSize = true;
            this.materialLabel3.Location = new Point(10, 82);
            this.pictureBox1.SetBounds(350, 80, 20, 20);
            this.textBox1.Multiline = true;
            this.textBox1.ScrollBars = ScrollBars.Vertical;
            this.textBox1.SetBounds(10, 104, 360, 70);

            this.materialLabel4.AutoSize = true;
            this.materialLabel4.Location = new Point(10, 182);
            this.pictureBox2.SetBounds(350, 180, 20, 20);
            this.textBox2.Multiline = true;
            this.textBox2.ReadOnly = true;
            this.textBox2.ScrollBars = ScrollBars.Vertical;
            this.textBox2.SetBounds(10, 204, 360, 50);

            this.materialLabel5.AutoSize = true;
            this.materialLabel5.Location = new Point(10, 262);
            this.pictureBox3.SetBounds(350, 260, 20, 20);
            this.textBox3.Multiline = true;
            this.textBox3.ScrollBars = ScrollBars.Vertical;
            this.textBox3.SetBounds(10, 284, 360, 90);

            foreach (PictureBox help in new[] { this.pictureBox1, this.pictureBox2, this.pictureBox3 })
            {
                help.Image = SystemIcons.Information.ToBitmap();
                help.SizeMode = PictureBoxSizeMode.Zoom;
                help.MouseHover += new System.EventHandler(this.pictureBox_MouseHover);
            }

            this.materialLabel1.AutoSize = true;
            this.materialLabel1.Location = new Point(10, 384);
            this.materialTextBox23.SetBounds(10, 406, 60, 24);
            this.materialTextBox23.Text = "3";
            this.materialLabel2.AutoSize = true;
            this.materialLabel2.Location = new Point(80, 409);
            this.materialTextBox24.SetBounds(110, 406, 60, 24);
            this.materialTextBox24.Text = "6";

            this.materialButton1.SetBounds(10, 444, 110, 36);
            this.materialButton1.Click += new System.EventHandler(this.materialButton1_Click);
            this.materialButton2.SetBounds(135, 444, 110, 36);
            this.materialButton2.Click += new System.EventHandler(this.materialButton2_Click);
            this.materialButton3.SetBounds(260, 444, 110, 36);
            this.materialButton3.Click += new System.EventHandler(this.materialButton3_Click);

            this.label1.AutoSize = true;
            this.label1.Location = new Point(10, 492);
            this.label2.AutoSize = false;
            this.label2.SetBounds(70, 492, 300, 60);
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new Point(10, 560);
            this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            this.materialComboBox2.SelectedIndexChanged += new System.EventHandler(this.materialComboBox2_SelectedIndexChanged);

            this.materialCard1.Controls.AddRange(new Control[]
            {
                this.materialComboBox1, this.materialComboBox2, this.materialTextBox21,
                this.materialLabel3, this.pictureBox1, this.textBox1,
                this.materialLabel4, this.pictureBox2, this.textBox2,
                this.materialLabel5, this.pictureBox3, this.textBox3,
                this.materialLabel1, this.materialTextBox23, this.materialLabel2, this.materialTextBox24,
                this.materialButton1, this.materialButton2, this.materialButton3,
                this.label1, this.label2, this.linkLabel1
            });

            this.No.Name = "No";
            this.No.HeaderText = "No";
            this.No.FillWeight = 15F;
            this.Title.Name = "Title";
            this.Title.HeaderText = "Title";
            this.EmailId.Name = "EmailId";
            this.EmailId.HeaderText = "EmailId";
            this.MobileNumber.Name = "MobileNumber";
            this.MobileNumber.HeaderText = "MobileNumber";
            this.URL.Name = "URL";
            this.URL.HeaderText = "URL";
            this.dataGridView1.Columns.AddRange(new DataGridViewColumn[] { this.No, this.Title, this.EmailId, this.MobileNumber, this.URL });
            this.dataGridView1.Dock = DockStyle.Fill;
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.progressBar1.Dock = DockStyle.Bottom;
            this.progressBar1.Height = 10;
            this.progressBar1.Visible = false;
            this.materialCard2.Controls.Add(this.dataGridView1);
            this.materialCard2.Controls.Add(this.progressBar1);

            this.webBrowser1.Dock = DockStyle.Fill;
            this.materialCard3.Controls.Add(this.webBrowser1);

            this.savesampleExceldialog.Filter = "Excel files (*.xlsx)|*.xlsx";
            this.savesampleExceldialog.DefaultExt = "xlsx";

            this.ClientSize = new Size(1200, 720);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "SocialMediaExtractor";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.materialCard1.ResumeLayout(false);
            this.materialCard1.PerformLayout();
            this.materialCard2.ResumeLayout(false);
            this.materialCard3.ResumeLayout(false);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
