/*
 * Shows a small fixed-size About window with two clickable pictures and two link labels, each
 * opening a web page through Process.Start. The constructor attaches each label's target as link
 * data after InitializeComponent builds the controls, and both labels share one click handler that
 * reads that data back. The pictures use fixed targets in their own handlers.
 */
namespace DownloadFirmware
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class Information : Form
    {
        private IContainer components = null;
        private LinkLabel Link_CPM100;
        private LinkLabel Link_LANNOTRA;
        private PictureBox Pic_Board;
        private PictureBox Pic_LANNOTRA;
        private DownLoad MForm;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager manager = new ComponentResourceManager(typeof(Information));
            this.Pic_Board = new PictureBox();
            this.Pic_LANNOTRA = new PictureBox();
            this.Link_LANNOTRA = new LinkLabel();
            this.Link_CPM100 = new LinkLabel();
            ((ISupportInitialize) this.Pic_Board).BeginInit();
            ((ISupportInitialize) this.Pic_LANNOTRA).BeginInit();
            base.SuspendLayout();
            this.Pic_Board.BorderStyle = BorderStyle.FixedSingle;
            this.Pic_Board.Cursor = Cursors.Hand;
            this.Pic_Board.Image = Properties.Resources.CPM100U;
            this.Pic_Board.Location = new Point(12, 108);
            this.Pic_Board.Name = "Pic_Board";
            this.Pic_Board.Size = new Size(73, 63);
            this.Pic_Board.SizeMode = PictureBoxSizeMode.Zoom;
            this.Pic_Board.TabIndex = 0;
            this.Pic_Board.TabStop = false;
            this.Pic_Board.Click += new EventHandler(this.Pic_Board_Click);
            this.Pic_LANNOTRA.BorderStyle = BorderStyle.FixedSingle;
            this.Pic_LANNOTRA.Cursor = Cursors.Hand;
            this.Pic_LANNOTRA.Image = (Image) manager.GetObject("Pic_LANNOTRA.Image");
            this.Pic_LANNOTRA.Location = new Point(12, 12);
            this.Pic_LANNOTRA.Name = "Pic_LANNOTRA";
            this.Pic_LANNOTRA.Size = new Size(73, 64);
            this.Pic_LANNOTRA.SizeMode = PictureBoxSizeMode.StretchImage;
            this.Pic_LANNOTRA.TabIndex = 7;
            this.Pic_LANNOTRA.TabStop = false;
            this.Pic_LANNOTRA.Click += new EventHandler(this.Pic_LANNOTRA_Click);
            this.Link_LANNOTRA.AutoSize = true;
            this.Link_LANNOTRA.Font = new Font("Arial", 12f, FontStyle.Bold, GraphicsUnit.Point, 136);
            this.Link_LANNOTRA.ForeColor = SystemColors.Control;
            this.Link_LANNOTRA.Location = new Point(9, 79);
            this.Link_LANNOTRA.Name = "Link_LANNOTRA";
            this.Link_LANNOTRA.Size = new Size(134, 16);
            this.Link_LANNOTRA.TabIndex = 8;
            this.Link_LANNOTRA.TabStop = true;
            this.Link_LANNOTRA.Text = "ICP DAS Website";
            this.Link_LANNOTRA.LinkClicked += new LinkLabelLinkClickedEventHandler(this.Link_LANNOTRA_LinkClicked);
            this.Link_CPM100.AutoSize = true;
            this.Link_CPM100.Font = new Font("Arial", 12f, FontStyle.Bold, GraphicsUnit.Point, 136);
            this.Link_CPM100.ForeColor = SystemColors.Control;
            this.Link_CPM100.Location = new Point(12, 174);
            this.Link_CPM100.Name = "Link_CPM100";
            this.Link_CPM100.Size = new Size(135, 16);
            this.Link_CPM100.TabIndex = 8;
            this.Link_CPM100.TabStop = true;
            this.Link_CPM100.Text = "PISO-CPM100(U)";
            this.Link_CPM100.LinkClicked += new LinkLabelLinkClickedEventHandler(this.Link_LANNOTRA_LinkClicked);
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(161, 195);
            base.Controls.Add(this.Link_CPM100);
            base.Controls.Add(this.Link_LANNOTRA);
            base.Controls.Add(this.Pic_LANNOTRA);
            base.Controls.Add(this.Pic_Board);
            base.FormBorderStyle = FormBorderStyle.FixedSingle;
            base.Icon = (Icon) manager.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.Name = "Information";
            this.Text = "About";
            ((ISupportInitialize) this.Pic_Board).EndInit();
            ((ISupportInitialize) this.Pic_LANNOTRA).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public Information(DownLoad m_form)
        {
            this.InitializeComponent();
            this.MForm = m_form;
            // The link spans the label's whole text (start 0, full length), so a click anywhere on
            // it carries this data.
            this.Link_LANNOTRA.Links.Add(0, this.Link_LANNOTRA.Text.Length, "http://www.lannotra.example/");
            this.Link_CPM100.Links.Add(0, this.Link_CPM100.Text.Length, "http://www.lannotra.example/products/Remote_IO/can_bus/piso-cpm100.htm");
        }

        private void Link_LANNOTRA_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // This one handler serves both labels, since the target comes from the clicked link's
            // own data.
            System.Diagnostics.Process.Start(e.Link.LinkData.ToString());
        }

        private void Pic_Board_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.lannotra.example/products/Remote_IO/can_bus/can_list.htm");
        }

        private void Pic_LANNOTRA_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.lannotra.example/");
        }
    }
}
