/*
 * Lets the owner set a new password after a reset approval. Save checks the entries, sends the
 * password through CompleteOwnerPasswordReset on a worker thread, and closes with DialogResult
 * true only on success.
 */
using System.Threading.Tasks;
using System.Windows;

namespace DorneLor.Windows;

/// <summary>After license-admin approval, user types a new password (no re-install).</summary>
public partial class OwnerPasswordResetWindow : Window
{
    public OwnerPasswordResetWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => NewBox.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Both entries are trimmed before the checks and the save. So "  abc " counts as three
        // characters and is refused, and a trailing space never causes a mismatch.
        var password = NewBox.Password.Trim();
        if (password.Length < 4)
        {
            MessageText.Text = "Password must have at least 4 characters.";
            return;
        }
        if (password != ConfirmBox.Password.Trim())
        {
            MessageText.Text = "Passwords do not match.";
            return;
        }

        SaveButton.IsEnabled = false;
        MessageText.Text = "Saving…";
        var result = await Task.Run(() => Session.Setup.CompleteOwnerPasswordReset(password));
        SaveButton.IsEnabled = true;

        if (!result.Success)
        {
            MessageText.Text = result.Message;
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
