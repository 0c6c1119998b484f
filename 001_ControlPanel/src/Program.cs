using System;
using System.Windows.Forms;
using DecipheringMaster.ControlPanel;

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
