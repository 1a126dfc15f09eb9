/*
 * Runs the main window, built from the command-line arguments, on an STA thread's message loop.
 */
using System;
using System.Windows.Forms;

namespace ArsaBulAtlas
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.Run(new MainWindow(args));
        }
    }
}
