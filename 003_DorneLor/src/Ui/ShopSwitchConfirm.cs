namespace DorneLor.Ui;

/// <summary>Asks before a licence for another shop's mobile wipes this PC's shop data.</summary>
public static class ShopSwitchConfirm
{
    public static bool ConfirmIfNeeded(string mobile)
    {
        var current = Session.Config.LicenseMobile?.Trim();
        if (string.IsNullOrWhiteSpace(current) || string.Equals(current, mobile?.Trim(), StringComparison.Ordinal))
            return true;
        return Dialogs.Confirm($"This PC is licensed to {current}. A licence for {mobile?.Trim()} clears the current shop's data. Continue?");
    }
}
