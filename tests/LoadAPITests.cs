/*
 * Tests the firmware loader against card folders on disk. Cards builds a fresh temporary folder
 * for each test and points CM100_DIR at it, and each subfolder named by a switch number counts as
 * one card. LoadAPI lists and selects those cards, then writes the firmware's info and image files
 * into the chosen card's folder. The form tests set private fields and call private handlers by
 * reflection, so they run without user input.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace DownloadFirmware.Tests
{
    /// <summary>
    /// The card stand-in reads CM100_DIR, one per process, so every test that needs cards stays
    /// in this class, which xunit runs one test at a time.
    /// </summary>
    public class LoadAPITests
    {
        /// <summary>
        /// Points CM100_DIR at a fresh folder holding one card for each switch number.
        /// </summary>
        private static string Cards(params int[] SwitchNos)
        {
            // A new GUID name gives each call an empty folder, so cards from earlier tests never
            // show up here.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            foreach (int no in SwitchNos)
            {
                // Folder names are decimal switch numbers, so Cards(5, 2) makes folders "5" and
                // "2".
                Directory.CreateDirectory(Path.Combine(dir, no.ToString()));
            }
            // The variable is process-wide, and each later call replaces it.
            Environment.SetEnvironmentVariable("CM100_DIR", dir);
            return dir;
        }

        [Fact]
        public void ModuleList_NamesCardsInSwitchOrder()
        {
            LoadAPI Download = new LoadAPI();
            byte TotalModules;
            string[] PortList;

            // Cards are created as 5 then 2, yet the list comes back as 2 then 5, each name being
            // "CPM100(U):Board" plus its switch number.
            Cards(5, 2);
            Assert.Equal(0, Download.Load_TotalInDownloadModule(out TotalModules, out PortList));
            Assert.Equal(2, TotalModules);
            Assert.Equal(new[] { "CPM100(U):Board2", "CPM100(U):Board5" }, PortList);

            // With no arguments the folder has no cards. The same LoadAPI then reports zero with
            // return code 0, so the count is taken on each call, not at construction.
            Cards();
            Assert.Equal(0, Download.Load_TotalInDownloadModule(out TotalModules, out PortList));
            Assert.Equal(0, TotalModules);
        }

        [Fact]
        public void SelectDevice_ActivatesTheCard()
        {
            LoadAPI Download = new LoadAPI();

            Cards(2);
            Assert.Equal(0, Download.Load_SelectDevice("CPM100(U):Board2"));
            Assert.Equal("Board", Download.ModuleType);
            Assert.Equal(8186u, Download.BLOCKSIZE);
        }

        [Fact]
        public void Download_WritesImageAndInfoToTheCard()
        {
            LoadAPI Download = new LoadAPI();
            string dir = Cards(2);
            // 2 * 8186 + 100 = 16472 bytes, which is two full blocks and a last block of 100
            // bytes.
            byte[] image = new byte[2 * 8186 + 100];
            // The fixed seed gives the same bytes on every run.
            new Random(1).NextBytes(image);
            ushort crc = Download.Load_CalculatedCRC(image, image.Length);

            Assert.Equal(0, Download.Load_SelectDevice("CPM100(U):Board2"));
            Assert.Equal(0, Download.Load_SendFirmwareInfo("firmware.bin", 44, 3, 5, 9, 7, 1, crc, (uint)image.Length));
            uint left = (uint)image.Length;
            // The trace is z=0 at offset 0 for 8186 bytes, z=1 at offset 8186 for 8186 bytes, then
            // z=2 at offset 16372 for 100 bytes, after which left is 0.
            for (ushort z = 0; left > 0; z++)
            {
                uint dataLen = Math.Min(left, Download.BLOCKSIZE);
                Assert.Equal(0, Download.Load_SendFirmwareData(z, image, z * Download.BLOCKSIZE, dataLen));
                left -= dataLen;
            }

            string name;
            byte year, month, day, hour, minute, second;
            ushort readCrc;
            uint size;
            Assert.Equal(0, Download.Load_GetFirmwareInfo(out name, out year, out month, out day,
                                                          out hour, out minute, out second, out readCrc, out size));
            // The name read back is padded with NUL characters, so they are trimmed before
            // comparing.
            Assert.Equal("firmware.bin", name.TrimEnd('\0'));
            Assert.Equal(new byte[] { 44, 3, 5, 9, 7, 1 }, new[] { year, month, day, hour, minute, second });
            Assert.Equal(crc, readCrc);
            Assert.Equal((uint)image.Length, size);
            // The card folder holds the received bytes in a file named "image".
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(dir, "2", "image")));
        }

        /// <summary>
        /// Closes each message box that the form shows, so that the form's own code runs on.
        /// </summary>
        private static Timer CloseMessageBoxes()
        {
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // ToArray copies the modal forms first, because closing a form changes
                // Application.OpenForms while it is being walked.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                    box.Close();
            };
            timer.Start();
            // The timer is returned so the caller's using block disposes it, which stops the
            // ticks.
            return timer;
        }

        private static void Call(DownLoad form, string name)
        {
            // The name must match a private instance handler taking (object, EventArgs), and the
            // form itself is passed as the sender.
            MethodInfo method = typeof(DownLoad).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
            method.Invoke(form, new object[] { form, EventArgs.Empty });
        }

        [Fact]
        public void StartDownload_LocksTheListAndStartsOverAfterAFailedBlock()
        {
            string dir = Cards(2);
            byte[] image = new byte[2 * 8186 + 100];
            new Random(2).NextBytes(image);
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            using (CloseMessageBoxes())
            using (DownLoad form = new DownLoad())
            {
                ComboBox list = (ComboBox)typeof(DownLoad).GetField("ComboBox_ActiveBoard", flags).GetValue(form);
                LoadAPI Download = (LoadAPI)typeof(DownLoad).GetField("Download", flags).GetValue(form);
                // These fields are filled directly, so the download uses this image without a file
                // being chosen.
                typeof(DownLoad).GetField("New_FileName", flags).SetValue(form, "firmware.bin");
                typeof(DownLoad).GetField("New_FileSize", flags).SetValue(form, (uint)image.Length);
                typeof(DownLoad).GetField("DataBuf", flags).SetValue(form, image);
                Call(form, "DownLoad_Load");
                // The selection is made on the form's own LoadAPI, so the form's later calls go to
                // card 2.
                Assert.Equal(0, Download.Load_SelectDevice("CPM100(U):Board2"));

                Call(form, "Btn_StartDownload_Click");
                Assert.False(list.Enabled);
                // The test expects one tick to handle one block.
                Call(form, "Timer_Downloading_Tick");
                // With the card folder moved away, the next block fails, and the failure is
                // checked by the board list being enabled again.
                Directory.Move(Path.Combine(dir, "2"), Path.Combine(dir, "gone"));
                Call(form, "Timer_Downloading_Tick");
                Assert.True(list.Enabled);
                Directory.Move(Path.Combine(dir, "gone"), Path.Combine(dir, "2"));

                // The card is back, so the restart must begin at block 0. Three ticks then cover
                // the image's three blocks, and the file has to equal the whole image.
                Call(form, "Btn_StartDownload_Click");
                for (int block = 0; block < 3; block++)
                    Call(form, "Timer_Downloading_Tick");
            }
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(dir, "2", "image")));
        }

        [Fact]
        public void InfoButton_AboutBoxShowsItsLinks()
        {
            using (DownLoad form = new DownLoad())
            {
                // The about form already exists once the main form is built, so no button press is
                // needed.
                Information info = (Information)typeof(DownLoad)
                    .GetField("Info_Form", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                info.Show();
                Assert.True(info.Visible);
                // Only the first link of each LinkLabel is read.
                string[] urls = info.Controls.OfType<LinkLabel>().Select(l => l.Links[0].LinkData.ToString()).ToArray();
                Assert.Contains("http://www.lannotra.example/", urls);
                Assert.Contains("http://www.lannotra.example/products/Remote_IO/can_bus/piso-cpm100.htm", urls);
                info.Close();
            }
        }

        [Fact]
        public void CalculatedCRC_IsXmodemOverTheFirstDataLenBytes()
        {
            LoadAPI Download = new LoadAPI();
            byte[] data = Encoding.ASCII.GetBytes("123456789XYZ");

            // Only the first 9 bytes, "123456789", are covered. 0x31C3 is the well-known
            // CRC-16/XMODEM check value for that input.
            Assert.Equal(0x31C3, Download.Load_CalculatedCRC(data, 9));
        }

        [Fact]
        public void SelectDevice_RejectsMissingCardsAndUnknownNames()
        {
            LoadAPI Download = new LoadAPI();

            Cards(2);
            // Board 3 has no folder, so it gives an active board error. A name without "Board" is
            // not supported, and neither failure sets ModuleType.
            Assert.Equal(LoadAPI.Err_ActiveBoardError, Download.Load_SelectDevice("CPM100(U):Board3"));
            Assert.Equal(LoadAPI.Err_DeviceNotSupport, Download.Load_SelectDevice("CPM100(U):Card2"));
            Assert.Equal("", Download.ModuleType);
        }

        [Fact]
        public void Download_CutsLongNamesAndRejectsBlocksPastTheBuffer()
        {
            LoadAPI Download = new LoadAPI();

            string dir = Cards(2);
            Assert.Equal(0, Download.Load_SelectDevice("CPM100(U):Board2"));
            Assert.Equal(0, Download.Load_SendFirmwareInfo("firmware-long.bin", 44, 3, 5, 9, 7, 1, 0, 10));
            // The 17-character name is stored cut to its first 13 characters, "firmware-long".
            Assert.Equal("firmware-long", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(dir, "2", "info")), 0, 13));
            Assert.Equal(0, Download.Load_SendFirmwareInfo("firmware.bin", 44, 3, 5, 9, 7, 1, 0, 10));
            // Offset 5 plus length 10 needs 15 bytes, but the array holds only 10, so the block is
            // rejected.
            Assert.Equal(LoadAPI.Err_DownloadError, Download.Load_SendFirmwareData(0, new byte[10], 5, 10));
        }
    }
}
