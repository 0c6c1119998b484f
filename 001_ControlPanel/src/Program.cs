/*
 * Starts the Windows Forms app by running MainForm on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace DecipheringMaster.ControlPanel;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
