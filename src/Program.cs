using System;
using System.Windows.Forms;

namespace CalroVex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] argv)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Command-line arguments are passed on to the form unchanged.
            Application.Run(new Form1(argv));
        }
    }
}
