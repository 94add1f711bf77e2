/*
 * Starts the Windows Forms message loop on a MainForm, whose idle handler processes the video
 * frames.
 */
using System;
using System.Windows.Forms;

namespace RcgExample
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
