/*
 * Starts the Windows Forms application: turns on visual styles, sets the default text rendering,
 * then runs MainForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace Selvaren
{
    internal static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
