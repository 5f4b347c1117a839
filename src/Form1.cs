/*
 * Updates a module's firmware from an image appended to this executable. The DownLoad form asks
 * LoadAPI for modules in download mode. Selecting one reads that module's current firmware
 * details, parses the 19-byte header after the first UtilitySize bytes of the executable, and
 * reads the image into DataBuf asynchronously so its CRC can be computed and shown. Start Download
 * sends the header, then Timer_Downloading sends one block per tick; after the last block the
 * module's details are read back and the form closes. WMIClass lists registry serial ports tied to
 * one USB device ID and keeps those that answer a probe line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.IO.Ports;
using Microsoft.Win32;

namespace DownloadFirmware
{
    public class DownLoad : Form
    {
        /// <summary>
        /// The executable's own length in bytes: the appended header starts at this offset, and a
        /// file no longer than this plus the 19 header bytes is treated as carrying no firmware.
        /// </summary>
        private const long UtilitySize = 282624;
        private string New_FileName;
        /// <summary>
        /// Header fields of the appended image; the year is stored as an offset and is displayed
        /// with 1980 added.
        /// </summary>
        private byte New_Year, New_Month, New_Day;
        private byte New_Hour, New_Minute, New_Second;
        private UInt16 New_CRC;
        /// <summary>
        /// Byte count of the image after the header, used to size DataBuf, for the CRC and for the
        /// block count.
        /// </summary>
        private UInt32 New_FileSize;

        /// <summary>
        /// 0xff until a selection is parsed, then the number taken from the selected entry's text,
        /// which is used when closing a Board module.
        /// </summary>
        private byte ActiveBoardNo = 0xff;
        private byte TotalModules;
        /// <summary>
        /// Holds the image after the header; filled by BeginRead, then read by the CRC callback and
        /// by each timer tick.
        /// </summary>
        private byte[] DataBuf;
        private String[] PortList = null;
        private LoadAPI Download;
        private Stream Stream_FirmwareFile;
    
        Information Info_Form;

        private string MainTitle = "CPM100 Update Firmware";
        private string MainVer = "CPM100 v21104";

        //==============================================
        public DownLoad()
        {
            InitializeComponent();
            Download = new LoadAPI();
            Info_Form = new Information(this);
            this.Text = MainTitle;
        }

        /// <summary>
        /// Fills the module list once at load; on a nonzero status it shows a message and leaves
        /// the list empty and the displayed count at 0.
        /// </summary>
        private void DownLoad_Load(object sender, EventArgs e)
        {
            ComboBox_ActiveBoard.Items.Clear();
            Text_TotalBoard.Text = "0";
            // Search the number of modules under download mode.
            UInt16 status = Download.Load_TotalInDownloadModule(out TotalModules, out PortList);
            if (status != 0)   // no any CP/DNM in download mode
            {
                MessageBox.Show("Search no any CPM100");
                return;
            }
            Text_TotalBoard.Text = TotalModules.ToString();
            for (int i = 0; i < TotalModules; i++)
            {
                ComboBox_ActiveBoard.Items.Add(PortList[i]);
            }
        }

        /// <summary>
        /// Setting SelectedIndex raises SelectedIndexChanged, so the first module is selected and
        /// the appended firmware is read without user input.
        /// </summary>
        private void DownLoad_Shown(object sender, EventArgs e)
        {
            // Select the first module for Select Combo box.
            if (TotalModules > 0)
                ComboBox_ActiveBoard.SelectedIndex = 0;
        }

        /// <summary>
        /// Completion callback for the BeginRead started by a selection, so it can run off the UI
        /// thread; it computes the CRC over New_FileSize bytes and hands the display work back to
        /// the form.
        /// </summary>
        private void ReadFileComplete(IAsyncResult ar)
        {
            // Calculate the CRC checksum in Firmware data.
            New_CRC = Download.Load_CalculatedCRC(DataBuf, (int)New_FileSize);
            // Close the stream this read was started on.
            ((Stream)ar.AsyncState).Close();

            // Update the New_Firmware Information on UI.
            MethodInvoker methodHandle = delegate { UpdateUI(); };
            // BeginInvoke queues UpdateUI on the UI thread, since controls may only be touched
            // there.
            this.BeginInvoke(methodHandle);
        }

        private void UpdateUI()
        {
            Text_NewFullFileName.Text = MainVer;
            Text_NewFirmwareName.Text = New_FileName;
            // The stored year is added to 1980, and the other fields are padded to two digits by
            // D2, so a month of 3 shows as 03.
            Text_NewFirmwareUpdateDate.Text = (New_Year + 1980).ToString() + "/" + New_Month.ToString("D2") + "/" + New_Day.ToString("D2")
                + " --- " + New_Hour.ToString("D2") + ":" + New_Minute.ToString("D2") + ":" + New_Second.ToString("D2");
            Text_NewFirmwareSize.Text = New_FileSize.ToString() + " bytes (CRC: " + New_CRC.ToString() + ")";
            Btn_StartDownload.Enabled = true; // Active the Download function button. 
        }

        /// <summary>
        /// Clears only the new-firmware display and name; New_CRC, New_FileSize and DataBuf keep
        /// their values until the next read.
        /// </summary>
        private void ClearFirmwareInfo()
        {
            Text_NewFullFileName.Text = "";
            Text_NewFirmwareName.Text = "";
            Text_NewFirmwareUpdateDate.Text = "";
            Text_NewFirmwareSize.Text = "";
            New_FileName = "";
        }

        //=================================================
        //= Force each module to install/re-install FW to flash
        private void Btn_StartDownload_Click(object sender, EventArgs e)
        {
            if (TotalModules == 0)
            {
                MessageBox.Show("Search no any CPM100");
                return;
            }
            // Disable Download button and the module list until the transfer ends.
            Btn_StartDownload.Enabled = false;
            ComboBox_ActiveBoard.Enabled = false;
             int status;

            // Setup the Progress Bar 
            ProgressBar_Downloading.Maximum = 1 + (int)((New_FileSize - 1) / Download.BLOCKSIZE);
            ProgressBar_Downloading.Value = 0;

            // Send Firmware Information to active module
            status = Download.Load_SendFirmwareInfo(New_FileName, New_Year, New_Month, New_Day, 
                                        New_Hour, New_Minute, New_Second, New_CRC, New_FileSize);
            // The header goes first; if it fails, no block is sent and both controls are enabled
            // again.
            if (status != 0)
            {
                MessageBox.Show("Can't download firmware Information!(Code: " + status + ")");
                Btn_StartDownload.Enabled = true;
                ComboBox_ActiveBoard.Enabled = true;
                return;
            }

            // Send Firmware data to active module, from the first block.
            IsInit = 0;
            // Each tick sends one block and re-enables the timer only on success, so blocks go out
            // one at a time and the form keeps processing messages between them.
            Timer_Downloading.Enabled = true;   // The ProgressBar change step by timer
        }

        /// <summary>
        /// Per-transfer state that lives across timer ticks. Start Download clears IsInit, so
        /// BlockIndex and RemainingSize are loaded again for each transfer.
        /// </summary>
        private static byte IsInit = 0;
        private static UInt16 BlockIndex = 0;
        private static UInt32 RemainingSize = 0;

        private void Timer_Downloading_Tick(object sender, EventArgs e)
        {
            // Disabled first because MessageBox.Show pumps messages, so a still-enabled timer
            // could fire another tick while an error or completion dialog is open.
            Timer_Downloading.Enabled = false;
            if (IsInit == 0)
            {
                BlockIndex = 0;
                RemainingSize = New_FileSize;
                IsInit = 1;
            }

            // Shows the blocks already sent; the block sent in this tick is counted on the next
            // one.
            ProgressBar_Downloading.Value = BlockIndex;

            int status;
            UInt32 dataLen;
            // RemainingSize holds the bytes not yet sent. For example, 10000 bytes with a
            // 4096-byte block go out as 4096, 4096 and 1808. A remainder exactly equal to
            // BLOCKSIZE is sent by the else branch.
            if (RemainingSize > Download.BLOCKSIZE)
            {
                dataLen = Download.BLOCKSIZE;
                RemainingSize -= Download.BLOCKSIZE;
            }
            else
            {
                dataLen = RemainingSize;
            }
            // BlockIndex is both the block number given to the module and the index used for the
            // buffer offset.
            status = Download.Load_SendFirmwareData(BlockIndex, DataBuf, BlockIndex * Download.BLOCKSIZE, dataLen);
            if (status != 0)
            {
                MessageBox.Show("Can't download firmware!(Code:" + status + ")");
                // The timer is left disabled, so the transfer stops at this block, and the module
                // can be selected again.
                ComboBox_ActiveBoard.Enabled = true;
                return;
            }

            BlockIndex++;
            // Finishes when BlockIndex reaches the block count set at Start, which is 3 ticks in
            // the 10000-byte case.
            if (BlockIndex >= ProgressBar_Downloading.Maximum)
            {   // Download the whole firmware file to module  
                // Blocks the UI thread for 3.5 seconds before the module is queried again.
                Thread.Sleep(3500);

                string TempName;
                byte TempYear;
                byte TempMonth;
                byte TempDay;
                byte TempHour;
                byte TempMinute;
                byte TempSecond;
                ushort TempCRC;
                uint TempSize;
                // Refreshes the current-firmware fields from what the module reports after the
                // last block.
                status = Download.Load_GetFirmwareInfo(out TempName, out TempYear, out TempMonth, 
                                                    out TempDay, out TempHour, out TempMinute, out TempSecond, 
                                                    out TempCRC, out TempSize);
                ProgressBar_Downloading.Value = 0;

                if (status != 0)
                {
                    Text_FirmwareName.Text = " Unknown";
                    Text_FirmwareUpdateDate.Text = " ---------";
                    Text_FirmwareSize.Text = " ---------";
                }
                else
                {
                    Text_FirmwareName.Text = TempName;
                    // Unlike the selection handler, this format has no D2 padding, so a month of 3
                    // shows as 3.
                    Text_FirmwareUpdateDate.Text = " " + (TempYear + 1980).ToString() + "/" + TempMonth.ToString() + "/" + TempDay.ToString()
                        + "--" + TempHour.ToString() + ":" + TempMinute.ToString() + ":" + TempSecond.ToString();
                    Text_FirmwareSize.Text = " " + TempSize.ToString() + " bytes";
                }
                MessageBox.Show("Download OK!! \nThe utility will be closed!!",
                                "CPM/DNM Firmware Update Utility", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Cleanup depends on the module type: a COM module's port is closed, and a Board
                // module is told to run its program and then closed by ActiveBoardNo.
                if (Download.ModuleType == "COM")
                {
                    Download.ComPort.Close();
                }
                else if (Download.ModuleType == "Board")
                {
                    LoadAPI.CM100_Load_RunProgram(ActiveBoardNo);
                    LoadAPI.CM100_CloseBoard(ActiveBoardNo);
                }
                // Closing this form ends Application.Run in Program, so the utility exits.
                Close();
            }
            else
                Timer_Downloading.Enabled = true;
        }

        /// <summary>
        /// Rescans and rebuilds the module list, showing the count and names as returned whatever
        /// the scan's status; selecting index 0 runs the selection handler again.
        /// </summary>
        private void Timer_SearchDownloadModeModules_Tick(object sender, EventArgs e)
        {
            Timer_SearchDownloadModeModules.Enabled = false;    // Kill timer interrupt.
            ComboBox_ActiveBoard.Items.Clear();

            Text_TotalBoard.Text = "0";
            // Search the number of modules under download mode.
            byte totalModule;
            String[] moduleList;
            Download.Load_TotalInDownloadModule(out totalModule, out moduleList);
            Text_TotalBoard.Text = totalModule.ToString();
            for (byte i = 0; i < totalModule; i++)
            {
                ComboBox_ActiveBoard.Items.Add(moduleList[i]);
            }
            if (totalModule > 0)
                ComboBox_ActiveBoard.SelectedIndex = 0;
        }

        /// <summary>
        /// Last selected index; it starts at 0, so a first selection of index 0 does not clear the
        /// display.
        /// </summary>
        int old_index;

        private void ComboBox_ActiveBoard_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Start Download is disabled and the new-firmware display cleared only when the
            // selection moves; in both cases the rest of the handler reads the firmware again, and
            // UpdateUI re-enables the button once the CRC is ready.
            if (old_index != ComboBox_ActiveBoard.SelectedIndex)
            {
                Btn_StartDownload.Enabled = false;
                ClearFirmwareInfo();
            }
            old_index = ComboBox_ActiveBoard.SelectedIndex;

            // The selected entry's text names the device; on a nonzero status nothing else is
            // read.
            UInt16 status = Download.Load_SelectDevice(ComboBox_ActiveBoard.SelectedItem.ToString());
            if (status != 0)
            {
                MessageBox.Show("Device Select Error !");
                return;
            }

            string TempName;
            byte TempYear;
            byte TempMonth;
            byte TempDay;
            byte TempHour;
            byte TempMinute;
            byte TempSecond;
            ushort TempCRC;
            uint TempSize;
            status = Download.Load_GetFirmwareInfo(out TempName, out TempYear, out TempMonth,
                                                out TempDay, out TempHour, out TempMinute, out TempSecond,
                                                out TempCRC, out TempSize);
            if (status != 0)
            {
                Text_FirmwareName.Text = " Unknown";
                Text_FirmwareUpdateDate.Text = " ---------";
                Text_FirmwareSize.Text = " ---------";
            }
            else
            {
                Text_FirmwareName.Text = TempName;
                Text_FirmwareUpdateDate.Text = (TempYear + 1980).ToString() + "/" + TempMonth.ToString("D2")
                    + "/" + TempDay.ToString("D2") + " --- " + TempHour.ToString("D2") + ":"
                    + TempMinute.ToString("D2") + ":" + TempSecond.ToString("D2");
                Text_FirmwareSize.Text = TempSize.ToString() + " bytes";
            }

            // Save Active Module No.
            ActiveBoardNo = 0xff;
            string IndexNo = ComboBox_ActiveBoard.SelectedItem.ToString();
            int pos = 0;
            // The number after the COM or Board prefix is parsed, so COM12 gives 12; with neither
            // prefix the whole text is parsed, and Convert.ToByte throws for text that is not a
            // number from 0 to 255.
            if (IndexNo.Contains("COM"))
            {
                pos = IndexNo.IndexOf("COM") + 3;
            }
            else if (IndexNo.Contains("Board"))
            {
                pos = IndexNo.IndexOf("Board") + 5;
            }
            ActiveBoardNo = Convert.ToByte(IndexNo.Substring(pos, (IndexNo.Length - pos)));

            // Header layout: 13 name bytes, then year, month, day, hour, minute and second as one
            // byte each.
            byte[] Buf = new byte[13 + 6];
            // The dialog is never shown; OpenFile opens the file named by FileName, here this
            // executable, for reading.
            OpenFileDialog myOpenFileDialog = new OpenFileDialog();
            // Get utility name
            myOpenFileDialog.FileName = Application.ExecutablePath;

            // Read main utility to get the new Firmware Information.
            Stream_FirmwareFile = myOpenFileDialog.OpenFile();
            // The file must hold at least one image byte beyond the header; a length exactly equal
            // to UtilitySize plus 19 is rejected.
            if (Stream_FirmwareFile.Length <= UtilitySize + (13 + 6))
            {   // No firmware appended to this utility.
                Stream_FirmwareFile.Close();
                MessageBox.Show("No firmware in this utility!");
                return;
            }
            Stream_FirmwareFile.Position = UtilitySize;  // set position to firmware file location
            Stream_FirmwareFile.Read(Buf, 0, 13 + 6);
            // All 13 bytes are decoded with Encoding.Default; nothing is trimmed.
            New_FileName = Encoding.Default.GetString(Buf, 0, 13);
            New_Year = Buf[13];
            New_Month = Buf[14];
            New_Day = Buf[15];
            New_Hour = Buf[16];
            New_Minute = Buf[17];
            New_Second = Buf[18];
            // Everything after the header is image: a file of 282624 + 19 + 10000 bytes gives
            // 10000.
            New_FileSize = (uint)(Stream_FirmwareFile.Length - UtilitySize - (13 + 6));
            
            ProgressBar_Downloading.Maximum = (int)(1 + ((New_FileSize - 1) / Download.BLOCKSIZE));

            // Get data from Buffer and re-calculate the CRC checksum.
            DataBuf = new byte[New_FileSize];
            AsyncCallback callback = ReadFileComplete;
            // The stream is passed as state so ReadFileComplete can close it; reading continues
            // from just after the header.
            Stream_FirmwareFile.BeginRead(DataBuf, 0, (int)New_FileSize, callback, Stream_FirmwareFile);
        }

        private void Btn_Info_Click(object sender, EventArgs e)
        {
            Info_Form.StartPosition = FormStartPosition.CenterScreen;
            // Shown modally, so the main form waits until it closes; the same instance is reused
            // each time.
            Info_Form.ShowDialog();
        }

        //==============================================
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and attaches the handlers; neither timer gets an Interval, so both
        /// keep the default, and Timer_Downloading is enabled only by the Start handler and its own
        /// tick.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DownLoad));
            this.Timer_Downloading = new System.Windows.Forms.Timer(this.components);
            this.Timer_SearchDownloadModeModules = new System.Windows.Forms.Timer(this.components);
            this.ComboBox_ActiveBoard = new System.Windows.Forms.ComboBox();
            this.Btn_StartDownload = new System.Windows.Forms.Button();
            this.Text_TotalBoard = new System.Windows.Forms.TextBox();
            this.Text_FirmwareName = new System.Windows.Forms.TextBox();
            this.Text_FirmwareUpdateDate = new System.Windows.Forms.TextBox();
            this.Text_FirmwareSize = new System.Windows.Forms.TextBox();
            this.Text_NewFirmwareName = new System.Windows.Forms.TextBox();
            this.Text_NewFirmwareUpdateDate = new System.Windows.Forms.TextBox();
            this.Text_NewFirmwareSize = new System.Windows.Forms.TextBox();
            this.ProgressBar_Downloading = new System.Windows.Forms.ProgressBar();
            this.Text_NewFullFileName = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.Group_CurrentFirmware = new System.Windows.Forms.GroupBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.Group_NewFirmware = new System.Windows.Forms.GroupBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.Btn_Info = new System.Windows.Forms.Button();
            this.Group_CurrentFirmware.SuspendLayout();
            this.Group_NewFirmware.SuspendLayout();
            this.SuspendLayout();
            // 
            // Timer_Downloading
            // 
            this.Timer_Downloading.Tick += new System.EventHandler(this.Timer_Downloading_Tick);
            // 
            // Timer_SearchDownloadModeModules
            // 
            this.Timer_SearchDownloadModeModules.Tick += new System.EventHandler(this.Timer_SearchDownloadModeModules_Tick);
            // 
            // ComboBox_ActiveBoard
            // 
            this.ComboBox_ActiveBoard.FormattingEnabled = true;
            this.ComboBox_ActiveBoard.Location = new System.Drawing.Point(106, 34);
            this.ComboBox_ActiveBoard.Name = "ComboBox_ActiveBoard";
            this.ComboBox_ActiveBoard.Size = new System.Drawing.Size(127, 20);
            this.ComboBox_ActiveBoard.TabIndex = 0;
            this.ComboBox_ActiveBoard.SelectedIndexChanged += new System.EventHandler(this.ComboBox_ActiveBoard_SelectedIndexChanged);
            // 
            // Btn_StartDownload
            // 
            this.Btn_StartDownload.Location = new System.Drawing.Point(12, 328);
            this.Btn_StartDownload.Name = "Btn_StartDownload";
            this.Btn_StartDownload.Size = new System.Drawing.Size(116, 30);
            this.Btn_StartDownload.TabIndex = 1;
            this.Btn_StartDownload.Text = "Start Download";
            this.Btn_StartDownload.UseVisualStyleBackColor = true;
            this.Btn_StartDownload.Click += new System.EventHandler(this.Btn_StartDownload_Click);
            // 
            // Text_TotalBoard
            // 
            this.Text_TotalBoard.Location = new System.Drawing.Point(124, 6);
            this.Text_TotalBoard.Name = "Text_TotalBoard";
            this.Text_TotalBoard.Size = new System.Drawing.Size(57, 22);
            this.Text_TotalBoard.TabIndex = 2;
            // 
            // Text_FirmwareName
            // 
            this.Text_FirmwareName.BackColor = System.Drawing.Color.FromArgb(192, 255, 255);
            this.Text_FirmwareName.ForeColor = System.Drawing.Color.FromArgb(64, 0, 0);
            this.Text_FirmwareName.Location = new System.Drawing.Point(110, 21);
            this.Text_FirmwareName.Name = "Text_FirmwareName";
            this.Text_FirmwareName.ReadOnly = true;
            this.Text_FirmwareName.Size = new System.Drawing.Size(162, 22);
            this.Text_FirmwareName.TabIndex = 3;
            // 
            // Text_FirmwareUpdateDate
            // 
            this.Text_FirmwareUpdateDate.BackColor = System.Drawing.Color.FromArgb(192, 255, 255);
            this.Text_FirmwareUpdateDate.ForeColor = System.Drawing.Color.FromArgb(64, 0, 0);
            this.Text_FirmwareUpdateDate.Location = new System.Drawing.Point(110, 49);
            this.Text_FirmwareUpdateDate.Name = "Text_FirmwareUpdateDate";
            this.Text_FirmwareUpdateDate.ReadOnly = true;
            this.Text_FirmwareUpdateDate.Size = new System.Drawing.Size(162, 22);
            this.Text_FirmwareUpdateDate.TabIndex = 3;
            // 
            // Text_FirmwareSize
            // 
            this.Text_FirmwareSize.BackColor = System.Drawing.Color.FromArgb(192, 255, 255);
            this.Text_FirmwareSize.ForeColor = System.Drawing.Color.FromArgb(64, 0, 0);
            this.Text_FirmwareSize.Location = new System.Drawing.Point(110, 77);
            this.Text_FirmwareSize.Name = "Text_FirmwareSize";
            this.Text_FirmwareSize.ReadOnly = true;
            this.Text_FirmwareSize.Size = new System.Drawing.Size(162, 22);
            this.Text_FirmwareSize.TabIndex = 3;
            // 
            // Text_NewFirmwareName
            // 
            this.Text_NewFirmwareName.BackColor = System.Drawing.Color.FromArgb(255, 255, 192);
            this.Text_NewFirmwareName.ForeColor = System.Drawing.Color.FromArgb(0, 0, 64);
            this.Text_NewFirmwareName.Location = new System.Drawing.Point(121, 49);
            this.Text_NewFirmwareName.Name = "Text_NewFirmwareName";
            this.Text_NewFirmwareName.Size = new System.Drawing.Size(151, 22);
            this.Text_NewFirmwareName.TabIndex = 3;
            // 
            // Text_NewFirmwareUpdateDate
            // 
            this.Text_NewFirmwareUpdateDate.BackColor = System.Drawing.Color.FromArgb(255, 255, 192);
            this.Text_NewFirmwareUpdateDate.ForeColor = System.Drawing.Color.FromArgb(0, 0, 64);
            this.Text_NewFirmwareUpdateDate.Location = new System.Drawing.Point(121, 77);
            this.Text_NewFirmwareUpdateDate.Name = "Text_NewFirmwareUpdateDate";
            this.Text_NewFirmwareUpdateDate.Size = new System.Drawing.Size(151, 22);
            this.Text_NewFirmwareUpdateDate.TabIndex = 3;
            // 
            // Text_NewFirmwareSize
            // 
            this.Text_NewFirmwareSize.BackColor = System.Drawing.Color.FromArgb(255, 255, 192);
            this.Text_NewFirmwareSize.ForeColor = System.Drawing.Color.FromArgb(0, 0, 64);
            this.Text_NewFirmwareSize.Location = new System.Drawing.Point(121, 105);
            this.Text_NewFirmwareSize.Name = "Text_NewFirmwareSize";
            this.Text_NewFirmwareSize.Size = new System.Drawing.Size(151, 22);
            this.Text_NewFirmwareSize.TabIndex = 3;
            // 
            // ProgressBar_Downloading
            // 
            this.ProgressBar_Downloading.Location = new System.Drawing.Point(135, 328);
            this.ProgressBar_Downloading.Name = "ProgressBar_Downloading";
            this.ProgressBar_Downloading.Size = new System.Drawing.Size(157, 30);
            this.ProgressBar_Downloading.TabIndex = 4;
            // 
            // Text_NewFullFileName
            // 
            this.Text_NewFullFileName.BackColor = System.Drawing.Color.FromArgb(255, 255, 192);
            this.Text_NewFullFileName.ForeColor = System.Drawing.Color.FromArgb(0, 0, 64);
            this.Text_NewFullFileName.Location = new System.Drawing.Point(8, 21);
            this.Text_NewFullFileName.Name = "Text_NewFullFileName";
            this.Text_NewFullFileName.Size = new System.Drawing.Size(264, 22);
            this.Text_NewFullFileName.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(106, 12);
            this.label1.TabIndex = 5;
            this.label1.Text = "Total Module Count :";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 38);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(88, 12);
            this.label2.TabIndex = 5;
            this.label2.Text = "All Modules List :";
            // 
            // Group_CurrentFirmware
            // 
            this.Group_CurrentFirmware.Controls.Add(this.Text_FirmwareUpdateDate);
            this.Group_CurrentFirmware.Controls.Add(this.label5);
            this.Group_CurrentFirmware.Controls.Add(this.label4);
            this.Group_CurrentFirmware.Controls.Add(this.label3);
            this.Group_CurrentFirmware.Controls.Add(this.Text_FirmwareName);
            this.Group_CurrentFirmware.Controls.Add(this.Text_FirmwareSize);
            this.Group_CurrentFirmware.Location = new System.Drawing.Point(14, 66);
            this.Group_CurrentFirmware.Name = "Group_CurrentFirmware";
            this.Group_CurrentFirmware.Size = new System.Drawing.Size(278, 110);
            this.Group_CurrentFirmware.TabIndex = 6;
            this.Group_CurrentFirmware.TabStop = false;
            this.Group_CurrentFirmware.Text = "Current Firmware Information";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(27, 80);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(77, 12);
            this.label5.TabIndex = 5;
            this.label5.Text = "Firmware Size :";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(6, 52);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(98, 12);
            this.label4.TabIndex = 5;
            this.label4.Text = "File Modified Date :";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(19, 24);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(85, 12);
            this.label3.TabIndex = 5;
            this.label3.Text = "Firmware Name :";
            // 
            // Group_NewFirmware
            // 
            this.Group_NewFirmware.Controls.Add(this.Text_NewFullFileName);
            this.Group_NewFirmware.Controls.Add(this.label8);
            this.Group_NewFirmware.Controls.Add(this.Text_NewFirmwareName);
            this.Group_NewFirmware.Controls.Add(this.label7);
            this.Group_NewFirmware.Controls.Add(this.Text_NewFirmwareUpdateDate);
            this.Group_NewFirmware.Controls.Add(this.label6);
            this.Group_NewFirmware.Controls.Add(this.Text_NewFirmwareSize);
            this.Group_NewFirmware.Location = new System.Drawing.Point(14, 184);
            this.Group_NewFirmware.Name = "Group_NewFirmware";
            this.Group_NewFirmware.Size = new System.Drawing.Size(278, 138);
            this.Group_NewFirmware.TabIndex = 7;
            this.Group_NewFirmware.TabStop = false;
            this.Group_NewFirmware.Text = "New Firmware Information";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(38, 108);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(77, 12);
            this.label8.TabIndex = 5;
            this.label8.Text = "Firmware Size :";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(17, 80);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(98, 12);
            this.label7.TabIndex = 5;
            this.label7.Text = "File Modified Date :";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(57, 52);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(58, 12);
            this.label6.TabIndex = 5;
            this.label6.Text = "File Name :";
            // 
            // Btn_Info
            // 
            this.Btn_Info.Image = global::DownloadFirmware.Properties.Resources.i_icon;
            this.Btn_Info.Location = new System.Drawing.Point(256, 12);
            this.Btn_Info.Name = "Btn_Info";
            this.Btn_Info.Size = new System.Drawing.Size(36, 32);
            this.Btn_Info.TabIndex = 1;
            this.Btn_Info.UseVisualStyleBackColor = true;
            this.Btn_Info.Click += new System.EventHandler(this.Btn_Info_Click);
            // 
            // DownLoad
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(306, 365);
            this.Controls.Add(this.Group_NewFirmware);
            this.Controls.Add(this.Group_CurrentFirmware);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ProgressBar_Downloading);
            this.Controls.Add(this.Btn_Info);
            this.Controls.Add(this.Text_TotalBoard);
            this.Controls.Add(this.Btn_StartDownload);
            this.Controls.Add(this.ComboBox_ActiveBoard);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "DownLoad";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "CPM/DNM Update Firmware";
            this.Load += new System.EventHandler(this.DownLoad_Load);
            this.Shown += new System.EventHandler(this.DownLoad_Shown);
            this.Group_CurrentFirmware.ResumeLayout(false);
            this.Group_CurrentFirmware.PerformLayout();
            this.Group_NewFirmware.ResumeLayout(false);
            this.Group_NewFirmware.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Timer Timer_Downloading;
        private System.Windows.Forms.Timer Timer_SearchDownloadModeModules;
        private System.Windows.Forms.ComboBox ComboBox_ActiveBoard;
        private System.Windows.Forms.Button Btn_StartDownload;
        private System.Windows.Forms.TextBox Text_TotalBoard;
        private System.Windows.Forms.TextBox Text_FirmwareName;
        private System.Windows.Forms.TextBox Text_FirmwareUpdateDate;
        private System.Windows.Forms.TextBox Text_FirmwareSize;
        private System.Windows.Forms.TextBox Text_NewFirmwareName;
        private System.Windows.Forms.TextBox Text_NewFirmwareUpdateDate;
        private System.Windows.Forms.TextBox Text_NewFirmwareSize;
        private System.Windows.Forms.ProgressBar ProgressBar_Downloading;
        private System.Windows.Forms.TextBox Text_NewFullFileName;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.GroupBox Group_CurrentFirmware;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.GroupBox Group_NewFirmware;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Button Btn_Info;
    }

    // ================================================================================================
    #region || Get Read_COM API ||
    public class WMIClass
    {
        //============================================================
        #region || CONSTANT ||
        private const byte ControlSetNo = 5;
        #endregion

        //============================================================
        #region || EXTERNAL OPERATIONS ||

        public String[] ScanComPort()
        {
            
            // Lists serial ports that belong to the USB device named below and answer a probe.
            // Value names under SerialComm are filtered, and each kept name's data is matched
            // against the PortName of every instance of that device in each control set; a match
            // is opened and probed, and answering ports are written back into RegList from index
            // 0, with TempNum counting them.
            RegistryKey tHKLa = Registry.LocalMachine;
            RegistryKey tHKLs = tHKLa.OpenSubKey("Hardware\\DeviceMap\\SerialComm");
            // Without the SerialComm key there are no ports, so an empty array is returned.
            if (tHKLs == null)
                return new String[0];


            byte TempNum = 0x00;
            String[] RegList = tHKLs.GetValueNames();
            foreach (String RegName in RegList)
            {
                // Only value names containing Serial, 756X or 756x are examined.
                if ((!RegName.Contains("Serial")) && (!RegName.Contains("756X")) && (!RegName.Contains("756x")))
                    continue;
                // Five control sets are tried in order, matching ControlSetNo.
                string[] ControlSet = { "ControlSet001", "ControlSet002", "ControlSet003", "ControlSet004", "CurrentControlSet" };
                for (int i = 0; i < ControlSetNo; i++)
                {
                    // HKEY_LOCAL_MACHINE\SYSTEM\ControlSet00X\Enum\USB\Vid_067b&Pid_2303\[DEV]\Device Parameters, 
                    RegistryKey tHKLa1 = Registry.LocalMachine;
                    RegistryKey tHKLs1 = tHKLa1.OpenSubKey(@"SYSTEM\" + ControlSet[i] + @"\Enum\USB\Vid_067b&Pid_2303");

                    if (tHKLs1 != null)
                    {
                        for (int Ji = 0; Ji < tHKLs1.SubKeyCount; Ji++)
                        {
                            String[] Reg2List = tHKLs1.GetSubKeyNames();

                            RegistryKey tHKLs2 = tHKLs1.OpenSubKey(Reg2List[Ji]);

                            RegistryKey tHKLs3 = tHKLs2.OpenSubKey("Device Parameters");

                            String value = (String)tHKLs3.GetValue("PortName");
                            tHKLs3.Close();
                            tHKLs2.Close();

                            // The instance's PortName is compared with the SerialComm data for the
                            // current value name.
                            if (value == (String)tHKLs.GetValue(RegName))
                            {
                                byte z = 0;
                                // Skips a port already in RegList[0..TempNum); at most one port is
                                // added per value name, so TempNum never passes the current name's
                                // index and the writes only overwrite names already visited.
                                for (; z < TempNum; z++)
                                {
                                    if (value == RegList[z])    // Repeated Port.
                                        break;
                                }
                                if (z >= TempNum)
                                {   // No repeated Port found.
                                    SerialPort TempPort;
                                    // Opened at 921600 baud, 8 data bits, no parity and one stop
                                    // bit, with short timeouts so a silent port fails quickly.
                                    TempPort = new SerialPort(value, 921600, Parity.None, 8, StopBits.One);
                                    TempPort.ReadTimeout = 80;
                                    TempPort.WriteTimeout = 50;

                                    //============================================================
                                    try
                                    {
                                        TempPort.Open();
                                        // One probe line is sent and one reply line read; the port
                                        // is kept only if the reply contains the expected text.
                                        TempPort.WriteLine("$00M");
                                        String tBuf = TempPort.ReadLine();
                                        if (tBuf.Contains("!007565CPM"))
                                        {
                                            RegList[TempNum] = value;
                                            TempNum++;
                                        }
                                        TempPort.Close();
                                        // Setting i ends the control-set loop once the break below
                                        // leaves the instance loop, so after one probe, answered
                                        // or not, the next value name is examined.
                                        i = ControlSetNo;   // Leave for(...
                                    }
                                    catch (System.InvalidOperationException)
                                    {
                                        // The probe is abandoned and the next instance is tried.
                                        continue;
                                    }
                                    catch
                                    {
                                        // Any other failure, such as a read timeout, closes the
                                        // port and tries the next instance.
                                        TempPort.Close();
                                        continue;
                                    }
                                    //============================================================
                                    break;
                                }
                            }
                        }
                        tHKLs1.Close();
                    }
                }
            }
            tHKLs.Close();
            // Only the first TempNum entries of RegList are found ports, so just those are
            // returned.
            String[] SaveList = new String[TempNum];
            Array.Copy(RegList, SaveList, TempNum);

            return SaveList;
        }

        #endregion

        /// <summary>
        /// Slices a digit string laid out as year(4) month(2) day(2) hour(2) minute(2) second(2)
        /// and parses it as month/day/year time; the string needs at least 14 characters, and
        /// DateTime.Parse reads it with the current culture's settings.
        /// </summary>
        private static DateTime fixdate(string inDate)
        {
            string LDateStr, LMonthStr, LDayStr, LHourStr, Lminutestr, LSecondstr;

            LDateStr = inDate.Substring(0, 4);
            LMonthStr = inDate.Substring(4, 2);
            LDayStr = inDate.Substring(6, 2);
            LHourStr = inDate.Substring(8, 2);
            Lminutestr = inDate.Substring(10, 2);
            LSecondstr = inDate.Substring(12, 2);
            DateTime datearr = DateTime.Parse(LMonthStr + "/" + LDayStr + "/" + LDateStr + " " + LHourStr + ":" + Lminutestr + ":" + LSecondstr);
            return datearr;
        }
    }
    //
    #endregion
    //==============================================
}
