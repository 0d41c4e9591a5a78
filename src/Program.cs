/*
 * Starts the Windows Forms application on a single-threaded apartment, runs MainForm until it
 * closes, then returns zero.
 */
using System;
using System.Windows.Forms;

namespace ElteVel
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
