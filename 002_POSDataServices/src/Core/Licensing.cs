using System.Net.NetworkInformation;

namespace POS.Core.Licensing;

public static class DeviceIdentity
{
    /// <summary>MAC of the first working network card, as 12 upper-case hex digits; "" when none.</summary>
    public static string Mac()
    {
        var nic = NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderByDescending(x => x.OperationalStatus == OperationalStatus.Up)
            .Select(x => x.GetPhysicalAddress().ToString())
            .FirstOrDefault(x => x.Length >= 12 && x.Any(c => c != '0'));
        return nic?.ToUpperInvariant() ?? "";
    }
}

public static class LicenseKeyService
{
    /// <summary>
    /// Days left until validUntil, counted from the later of today and the last trusted date, so
    /// turning the PC clock back does not add days. Never below zero; zero without an end date.
    /// </summary>
    public static int DaysRemaining(DateTime? validUntil, int usageDays, DateTime? trustedDate)
    {
        if (validUntil is null) return 0;
        var today = DateTime.Today;
        if (trustedDate.HasValue && trustedDate.Value.Date > today) today = trustedDate.Value.Date;
        return Math.Max(0, (validUntil.Value.Date - today).Days);
    }
}
