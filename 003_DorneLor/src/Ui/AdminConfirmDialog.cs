/*
 * Builds a modal admin confirmation window in code and returns the trimmed license mobile and the
 * password, or null if the user does not confirm. Prompt wires Cancel, Confirm and the Enter key
 * to a local Submit check, then blocks on ShowDialog. The fields are read only after the window
 * closes. The local confirmed flag is set only after both fields pass Submit, so closing the
 * window any other way gives null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace DorneLor.Ui
{
    public static class AdminConfirmDialog
    {
        /// <summary>
        /// LicenseMobile comes back trimmed, but Password is kept exactly as typed.
        /// </summary>
        public sealed record Result(string LicenseMobile, string Password);

        /// <summary>License mobile + admin password.</summary>
        public static Result? Prompt(Window? owner, string title, string message)
        {
            var mobileBox = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            HintAssist.SetHint(mobileBox, "License mobile (admin)");

            var passwordBox = new PasswordBox { Margin = new Thickness(0, 0, 0, 16) };
            HintAssist.SetHint(passwordBox, "Admin password");

            // Both button styles are looked up in the application's resources, and FindResource
            // throws if the Material Design dictionaries are not merged.
            var cancelBtn = new Button
            {
                Content = "Cancel",
                Style = (Style)Application.Current.FindResource("MaterialDesignOutlinedButton"),
                Margin = new Thickness(0, 0, 8, 0),
                MinWidth = 88
            };
            var okBtn = new Button
            {
                Content = "Confirm",
                Style = (Style)Application.Current.FindResource("MaterialDesignRaisedButton"),
                MinWidth = 88
            };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(cancelBtn);
            buttons.Children.Add(okBtn);

            var layout = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
            layout.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
            layout.Children.Add(mobileBox);
            layout.Children.Add(passwordBox);
            layout.Children.Add(buttons);

            // Cancel and the title-bar close button leave this false, so Prompt returns null.
            bool confirmed = false;
            var win = new Window
            {
                Title = title,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                Content = layout
            };

            // Checks the fields in order and stops at the first empty one, warning and focusing
            // it. A mobile of only spaces is rejected, but a password of spaces passes because
            // only its length is tested.
            void Submit()
            {
                if (string.IsNullOrWhiteSpace(mobileBox.Text))
                {
                    Warn("Enter license mobile.");
                    mobileBox.Focus();
                    return;
                }
                if (passwordBox.Password.Length == 0)
                {
                    Warn("Enter admin password.");
                    passwordBox.Focus();
                    return;
                }
                confirmed = true;
                win.Close();
            }

            cancelBtn.Click += (_, _) => win.Close();
            okBtn.Click += (_, _) => Submit();
            passwordBox.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    Submit();
                    e.Handled = true;
                }
            };
            // Enter here moves focus to the password box without submitting, so both fields can be
            // filled from the keyboard.
            mobileBox.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    passwordBox.Focus();
                    e.Handled = true;
                }
            };

            // Focus is set on Loaded because the box cannot take keyboard focus before the window
            // is shown.
            win.Loaded += (_, _) => mobileBox.Focus();
            win.ShowDialog();

            if (!confirmed)
                return null;

            // Trimming happens only here, so " abc " passes the blank check and is returned as
            // "abc".
            return new Result(mobileBox.Text.Trim(), passwordBox.Password);
        }

        private static void Warn(string text) =>
            MessageBox.Show(text, "My shop", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
