using System.Windows.Forms;

namespace DecipheringMaster.ControlPanel;

/// <summary>net48 没有 .NET 6 起自动生成的 ApplicationConfiguration，这里补上同样的初始化。</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
