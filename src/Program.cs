/*
 * Starts the app with default configuration and runs Form1 until it closes.
 */
using System;
using System.Windows.Forms;

namespace SoldaVik
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new Form1());
        }
    }
}
