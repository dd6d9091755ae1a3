/*
 * Starts the windowed program: a WPF Application runs the main window, which gets a fresh
 * WorkflowModel.
 */
using System;
using System.Windows;
using ObdaLio.Basic;
using ObdaLio.Common;

namespace DorleRa
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            new Application().Run(new DorleRaMainWindow(new WorkflowModel()));
        }
    }
}
