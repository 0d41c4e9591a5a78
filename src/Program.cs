using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ElteVel
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the main form closes; the exit code is always 0.
            Application.Run(new MainForm());
            return 0;
        }
    }
}
