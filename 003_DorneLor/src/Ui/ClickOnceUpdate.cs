/*
 * Asks the ClickOnce server for a newer release and, if the user agrees, installs it and restarts
 * the app. EnsureUpToDateOrShutdown is the startup path and stays silent unless an update exists;
 * CheckNowInteractive is the manual path and reports every outcome. Both reach
 * ApplicationDeployment only through reflection via TryGetCurrentDeployment, call
 * CheckForDetailedUpdate, read UpdateAvailable and AvailableVersion, and pass to
 * DownloadAndInstall. The returned bool tells the caller whether to keep running: false means the
 * app is closing or must not start.
 */
using System;
using System.Reflection;

namespace DorneLor.Ui;

/// <summary>
/// Checks for a ClickOnce update at startup so every store PC runs the same
/// release. Uses reflection so dev/local builds (no System.Deployment) do not fail to compile.
/// </summary>
public static class ClickOnceUpdate
{
    /// <summary>
    /// Returns false when the POS must not start (update declined, or restarting after an update).
    /// Returns true to continue.
    /// </summary>
    public static bool EnsureUpToDateOrShutdown()
    {
        // If the app is not network-deployed, or System.Deployment cannot be found, startup
        // continues with no check.
        if (!TryGetCurrentDeployment(out var deployment, out var deploymentType))
            return true;

        object? updateInfo;
        try
        {
            updateInfo = deploymentType.GetMethod("CheckForDetailedUpdate", Type.EmptyTypes)
                ?.Invoke(deployment, null);
        }
        catch
        {
            // Server unreachable — never block due to network issues.
            return true;
        }

        if (updateInfo is null)
            return true;

        var infoType = updateInfo.GetType();
        if (infoType.GetProperty("UpdateAvailable")?.GetValue(updateInfo) is not true)
            return true;

        var available = infoType.GetProperty("AvailableVersion")?.GetValue(updateInfo)?.ToString() ?? "?";
        var installed = AppVersion.Display();
        // IsUpdateRequired changes only the message wording. Below, declining closes the app
        // whether or not the update is required.
        var required = infoType.GetProperty("IsUpdateRequired")?.GetValue(updateInfo) is true;

        var result = System.Windows.MessageBox.Show(
            "নতুন POS আপডেট পাওয়া গেছে।\n\n" +
            $"ইনস্টল করা: {installed}\n" +
            $"সার্ভারে: {available}\n\n" +
            (required
                ? "এই আপডেট বাধ্যতামূলক। Skip করা যাবে না।\n\n"
                : "Windows-এর Skip বাটনে ক্লিক করলে কিছুদিন আপডেট দেখাবে না — এখান থেকে আবার ইনস্টল করুন।\n\n") +
            "এখনই আপডেট ইনস্টল করবেন?",
            "My shop",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Information);

        // At startup, declining ends this run: a warning is shown and false stops the app, so the
        // next launch asks again.
        if (result != System.Windows.MessageBoxResult.Yes)
        {
            System.Windows.MessageBox.Show(
                "আপডেট ছাড়া POS বন্ধ করা হচ্ছে। পরে আবার চালু করলে আপডেটের প্রশ্ন আসবে।",
                "My shop",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return false;
        }

        return DownloadAndInstall(deployment, deploymentType, available);
    }

    /// <summary>Manual update check that reports every outcome to the user.</summary>
    public static bool CheckNowInteractive()
    {
        // A non-ClickOnce run gets an information message but still returns true, so the app keeps
        // running.
        if (!TryGetCurrentDeployment(out var deployment, out var deploymentType))
        {
            System.Windows.MessageBox.Show(
                "এটি ClickOnce ইনস্টল নয় (লোকাল/ডিবাগ)। আপডেট শুধু setup.exe / ClickOnce থেকে চলে।",
                "My shop",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return true;
        }

        object? updateInfo;
        try
        {
            updateInfo = deploymentType.GetMethod("CheckForDetailedUpdate", Type.EmptyTypes)
                ?.Invoke(deployment, null);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "আপডেট সার্ভারে যোগাযোগ করা যায়নি।\n\n" + ex.Message,
                "My shop",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return true;
        }

        var infoType = updateInfo?.GetType();
        // A null update result gives a null type, so this test fails and the user is told they
        // already have the latest version.
        if (infoType?.GetProperty("UpdateAvailable")?.GetValue(updateInfo) is not true)
        {
            System.Windows.MessageBox.Show(
                "আপনার POS ইতিমধ্যে সর্বশেষ (Ver " + AppVersion.Display() + ")।",
                "My shop",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return true;
        }

        var available = infoType.GetProperty("AvailableVersion")?.GetValue(updateInfo)?.ToString() ?? "?";

        var result = System.Windows.MessageBox.Show(
            "নতুন ভার্সন " + available + " পাওয়া গেছে। ইনস্টল করবেন?",
            "My shop",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        // Unlike the startup path, declining a manual update leaves the app running.
        if (result != System.Windows.MessageBoxResult.Yes)
            return true;

        return DownloadAndInstall(deployment, deploymentType, available);
    }

    private static bool DownloadAndInstall(object deployment, Type deploymentType, string availableVersion)
    {
        try
        {
            // This message box is modal, so Update starts only after the user closes it. The
            // Invoke call then blocks until the update finishes or throws.
            System.Windows.MessageBox.Show(
                "আপডেট ডাউনলোড হচ্ছে… অনুগ্রহ করে অপেক্ষা করুন।",
                "My shop",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            deploymentType.GetMethod("Update", Type.EmptyTypes)?.Invoke(deployment, null);
            System.Windows.MessageBox.Show(
                "আপডেট " + availableVersion + " ইনস্টল হয়েছে। POS আবার চালু হচ্ছে।",
                "My shop",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            try
            {
                // Restart relaunches through Windows Forms. If it throws, the app still shuts down
                // below and must be started by hand.
                System.Windows.Forms.Application.Restart();
            }
            catch
            {
            }
            System.Windows.Application.Current.Shutdown();
            return false;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "আপডেট ইনস্টল হয়নি।\n\n" + ex.Message +
                "\n\nসমাধান: Control Panel → DorneLor → Uninstall করে setup.exe দিয়ে আবার ইনস্টল করুন।",
                "My shop",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return true;
        }
    }

    /// <summary>
    /// On false both out values are null, so callers use them only after a true return.
    /// </summary>
    private static bool TryGetCurrentDeployment(out object deployment, out Type deploymentType)
    {
        deployment = null!;
        deploymentType = null!;

        var type = FindDeploymentType();
        if (type == null)
            return false;

        if (type.GetProperty("IsNetworkDeployed")?.GetValue(null) is not true)
            return false;

        var current = type.GetProperty("CurrentDeployment")?.GetValue(null);
        if (current == null)
            return false;

        deployment = current;
        deploymentType = type;
        return true;
    }

    /// <summary>
    /// Same lookup as in AppVersion, minus the Type.GetType fallback. If System.Deployment cannot
    /// load, the result is null and every caller treats the run as not deployed.
    /// </summary>
    private static Type? FindDeploymentType()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (string.Equals(assembly.GetName().Name, "System.Deployment", StringComparison.OrdinalIgnoreCase))
                return assembly.GetType("System.Deployment.Application.ApplicationDeployment");
        }

        try
        {
            var loaded = Assembly.Load(new AssemblyName("System.Deployment"));
            return loaded.GetType("System.Deployment.Application.ApplicationDeployment");
        }
        catch
        {
            return null;
        }
    }
}
