/*
 * Thin wrappers over the WPF MessageBox that show info, warning, error or Yes/No prompts under one
 * fixed caption; Confirm returns true only when the user picks Yes.
 */
using System.Windows;
using MessageBox = System.Windows.MessageBox;

namespace DorneLor.Ui;

public static class Dialogs
{
    public static void Info(string message) =>
        MessageBox.Show(message, "My shop", MessageBoxButton.OK, MessageBoxImage.Information);

    public static void Warn(string message) =>
        MessageBox.Show(message, "My shop", MessageBoxButton.OK, MessageBoxImage.Warning);

    public static void Error(string message) =>
        MessageBox.Show(message, "My shop", MessageBoxButton.OK, MessageBoxImage.Error);

    public static bool Confirm(string message) =>
        MessageBox.Show(message, "My shop", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
