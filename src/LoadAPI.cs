/*
 * Downloads firmware to modules over one of two transports: a serial port speaking a framed binary
 * protocol, or boards driven through imported native functions. Load_SelectDevice parses a device
 * name, such as one built by Load_TotalInDownloadModule, and sets ModuleType, BLOCKSIZE and
 * FirmwareFilter. The download methods that follow branch on ModuleType; while it is empty they
 * send nothing and return Err_NoError. Serial commands go through Send_Receive_CMD or
 * Send_Receive_Download_CMD, which write a frame, read a fixed header and then read either a
 * payload of the stated length or a device error code into the shared RespBuf. Results are ushort
 * error codes, and serial failures also raise modal message boxes.
 */
using System;


namespace DownloadFirmware
{  

    /// <summary>
    /// Holds one session at a time: the shared ComPort, or the board number in Board together with
    /// BoardIsActive. Selecting another device first releases the previous one.
    /// </summary>
    class LoadAPI
    {
        //======================================================
        // Data Type in LoadAPI
        //======================================================
        public struct FirmwareInfo_t
        {
            /// <summary>
            /// Firmware header passed by value to the native download-info call. The MarshalAs
            /// sizes give the arrays fixed inline lengths, so the layout is a 13-byte name, six
            /// date and time bytes, a 2-byte CRC and a 4-byte size, 25 bytes in all.
            /// Load_GetFirmwareInfo reads the same offsets 0, 13, 19 and 21 from its raw buffer.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray,SizeConst = 13)]
            public byte[]   Name;
            /// <summary>
            /// Each date and time part is a single raw byte, copied as given with no range check.
            /// </summary>
            public byte    Year;
            public byte    Month;
            public byte    Day;
            public byte    Hour;
            public byte    Minute;
            public byte    Second;
            /// <summary>
            /// Load_SendFirmwareInfo fills CRC and Size from BitConverter.GetBytes, so they hold
            /// the values in the machine's byte order, low byte first on little-endian hosts.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray,SizeConst = 2)]
            public byte[]   CRC;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray,SizeConst = 4)]
            public byte[]   Size;
        }

        //======================================================
        // Error code in LoadAPI
        //======================================================        
        public const ushort Err_NoError                 = 0;
        /// <summary>
        /// Codes 1 to 10 name local failures. Serial paths can also return a code taken from the
        /// device's reply, which shares this ushort range, so a returned value is not always one of
        /// these constants.
        /// </summary>
        public const ushort Err_WriteError              = 1;
        public const ushort Err_ReadError               = 2;    
        public const ushort Err_AcceError               = 3;
        public const ushort Err_DeviceNotSupport	    = 4;    
        public const ushort Err_ActiveBoardError	    = 5;    
        public const ushort Err_InitialBoardError	    = 6;    
        public const ushort Err_IntoDownloadModeError   = 7;    
        public const ushort Err_EraseFlashError		    = 8;    
        public const ushort Err_SendFirInfoError	    = 9;    
        public const ushort Err_DownloadError		    = 10;    
        /// <summary>
        /// Base timeout in milliseconds for serial commands. Firmware info and data blocks use 30 ×
        /// WaitTime = 30000 ms, which still fits the ushort Timeout_Val parameter (max 65535).
        /// </summary>
        private const ushort WaitTime = 1000;


        //======================================================
        // Common Command
        //======================================================
        const ushort _Load_IntoDownloadMode	= 52;     

        //======================================================
        // API for Local Host 
        //======================================================
        [System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_TotalCM100Board")]
        public static extern ushort CM100_TotalCM100Board();
        /// <summary>
        /// The count functions return how many boards of each kind the native library reports. The
        /// SwitchNo functions map a count index to that board's switch number, and that switch
        /// number is what Load_SelectDevice later passes as BoardNo.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_TotalCPM100Board")]
        public static extern ushort CM100_TotalCPM100Board();
        [System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_TotalDNM100Board")]
        public static extern ushort CM100_TotalDNM100Board();
        [System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_GetCM100BoardSwitchNo")]
        public static extern ushort CM100_GetCM100BoardSwitchNo(byte BoardCntNo, out byte BoardSwitchNo);
        [System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_GetCPM100BoardSwitchNo")]
        public static extern ushort CM100_GetCPM100BoardSwitchNo(byte BoardCntNo, out byte BoardSwitchNo);
        [System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_GetDNM100BoardSwitchNo")]
        public static extern ushort CM100_GetDNM100BoardSwitchNo(byte BoardCntNo, out byte BoardSwitchNo);        
        /// <summary>
        /// ActiveBoard and CloseBoard bracket a board session. Load_SelectDevice calls
        /// BoardIsActive before ActiveBoard and proceeds only when it returns 0.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_ActiveBoard")]
        public static extern ushort CM100_ActiveBoard(byte BoardNo);
        [System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_CloseBoard")]
        public static extern ushort CM100_CloseBoard(byte BoardNo);
        [System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_BoardIsActive")]
		public static extern ushort CM100_BoardIsActive(byte BoardNo);

        /// <summary>
        /// Board-side download steps. The wrappers below treat 0 as success and map other results
        /// to the Err_ constants. The exception is Load_GetFirmwareInfo, which returns the native
        /// code itself.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_Load_Init")]
        public static extern ushort CM100_Load_Init(byte BoardNo);        
        [System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_Load_GetFirmwareInfo")]
        public static extern ushort CM100_Load_GetFirmwareInfo(byte BoardNo, byte[] FileInfo );
		[System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_Load_DeleteFirmware")]
		public static extern ushort CM100_Load_DeleteFirmware(byte BoardNo);
		[System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_Load_RunProgram")]
		public static extern ushort CM100_Load_RunProgram(byte BoardNo);
        [System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_Load_Reset")]
        public static extern ushort CM100_Load_Reset(byte BoardNo);
		[System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_Load_IntoDownloadMode")]
		public static extern ushort CM100_Load_IntoDownloadMode(byte BoardNo);
		[System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_Load_DownloadInfo")]
		public static extern ushort CM100_Load_DownloadInfo(byte BoardNo, FirmwareInfo_t FileInfo);
		[System.Runtime.InteropServices.DllImport("CM100.dll",EntryPoint="CM100_Load_DownloadData")]
		public static extern ushort CM100_Load_DownloadData(byte BoardNo, ushort BlockNo, byte[]  DataBuf, ushort DataLength);
                
        //======================================================
        // Data Type for COM
        //======================================================
        private byte[] SendBuf = new byte[256];  
        /// <summary>
        /// Shared reply buffer for both Send_Receive methods: the header sits at offset 0 and the
        /// payload follows at offset 6 or 10. Load_GetFirmwareInfo reads it right after its own
        /// command, so no other serial command may run in between. A payload that would run past
        /// the buffer's 256 bytes makes the read throw inside CmdRead, which returns Err_ReadError.
        /// </summary>
        private byte[] RespBuf = new byte[256];   
        /// <summary>
        /// Shared by the session and by Load_TotalInDownloadModule, which reconfigures, opens and
        /// closes this same object for each port it probes. A scan that probes any port therefore
        /// ends an open serial session.
        /// </summary>
        public System.IO.Ports.SerialPort ComPort = new System.IO.Ports.SerialPort();  
        private Crc16 CrcCalculate = new Crc16();
        /// <summary>
        /// Load_SelectDevice sets this only after a board has passed activation and Load_Init.
        /// While it is set, switching device first runs the board's program and then closes the
        /// board.
        /// </summary>
        public bool BoardIsActive;
        public byte Board;
        /// <summary>
        /// Holds "COM", "Board", "Slot" or empty, as set by Load_SelectDevice. Most methods test it
        /// with Contains, while ClosePrevioueType compares it for equality.
        /// </summary>
        public string ModuleType = "";
        /// <summary>
        /// Pairs of description and file pattern separated by '|', chosen by transport and module
        /// kind. Unsupported kinds get a single placeholder pair.
        /// </summary>
        public string FirmwareFilter = "";
        /// <summary>
        /// Data bytes per firmware block for the selected transport. Serial uses 1024, which with
        /// the 12-byte header fits the 1500-byte frame in Load_SendFirmwareData; boards use 8186.
        /// Selecting Slot leaves the previous value in place.
        /// </summary>
        public UInt32 BLOCKSIZE;

        /// <summary>
        /// Constructor 
        /// </summary>
        public LoadAPI()
        {      
            ModuleType = "";
        }

        /// <summary>
        /// Command Low Byte and High Byte split
        /// </summary>
        /// <param name="CMD">Command (2 bytes)</param>
        /// <param name="LSB">Command Low Byte</param>
        /// <param name="MSB">Command High Byte</param>
        private void CMD_LSB_MSB(UInt16 CMD, out byte LSB, out byte MSB)
        {
            // Splits a 16-bit command into bytes, e.g. 0x0134 gives LSB 0x34 and MSB 0x01.
            LSB = (byte)(CMD & 0xFF);
            MSB = (byte)((CMD >> 8) & 0xFF);
        }

        /// <summary>
        /// Write command by COM
        /// </summary>
        /// <param name="wbuf">Command message</param>
        /// <param name="offset">Start count</param>
        /// <param name="count">Command lenght</param>
        /// <param name="err">Error message</param>
        private UInt16 CmdWrite(byte[] wbuf,int offset,int count,out string err)
        {
            err = "";

            try
            {
                // A write that does not finish within ComPort.WriteTimeout, or fails for any other
                // reason, becomes Err_WriteError with the exception text in err. Callers never see
                // the exception itself.
                ComPort.Write(wbuf, offset, count);
                return 0;
            }
            catch (Exception Ex)          
            {
                err = Ex.Message;
                return Err_WriteError;
            }
        }

        /// <summary>
        /// Read command by ComPort
        /// </summary>
        /// <param name="rbuf">Respond message</param>
        /// <param name="offset">Start count</param>
        /// <param name="count">Respond data length</param>
        /// <param name="err">Error message</param>
        private UInt16 CmdRead(byte[] rbuf, int offset, int count, out string err)
        {
            int ReadDataLen = 0;
            err = "";

            try
            {
                // SerialPort.Read may return fewer bytes than asked, so the loop advances offset
                // and shrinks count until the whole count has arrived. Example: 6 bytes that
                // arrive as 4 and then 2 take two passes, the second reading 2 bytes at offset 4.
                // ReadTimeout applies to each Read call, so a stalled line throws
                // TimeoutException, which is returned as Err_ReadError.
                while (true)
                {
                    ReadDataLen = ComPort.Read(rbuf, offset, count);
                    if (ReadDataLen < count)
                    {
                        offset += ReadDataLen;
                        count -= ReadDataLen;
                        ReadDataLen = 0;
                    }
                    else
                    {
                        break;
                    }
                }

                return 0;
            }
            catch (System.Exception Ex)
            {
                err = Ex.Message;
                return Err_ReadError;
            }
        }

        /// <summary>
        /// Send command and Receive respond [COM]
        /// </summary>
        /// <param name="SendCount">Write message buffer count</param>
        /// <param name="Timeout_Val">Time out setting (unit: mS)</param>
        /// <param name="MSGID">Message ID shown on error</param>
        private UInt16 Send_Receive_CMD(UInt16 SendCount, UInt16 Timeout_Val, UInt16 MSGID)
        {
            // The reply header is 6 bytes with a ushort at offset 4. A value of 0xFFFF means a
            // 2-byte device error code follows, 0 means there is no payload, and any other value
            // is the payload length. The method sends SendCount bytes of SendBuf, so the caller
            // must fill SendBuf first.
            UInt16 Read;
            UInt16 rcvbuf;
            UInt16 ErrCode;
            string Err;

            try
            {
                // Both timeouts are set on every call, replacing the 100 ms set when the port was
                // selected.
                ComPort.WriteTimeout = Timeout_Val;
                ComPort.ReadTimeout = Timeout_Val;
                ErrCode = CmdWrite(SendBuf, 0, SendCount, out Err);
                if (ErrCode != 0)
                {
                    System.Windows.Forms.MessageBox.Show(Err + "\r\nMSGID: " + MSGID.ToString()
                        + "\r\nErr Code: " + ErrCode.ToString(), "Write Error",
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Hand);
                    return ErrCode;
                }

                RespBuf.Initialize();
                // A fixed 50 ms pause separates the write from the first read.
                System.Threading.Thread.Sleep(50);
                ErrCode = CmdRead(RespBuf, 0, 6, out Err);
                if (ErrCode != 0)
                {
                    System.Windows.Forms.MessageBox.Show(Err + "\r\nMSGID: " + MSGID.ToString()
                        + "\r\nErr Code: " + ErrCode.ToString(), "Read Error",
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Hand);
                    return ErrCode;
                }

                // The length field is decoded with BitConverter, so it is read in host byte order.
                rcvbuf = BitConverter.ToUInt16(RespBuf, 4);
                if (rcvbuf == 65535)
                {
                    // The error code occupies RespBuf[6..7] and is returned at the end as the
                    // method's result.
                    ErrCode = CmdRead(RespBuf, 6, 2, out Err);
                    if (ErrCode != 0)
                    {
                        System.Windows.Forms.MessageBox.Show(Err + "\r\nMSGID: " + MSGID.ToString()
                            + "\r\nErr Code: " + ErrCode.ToString(), "Read Error Code",
                            System.Windows.Forms.MessageBoxButtons.OK, 
                            System.Windows.Forms.MessageBoxIcon.Hand);
                        return ErrCode;
                    }

                    Read = 1;
                }
                else if(rcvbuf == 0)
                {
                    ErrCode = 0;
                    Read = 0;
                }
                else
                {
                    // The read timeout grows with the payload: Timeout_Val 1000 and a length of 40
                    // give 1000 × 40 / 2 = 20000 ms per read.
                    ComPort.ReadTimeout = (Timeout_Val * rcvbuf) / 2;
                    ErrCode = CmdRead(RespBuf, 6, rcvbuf, out Err);
                    if (ErrCode != 0)
                    {
                        System.Windows.Forms.MessageBox.Show(Err + "\r\nMSGID: " + MSGID.ToString()
                            + "\r\nErr Code: " + ErrCode.ToString(), "Read Error",
                            System.Windows.Forms.MessageBoxButtons.OK, 
                            System.Windows.Forms.MessageBoxIcon.Hand);
                        return ErrCode;
                    }

                    Read = 0;
                }          

                if (ErrCode != 0)
                {
                    System.Windows.Forms.MessageBox.Show("MSGID: " + MSGID.ToString()
                        + "\r\nErr Code: " + ErrCode.ToString(), "Read Error",
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Hand);
                    return ErrCode;
                }
                else if (Read == 1)
                {
                    // A device-reported error code is passed through unchanged and shows no
                    // message box, unlike the local failures above.
                    ErrCode = BitConverter.ToUInt16(RespBuf, 6);
                    return ErrCode;
                }
                else
                {
                    return 0;
                }
            }
            catch (System.Exception Ex)
            {
                // Any exception outside CmdWrite and CmdRead ends in a dialog tagged with MSGID
                // and returns Err_AcceError.
                System.Windows.Forms.MessageBox.Show(Ex.Message + "\r\nMSGID: " + MSGID.ToString(), 
                    "Download Error",
                    System.Windows.Forms.MessageBoxButtons.OK, 
                    System.Windows.Forms.MessageBoxIcon.Hand);
                return Err_AcceError;
            }
        }

        /// <summary>
        /// Send command and Receive respond [COM]
        /// </summary>
        /// <param name="CommMsg">Send message</param>
        /// <param name="SendCount">Write message buffer count</param>
        /// <param name="Timeout_Val">Time out setting (unit: mS)</param>
        /// <param name="MSGID">Message ID shown on error</param>
        private UInt16 Send_Receive_Download_CMD(byte[] CommMsg,
                                            UInt16 SendCount,
                                            UInt16 Timeout_Val, 
                                            UInt16 MSGID)
        {
            // Same flow as Send_Receive_CMD, but for the 10-byte frames. The caller's CommMsg is
            // sent instead of SendBuf. The reply header is 10 bytes with a UInt32 length at offset
            // 6, and 0xFFFFFFFF flags a 2-byte error code at offset 10. Any payload lands at
            // RespBuf[10] onward.
            UInt16 ErrCode;
            UInt16 Read;
            UInt32 rcvbuf;
            string Err;
            try
            {
                ComPort.WriteTimeout = Timeout_Val;
                ComPort.ReadTimeout = Timeout_Val;
                ErrCode = CmdWrite(CommMsg, 0, SendCount, out Err);
                if (ErrCode != 0)
                {

                    System.Windows.Forms.MessageBox.Show(Err + "\r\nMSGID: " + 
                        MSGID.ToString() + "\r\nErr Code: " + ErrCode.ToString(), "Write Error",
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Hand);
                    return ErrCode;
                }

                RespBuf.Initialize();
                System.Threading.Thread.Sleep(50);
                ErrCode = CmdRead(RespBuf, 0, 10, out Err);
                if (ErrCode != 0)
                {
                    System.Windows.Forms.MessageBox.Show(Err + "\r\nMSGID: " + MSGID.ToString() + 
                        "\r\nErr Code: " + ErrCode.ToString(), "Read Error", 
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Hand);
                    return ErrCode;
                }

                rcvbuf = BitConverter.ToUInt32(RespBuf, 6);
                if (rcvbuf == 0xffffffff)
                {
                    ErrCode = CmdRead(RespBuf, 10, 2, out Err);
                    if (ErrCode != 0)
                    {
                        System.Windows.Forms.MessageBox.Show(Err + "\r\nMSGID: " + MSGID.ToString() + 
                            "\r\nErr Code: " + ErrCode.ToString(), "Read Error Code", 
                            System.Windows.Forms.MessageBoxButtons.OK, 
                            System.Windows.Forms.MessageBoxIcon.Hand);
                        return ErrCode;
                    }
                    Read = 1;
                }
                else if(rcvbuf == 0)
                {
                    ErrCode = 0;
                    Read = 0;
                }
                else
                {
                    // Computed in unsigned 32-bit arithmetic and then cast to int. With 30000 ms
                    // and a 24-byte payload, the read timeout becomes 30000 × 24 / 2 = 360000 ms.
                    ComPort.ReadTimeout = (int)((Timeout_Val * rcvbuf) / 2);
                    ErrCode = CmdRead(RespBuf, 10, (int)rcvbuf, out Err);
                    if (ErrCode != 0)
                    {
                        System.Windows.Forms.MessageBox.Show(Err + "\r\nMSGID: " + MSGID.ToString() +
                            "\r\nErr Code: " + ErrCode.ToString(), "Read Error", 
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Hand);
                        return ErrCode;
                    }

                    Read = 0;
                }

                if (ErrCode != 0)
                {
                    System.Windows.Forms.MessageBox.Show("MSGID: " + MSGID.ToString() + 
                        "\r\nErr Code: " + ErrCode.ToString(), "Read Error", 
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Hand);
                    return ErrCode;
                }
                else if (Read == 1)
                {
                    // The device's error code at RespBuf[10..11] is returned directly.
                    ErrCode = BitConverter.ToUInt16(RespBuf, 10);
                    return ErrCode;
                }
                else
                {
                    return 0;
                }
            }
            catch (System.Exception Ex)
            {
                System.Windows.Forms.MessageBox.Show(Ex.Message + "\r\nMSGID: " + MSGID.ToString(), 
                    "Download Error",
                    System.Windows.Forms.MessageBoxButtons.OK, 
                    System.Windows.Forms.MessageBoxIcon.Hand);
                return Err_AcceError;
            }
        }

        /// <summary>
        /// Calculate CRC data
        /// </summary>
        /// <param name="DataBuf">Data buffer</param>
        /// <param name="DataLen">Data length</param>
        /// <returns>CRC value</returns>
        public UInt16 Load_CalculatedCRC(byte[] DataBuf, int DataLen)
        {
            // Delegates to the Crc16 instance created along with this object.
            return CrcCalculate.ComputeChecksum(DataBuf, DataLen);
        }
        
        /// <summary>
        /// Select Communication Device
        /// </summary>
        /// <param name="ModuleName">Load module name</param>
        /// <returns>Error code</returns>
        public UInt16 Load_SelectDevice(string ModuleName)
        {
            // The name must have the form prefix:value. It is tested for COM first, then Board,
            // then Slot, so a board name that contains COM would take the serial branch. A name
            // without ':' makes strValues[1] throw and ends in the catch.
            UInt16 ErrCode;

            try
            {
                if (ModuleName.Contains("COM"))
                {
                    // A scan entry ending in ":COM3" gives PortName "COM3". The module kind is
                    // read from the same full name below.
                    string[] strValues = ModuleName.Split(':');
                    // Any previous session is released first: the port is closed, and an active
                    // board is told to run its program and is then closed.
                    if (ComPort.IsOpen)
                    {
                        ComPort.Close();
                    }

                    if (BoardIsActive)
                    {
                        CM100_Load_RunProgram(Board);
                        CM100_CloseBoard(Board);
                        BoardIsActive = false;
                    }

                    ComPort.PortName = strValues[1];
                    // Serial settings are 921600 baud, 8 data bits, no parity and one stop bit.
                    // The Send_Receive methods replace the 100 ms timeouts on each command.
                    ComPort.BaudRate = 921600;
                    ComPort.DataBits = 8;
                    ComPort.Parity = System.IO.Ports.Parity.None;
                    ComPort.StopBits = System.IO.Ports.StopBits.One;
                    ComPort.ReadTimeout = 100;
                    ComPort.WriteTimeout = 100;
                    ComPort.Open();

                    ModuleType = "COM";
                    BLOCKSIZE = 1024;

                    if (ModuleName.Contains("DNM"))
                    {
                        FirmwareFilter =
                              "I-7565-DNM Firmware File|iDNM*.exe";
                    }
                    else if(ModuleName.Contains("CPM"))
                    {
                        FirmwareFilter =
                         "I-7565-CPM Firmware File|7565C*.exe;CPM86*.exe";
                    }
                    else
                    {
                        FirmwareFilter =
                         "Not support the module|none.non";
                    }

                    return Err_NoError;
                }
                else if (ModuleName.Contains("Board"))
                {
                    string[] strValues = ModuleName.Split(':');
                    byte Board;

                    // The value after ':' must be "Board" followed by digits: "Board3" has length
                    // 6, so Substring(5, 1) gives "3", which selects board 3. Non-numeric text or
                    // a number above 255 throws here, before anything is closed, and ends in the
                    // catch.
                    Board = Convert.ToByte(strValues[1].Substring(5, strValues[1].Length - 5));
                    if (ComPort.IsOpen)
                    {
                        ComPort.Close();
                    }

                    if (BoardIsActive)
                    {
                        // this.Board still holds the old board here, because the local Board
                        // shadows the field until the assignment below.
                        CM100_Load_RunProgram(this.Board);
                        CM100_CloseBoard(this.Board);
                        BoardIsActive = false;
                    }

                    // The field changes before the activation checks. After a failed activation,
                    // Board holds the new number while BoardIsActive stays false.
                    this.Board = Board;

                    if (CM100_BoardIsActive(Board) != Err_NoError)
                    {
                        return Err_ActiveBoardError;
                    }
                    
                    ErrCode = CM100_ActiveBoard(Board);
                    if (ErrCode != Err_NoError)
                    {
                        return Err_ActiveBoardError;
                    }
                                        
                    // If Load_Init fails, the board has already been activated, but BoardIsActive
                    // stays false and ModuleType keeps its previous value.
                    ErrCode = CM100_Load_Init(Board);
                    if (ErrCode != Err_NoError)
                    {
                        return Err_InitialBoardError;
                    }

                    ModuleType = "Board";
                    BoardIsActive = true;
                    BLOCKSIZE = 8186;
                    if (ModuleName.Contains("DNM"))
                    {
                        FirmwareFilter =
                            "PISO-DNM100(U) Firmware File|DNM*.exe|PISO-DNS100(U) Firmware File|DNS*.exe";
                    }
                    else if (ModuleName.Contains("CPM"))
                    {
                        FirmwareFilter =
                            "PISO-CPM100(U) Firmware File|CPM10*.exe";
                    }
                    else
                    {
                        FirmwareFilter =
                         "Not support the module|none.non";
                    }
                    return Err_NoError;
                }
                else if (ModuleName.Contains("Slot"))
                {
                    // Slot is accepted without opening anything, and every later download method
                    // does nothing for it and returns Err_NoError. The port, any active board and
                    // BLOCKSIZE are left as they were.
                    ModuleType = "Slot";
                    FirmwareFilter =
                     "Not support the module|none.non";
                    return Err_NoError;
                }
                else
                {
                    ModuleType = "";
                    FirmwareFilter =
                     "Not support the module|none.non";
                    return Err_DeviceNotSupport;
                }
            }
            catch
            {
                // Any exception, whether from parsing the name, opening the port or a native call,
                // leaves ModuleType empty. Later download calls then become no-ops that return
                // Err_NoError.
                ModuleType = "";
                FirmwareFilter =
                 "Not support the module|none.non";
                return Err_AcceError;
            }
        }

        /// <summary>
        /// Make module into download mode
        /// </summary>
        /// <returns>Error code</returns>
        public UInt16 Load_IntoDownloadMode()
        {
            SendBuf.Initialize();
            
            if (ModuleType.Contains("COM"))
            {          
                ushort ErrCode;

                // GetBytes on the ushort 52 yields two bytes in host order, 52 then 0 on
                // little-endian machines.
                byte[] SendCMD = BitConverter.GetBytes(_Load_IntoDownloadMode);                       
                SendBuf[0] = (byte)'@';                         //STX
                SendBuf[1] = SendCMD[0];                        //Command LSB
                SendBuf[2] = SendCMD[1];                        //Command MSB
                SendBuf[3] = (byte)'!';                         //ETX
                SendBuf[4] = 0;                                 //Count LSB
                SendBuf[5] = 0;                                 //Count MSB
                SendBuf[6] = 0;                                 //CHK

                // MSGID 69 appears in any error dialog so this step can be told apart from the
                // others. A serial error code is returned as is, whereas a board failure is mapped
                // to Err_IntoDownloadModeError.
                ErrCode = Send_Receive_CMD(6, WaitTime, 69);
                if (ErrCode != Err_NoError)
                {
                    return ErrCode;
                }
            }
            else if (ModuleType.Contains("Board"))
            {
                ushort ErrCode;

                ErrCode = CM100_Load_IntoDownloadMode(Board);
                if (ErrCode != Err_NoError)
                {
                    return Err_IntoDownloadModeError;
                }
            }
            else if (ModuleType.Contains("Slot"))
            {
            }                        

            return Err_NoError;
        }

        /// <summary>
        /// Check module is in download mode
        /// </summary>
        /// <returns>Error code</returns>
        public UInt16 Load_InDownloadMode()
        {
            // Download-mode frames are 10 bytes: three signature bytes, '@', a one-byte command,
            // '!' and a UInt32 payload length at bytes 6 to 9. Command 1 carries no payload, so
            // its length is 0. Boards and slots are not queried and always report success.
            if (ModuleType.Contains("COM"))
            {
                ushort ErrCode;
                byte[] SendCMD = new byte[50];  // Sendcmd == sendbuffer  
                SendCMD[0] = 70;//F
                SendCMD[1] = 73;//I
                SendCMD[2] = 82;//R
                SendCMD[3] = (byte)'@';                         
                SendCMD[4] = 1;
                SendCMD[5] = (byte)'!';
                SendCMD[6] = 0;
                SendCMD[7] = 0;
                SendCMD[8] = 0;
                SendCMD[9] = 0;                
                ErrCode = this.Send_Receive_Download_CMD(SendCMD, 10,WaitTime, 71 );
                if (ErrCode != Err_NoError)
                {
                    return ErrCode;
                }
            }
            else if (ModuleType.Contains("Board"))
            {
                   
            }
            else if (ModuleType.Contains("Slot"))
            {
            }  

            return Err_NoError;
        }

        /// <summary>
        /// Total number of device that in download mode
        /// </summary>
        /// <param name="TotalModules">Number of module that in download mode</param>
        /// <returns></returns>
        public UInt16 Load_TotalInDownloadModule(out byte TotalModules, out string[] PortList)
        {                      
            // Boards are listed first, CPM before DNM, each group in ascending switch number,
            // followed by serial ports. Every entry has the form kind:location that
            // Load_SelectDevice parses.
            UInt16 TotalCPM100Module = 0;
            UInt16 TotalDNM100Module = 0;
            UInt16 TotalCOMModule = 0;
            string[] AllPortList = null;

            // PortList is sized to the count of boards and ports reported, and TotalModules counts
            // the entries actually filled. Entries past TotalModules stay null.
            TotalModules = 0;
            try
            {
                // Any exception from the native count calls, such as the library failing to load,
                // leaves both counts at zero so that only serial ports are scanned.
                TotalCPM100Module = CM100_TotalCPM100Board();
                TotalDNM100Module = CM100_TotalDNM100Board();
            }
            catch
            {
                TotalCPM100Module = 0;
                TotalDNM100Module = 0;
            }
            // Serial ports whose module answers the probe.
            AllPortList = new WMIClass().ScanComPort();
            TotalCOMModule = (UInt16)AllPortList.Length;
            PortList = new string[TotalCPM100Module + TotalDNM100Module + TotalCOMModule]; 

            if(TotalCPM100Module!=0)
            {                
                // ScanBoardList marks switch numbers 0 to 15. This sorts boards by switch number
                // and folds duplicates into one entry, so switch numbers 3 and 1 list Board1 and
                // then Board3. A count index whose lookup fails is skipped.
                byte[] ScanBoardList = new byte[16];
                byte Board;
                ushort ErrCode;

                ScanBoardList.Initialize();
                for (int i = 0; i < TotalCPM100Module; i++)
                {
                    Board = 0;
                    ErrCode = CM100_GetCPM100BoardSwitchNo((byte)i, out Board);
                    if (ErrCode == Err_NoError)
                    {
                        ScanBoardList[Board] = 1;
                    }
                }
                for (int i = 0; i < 16; i++)
                {
                    if (ScanBoardList[i] == 1)
                    {
                        PortList[TotalModules] = "CPM100(U):" + "Board" + i.ToString();
                        TotalModules++;
                    }
                }
            }


            if (TotalDNM100Module != 0)
            {
                byte[] ScanBoardList = new byte[16];
                byte Board;
                ushort ErrCode;

                ScanBoardList.Initialize();
                for (int i = 0; i < TotalDNM100Module; i++)
                {
                    Board = 0;
                    ErrCode = CM100_GetDNM100BoardSwitchNo((byte)i, out Board);
                    if (ErrCode == Err_NoError)
                    {
                        ScanBoardList[Board] = 1;
                    }
                }
                for (int i = 0; i < 16; i++)
                {
                    if (ScanBoardList[i] == 1)
                    {
                        PortList[TotalModules] = "DNM100(U):" + "Board" + i.ToString();
                        TotalModules++;
                    }
                }
            }

            if (TotalCOMModule != 0)
            {
                for (int i = 0; i < AllPortList.Length; i++)
                {
                    try
                    {
                        // If ComPort is already open, setting PortName throws, the last catch
                        // drops the exception and the port is skipped, but the Close below still
                        // closes it.
                        ComPort.PortName = AllPortList[i];
                        ComPort.BaudRate = 921600;
                        ComPort.DataBits = 8;
                        ComPort.Parity = System.IO.Ports.Parity.None;
                        ComPort.StopBits = System.IO.Ports.StopBits.One;
                        ComPort.Open();
                        
                        ComPort.WriteTimeout = 50;
                        ComPort.ReadTimeout = 80;
                        // Sends "$00M" followed by the port's NewLine, then waits for one reply
                        // line within the 80 ms read timeout.
                        ComPort.WriteLine("$00M");                           //4cr
                        System.Threading.Thread.Sleep(50);
                        string ModuleName = ComPort.ReadLine();
                    
                        // A reply that passes the first check and contains CPM or DNM is listed
                        // with the matching prefix. Any other reply adds no entry.
                        if (ModuleName.Contains("7565"))
                        {
                            if (ModuleName.Contains("CPM"))
                            {
                                PortList[TotalModules] = "I7565CPM:" + AllPortList[i];
                                TotalModules++;
                            }
                            else if (ModuleName.Contains("DNM"))
                            {
                                PortList[TotalModules] = "I7565DNM:" + AllPortList[i];
                                TotalModules++;
                            }
                        }                    	
                    }
                    catch (TimeoutException)
                    {
                        // A port that opens but gives no line in time is still listed, with the
                        // DNM prefix.
                        PortList[TotalModules] = "I7565DNM:" + AllPortList[i];
                        TotalModules++;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // A port whose Open is refused with UnauthorizedAccessException is listed
                        // as busy rather than skipped.
                        PortList[TotalModules] = "Com Port Busy:" + AllPortList[i];
                        TotalModules++;
                    }
                    catch (Exception)
                    {
                    }
                    // The port is closed after every probe, whatever the outcome, so the shared
                    // port is left closed when the scan ends.
                    ComPort.Close();
                }
            }

            return Err_NoError;
        }

        /// <summary>
        /// Get Firmware information
        /// </summary>
        /// <param name="FileName">File name list</param>
        /// <param name="Year">Year List</param>
        /// <param name="Month">Month List</param>
        /// <param name="Day">Day List</param>
        /// <param name="Hour">Hour List</param>
        /// <param name="Minute">Minute List</param>
        /// <param name="Second">Second List</param>
        /// <param name="CRC">CRC check number list</param>
        /// <param name="FileSize">File size list</param>
        /// <returns></returns>
        public UInt16 Load_GetFirmwareInfo( out string FileName,
                                            out byte Year,
                                            out byte Month,
                                            out byte Day,
                                            out byte Hour,
                                            out byte Minute,
                                            out byte Second,
                                            out UInt16 CRC,
                                            out UInt32 FileSize)
        {
            // The out parameters are zeroed at the start of the try and again in the catch,
            // because C# requires them to be assigned on every path. Slot and empty types return
            // these zeros with Err_NoError.
            try
            {
                FileName = "";
                Year = 0;
                Month = 0;
                Day = 0;
                Hour = 0;
                Minute = 0;
                Second = 0;
                CRC = 0;
                FileSize = 0;
                if (ModuleType.Contains("COM"))
                {
                    ushort ErrCode;
                    byte[] SendCMD = new byte[50];  // Sendcmd == sendbuffer  
                    SendCMD[0] = 70;//F
                    SendCMD[1] = 73;//I
                    SendCMD[2] = 82;//R
                    SendCMD[3] = (byte)'@';                         
                    // Command 2 sends no payload. The reply payload starts at RespBuf[10] and is
                    // parsed below.
                    SendCMD[4] = 2;
                    SendCMD[5] = (byte)'!';
                    SendCMD[6] = 0;
                    SendCMD[7] = 0;
                    SendCMD[8] = 0;
                    SendCMD[9] = 0;                   
                    
                    ErrCode = this.Send_Receive_Download_CMD(SendCMD, 10,WaitTime, 70 );
                    if (ErrCode != Err_NoError)
                    {
                        return ErrCode;
                    }               
                    // Serial reply layout from offset 10: a 12-byte name, six bytes from year to
                    // second, a ushort CRC at 28 and a UInt32 size at 30, 24 bytes in all.
                    // Encoding.Default turns unused zero bytes into NUL characters in FileName
                    // rather than trimming them.
                    FileName = System.Text.Encoding.Default.GetString(RespBuf, 10, 12);
                    Year = RespBuf[22];
                    Month = RespBuf[23];
                    Day = RespBuf[24];
                    Hour = RespBuf[25];
                    Minute = RespBuf[26];
                    Second = RespBuf[27];        
                    CRC = BitConverter.ToUInt16(RespBuf, 28);
                    FileSize = BitConverter.ToUInt32(RespBuf, 30);
                }
                else if (ModuleType.Contains("Board"))
                {
                    byte[] FileInfo = new byte[50];
                    ushort ErrCode;

                    // The native call fills FileInfo with the FirmwareInfo_t layout: a 13-byte
                    // name at 0, date bytes at 13 to 18, the CRC at 19 and the size at 21. A
                    // failure shows a dialog and returns the native code itself.
                    ErrCode = CM100_Load_GetFirmwareInfo(Board, FileInfo);
                    if (ErrCode != Err_NoError)
                    {
                        System.Windows.Forms.MessageBox.Show("Load_GetFirmwareInfo Error!(" + ErrCode.ToString() + ")");
                        return ErrCode;
                    }
                    FileName = System.Text.Encoding.Default.GetString(FileInfo, 0, 13);
                    Year = FileInfo[13];
                    Month = FileInfo[14];
                    Day = FileInfo[15];
                    Hour = FileInfo[16];
                    Minute = FileInfo[17];
                    Second = FileInfo[18];
                    CRC = BitConverter.ToUInt16(FileInfo, 19);
                    FileSize = BitConverter.ToUInt32(FileInfo, 21);
                }
                else if (ModuleType.Contains("Slot"))
                {
                }               
 
                return Err_NoError;
            }
            catch(Exception)
            {
                FileName = "";
                Year = 0;
                Month = 0;
                Day = 0;
                Hour = 0;
                Minute = 0;
                Second = 0;
                CRC = 0;
                FileSize = 0;
                return Err_AcceError;
            }
        }
        
        /// <summary>
        /// Sends the firmware header. On serial it goes as command 3 with a 24-byte payload. On a
        /// board, the stored firmware is erased first and then a FirmwareInfo_t is passed. Any
        /// exception, such as a name too long for the 50-byte frame, returns Err_AcceError.
        /// </summary>
        public UInt16 Load_SendFirmwareInfo(string FileName, 
                                            byte Year, 
                                            byte Month, 
                                            byte Day, 
                                            byte Hour, 
                                            byte Minute, 
                                            byte Second, 
                                            UInt16 CRC,
                                            UInt32 FileSize)
        {
            try
            {
                if (ModuleType.Contains("COM"))
                {
                    ushort ErrCode;
                    byte[] SendCMD = new byte[50];  // Sendcmd == sendbuffer  
                    SendCMD[0] = 70;     //F
                    SendCMD[1] = 73;     //I
                    SendCMD[2] = 82;     //R
                    SendCMD[3] = (byte)'@';                         
                    SendCMD[4] = 3;
                    SendCMD[5] = (byte)'!';
                    // Payload length 24 = 12 name bytes + 6 date bytes + 2 CRC bytes + 4 size
                    // bytes, so the frame sent is 10 + 24 = 34 bytes.
                    SendCMD[6] = 24;
                    SendCMD[7] = 0;
                    SendCMD[8] = 0;
                    SendCMD[9] = 0;
                   
                    byte[] PacketData = System.Text.Encoding.Default.GetBytes(FileName);
                    Array.Copy(PacketData, 0, SendCMD, 10, PacketData.Length);

                    SendCMD[22] = Year;
                    SendCMD[23] = Month;
                    SendCMD[24] = Day;
                    SendCMD[25] = Hour;
                    SendCMD[26] = Minute;
                    SendCMD[27] = Second;

                    byte[] DataByte = BitConverter.GetBytes(CRC);
                    Array.Copy(DataByte, 0, SendCMD, 28, 2);

                    DataByte = BitConverter.GetBytes(FileSize);
                    Array.Copy(DataByte, 0, SendCMD, 30, 4);

                    // The timeout is 30 × WaitTime = 30000 ms, and MSGID 72 tags any dialog.
                    ErrCode = this.Send_Receive_Download_CMD(SendCMD, 34,30 * WaitTime, 72 );
                    if (ErrCode != Err_NoError)
                    {
                        return ErrCode;
                    }
                }
                else if (ModuleType.Contains("Board"))
                {
                    byte[] FileName_Buf, CRC_Buf, Size_Buf;
                    FirmwareInfo_t FileInfo;
                    ushort ErrCode;
                    // Erase All Flash memory
                    ErrCode = CM100_Load_DeleteFirmware(Board);
                    // Erasing comes before the header is sent. A failed erase returns
                    // Err_EraseFlashError without sending it.
                    if (ErrCode != Err_NoError)
                    {
                        return Err_EraseFlashError;
                    }

                    FileInfo = new FirmwareInfo_t();
                    // The arrays are allocated at the SizeConst lengths from FirmwareInfo_t, and
                    // unused name bytes stay zero.
                    FileInfo.Name = new byte[13];
                    FileInfo.CRC = new byte[2];
                    FileInfo.Size = new byte[4];

                    FileName_Buf = System.Text.Encoding.Default.GetBytes(FileName);
                    // A name longer than the 13 name bytes is cut to them.
                    Array.Copy(FileName_Buf, 0, FileInfo.Name, 0, Math.Min(FileName_Buf.Length, FileInfo.Name.Length));

                    FileInfo.Year = Year;
                    FileInfo.Month = Month;
                    FileInfo.Day = Day;
                    FileInfo.Hour = Hour;
                    FileInfo.Minute = Minute;
                    FileInfo.Second = Second;

                    CRC_Buf = BitConverter.GetBytes(CRC);
                    Array.Copy(CRC_Buf, 0, FileInfo.CRC, 0, 2);

                    Size_Buf = BitConverter.GetBytes(FileSize);
                    Array.Copy(Size_Buf, 0, FileInfo.Size, 0, 4);

                    ErrCode = CM100_Load_DownloadInfo(Board, FileInfo);
                    if (ErrCode != Err_NoError)
                    {
                        return Err_SendFirInfoError;
                    }
                }
                else if (ModuleType.Contains("Slot"))
                {
                }

                return Err_NoError;
            }
            catch(Exception)
            {
                return Err_AcceError;
            }
        }

        /// <summary>
        /// Send Firmware Data
        /// </summary>
        /// <param name="BlockIndex">Send block No.</param>
        /// <param name="DataBuf">Send data buffer</param>
        /// <param name="Offset">Offset for start send</param>
        /// <param name="DataLen">Send data lenght (unit:Byte)</param>
        /// <returns>Error code</returns>
        public UInt16 Load_SendFirmwareData(UInt16 BlockIndex,
                                            byte[] DataBuf,
                                            UInt32 Offset,
                                            UInt32 DataLen)
        {
            // The serial frame carries command 4 in its header, a UInt32 count at offset 6, a
            // ushort block index at offset 10, and then the data from offset 12.
            try
            {
                if (ModuleType.Contains("COM"))
                {
                    ushort ErrCode;
                    byte[] fbuf = new byte[1500];
                    byte[] blockArray;
                    byte[] Dataarray;
                    fbuf[0] = 70;//F
                    fbuf[1] = 73;//I
                    fbuf[2] = 82;//R
                    fbuf[3] = (byte)'@';
                    fbuf[4] = 4;
                    fbuf[5] = (byte)'!';
                    // The count covers the 2 block-index bytes plus the data. DataLen 1024 gives a
                    // count of 1026 and a frame of 12 + 1024 = 1036 bytes.
                    Dataarray = BitConverter.GetBytes(DataLen+2);
                    Array.Copy(Dataarray, 0, fbuf, 6, 4);//count
                    blockArray = BitConverter.GetBytes(BlockIndex);//blockindex
                    Array.Copy(blockArray, 0, fbuf, 10, 2);
                    // Data longer than 1488 bytes does not fit the 1500-byte frame after its
                    // 12-byte header. The copy then throws, and the catch returns
                    // Err_DownloadError.
                    Array.Copy(DataBuf, Offset, fbuf, 12, DataLen);

                    // The total frame length is cast to ushort. With WaitTime × 30 the wait is
                    // 30000 ms, and MSGID 73 tags dialogs.
                    ErrCode = this.Send_Receive_Download_CMD(fbuf, (ushort)(12 + DataLen),WaitTime*30, 73);
                    if (ErrCode != Err_NoError)
                    {
                        return ErrCode;
                    }
                }
                else if (ModuleType.Contains("Board"))
                {
                    byte[] DataBuf_Tmp;
                    ushort ErrCode;

                    // The board path copies the slice into its own array of exactly DataLen bytes
                    // before passing it along with the length.
                    DataBuf_Tmp = new byte[DataLen];
                    Array.Copy(DataBuf, Offset, DataBuf_Tmp, 0, DataLen);
                    // Native block numbers start at 1, so the caller's BlockIndex 0 is sent as 1.
                    // DataLen is cast to ushort for the call.
                    ErrCode = CM100_Load_DownloadData(Board, (ushort)(BlockIndex+1), DataBuf_Tmp, (ushort)DataLen);
                    if (ErrCode != Err_NoError)
                    {
                        return Err_DownloadError;
                    }
                }
                else if (ModuleType.Contains("Slot"))
                {
                }
      
                return Err_NoError;
            }
            catch(Exception)
            {
                // Any exception on either path, including a bad Offset or DataLen in the copies,
                // returns Err_DownloadError.
                return Err_DownloadError;
            }
        }

        /// <summary>
        /// Close all IO device
        /// </summary>
        public void ClosePrevioueType()
        {
            // Compares ModuleType for equality, unlike the Contains checks elsewhere, and a Slot
            // type has nothing to close. ModuleType is cleared before closing, so even if the
            // close throws, which is swallowed, the type is already empty.
            if (ModuleType == "")
            {
                return;
            }
            else
            {
                try
                {
                    if (ModuleType == "Board")
                    {
                        ModuleType = "";
                        CM100_CloseBoard(Board);
                    }
                    else if (ModuleType == "COM")
                    {
                        ModuleType = "";
                        ComPort.Close();
                    }
                }
                catch
                {
                }
            }
        }
    }
}
