using System.Windows;

namespace DorneLor.Ui;

public static class WindowFit
{
    /// <summary>Sizes the window to the screen's work area, leaving the taskbar visible.</summary>
    public static void WorkArea(Window window)
    {
        var area = SystemParameters.WorkArea;
        window.WindowState = WindowState.Normal;
        window.Left = area.Left;
        window.Top = area.Top;
        window.Width = area.Width;
        window.Height = area.Height;
    }
}
