/*
 * Starts the WinForms app on an STA thread with the main window.
 */
using System;
using System.Windows.Forms;

namespace ObdeRa.UI;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();

        Application.Run(new MainForm());
    }
}
