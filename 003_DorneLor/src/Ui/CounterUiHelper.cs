/*
 * WPF helpers for counter screens: a counter-mode check on session config, a Yes/No exit prompt
 * owned by the given window or the main window, and a way to disable a control while dimming it to
 * 0.65 opacity.
 */
using System.Windows;
using System.Windows.Controls;
using POS.Core.Enums;
using MessageBox = System.Windows.MessageBox;

namespace DorneLor.Ui;

public static class CounterUiHelper
{
    public static bool IsCounter => Session.Config.SystemMode == SystemMode.CounterClient;

    public static bool ConfirmExit(System.Windows.Window? owner = null)
    {
        owner ??= System.Windows.Application.Current?.MainWindow;
        return MessageBox.Show(owner, "Do you want to exit?", "DorneLor",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    public static void SetReadOnly(Control control, bool readOnly = true)
    {
        control.IsEnabled = !readOnly;
        control.Opacity = readOnly ? 0.65 : 1;
    }
}
