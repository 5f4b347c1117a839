/*
 * Enables visual styles and runs the DownLoad form on a single-threaded apartment thread; the
 * application ends when that form closes.
 */
using System;
using System.Windows.Forms;

namespace DownloadFirmware
{
    static class Program
    {
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new DownLoad());
        }
    }
}
