/*
 * Runs a WPF application showing the launcher window until it closes.
 */
using System;
using System.Windows;

namespace CyviVex
{
    internal static class Program
    {
        /// <summary>
        /// WPF requires an STA thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            new Application().Run(new LauncherWindow());
        }
    }
}
