using System;
using System.Windows.Forms;

namespace ElveRo.SdFs
{
    static class Program
    {
        /// <summary>
        /// Runs the explorer; the first argument names the image to open.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args));
        }
    }
}
