/*
 * Works out which version to show for the running app and whether it was installed through
 * ClickOnce. Current tries five sources in order: the ClickOnce deployment API found by
 * reflection, a version in a ClickOnce cache folder name, a DorneLor.application manifest above
 * the app folder, the exe's Win32 file version, and the assembly metadata. The first one that
 * succeeds is cached for the life of the process. IsNetworkDeployed runs only the first three
 * checks and caches its own answer, so a matching folder name or manifest alone counts as
 * ClickOnce. The folder and manifest checks both walk upward from the directories SearchRoots
 * yields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DorneLor.Ui;

/// <summary>
/// Human-readable app version for support calls. Primary source is the ClickOnce
/// deployment version when installed via ClickOnce; otherwise the install layout,
/// the file version and finally the assembly metadata are used.
/// </summary>
public static class AppVersion
{
    private const string DeploymentTypeName = "System.Deployment.Application.ApplicationDeployment, System.Deployment";
    /// <summary>
    /// Captures four numeric groups, e.g. "DorneLor_1_0_0_30_64" matches as 1, 0, 0, 30; the
    /// trailing "_64" lies outside the pattern.
    /// </summary>
    private static readonly Regex ClickOnceFolderVersion = new(
        @"DorneLor_(\d+)_(\d+)_(\d+)_(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Filled on the first read of Current and never cleared, so a newer version on disk is only
    /// seen after a restart.
    /// </summary>
    private static Version? _cached;

    /// <summary>True when this process is running from a ClickOnce install / update path.</summary>
    public static bool IsNetworkDeployed
    {
        get
        {
            if (_networkDeployed is { } v)
                return v;

            // Stops at the first check that succeeds. The result, true or false, is worked out
            // only once.
            _networkDeployed = TryGetClickOnceViaDeployment(out _)
                               || TryGetVersionFromClickOnceLayout(out _)
                               || TryReadApplicationManifest(out _);
            return _networkDeployed.Value;
        }
    }

    private static bool? _networkDeployed;

    /// <summary>Resolved application version (ClickOnce → disk → assembly).</summary>
    public static Version Current => _cached ??= ResolveVersion();

    public static string Display() => Current.ToString();

    public static string DisplayShort() => "Ver " + Display();

    /// <summary>
    /// Version + bit-ness + install mode, e.g. Ver 1.0.0.53 · 64-bit · ClickOnce
    /// </summary>
    public static string DisplayLabel()
    {
        var bits = Environment.Is64BitProcess ? "64-bit" : "32-bit";
        var mode = IsNetworkDeployed ? "ClickOnce" : "Local";
        return $"{DisplayShort()} · {bits} · {mode}";
    }

    private static Version ResolveVersion()
    {
        if (TryGetClickOnceViaDeployment(out var version))
            return version;

        if (TryGetVersionFromClickOnceLayout(out version))
            return version;

        if (TryReadApplicationManifest(out version))
            return version;

        if (TryGetFileVersion(out version))
            return version;

        return GetAssemblyVersion();
    }

    /// <summary>
    /// Win32 file version from the running exe; an all-zero version counts as missing.
    /// </summary>
    private static bool TryGetFileVersion(out Version version)
    {
        version = new Version(0, 0, 0, 0);
        try
        {
            var path = Environment.ProcessPath;
            // If the process path is unknown or not on disk, the executing assembly's location is
            // used. A blank location ends the check.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                path = Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrWhiteSpace(path))
                return false;

            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            var text = info.FileVersion;
            if (string.IsNullOrWhiteSpace(text) || !Version.TryParse(text, out var parsed))
                return false;
            // An all-zero file version is treated as unset, so the chain moves on to the assembly
            // metadata.
            if (parsed.Major == 0 && parsed.Minor == 0 && parsed.Build == 0 && parsed.Revision == 0)
                return false;

            version = parsed;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static Version GetAssemblyVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Drops everything after '+', so "1.2.3+abc" parses as 1.2.3. An all-zero or
            // unparsable value falls through to the assembly name version, then to 0.0.0.0.
            var core = info.Split('+')[0];
            if (Version.TryParse(core, out var parsed) &&
                (parsed.Major != 0 || parsed.Minor != 0 || parsed.Build != 0 || parsed.Revision != 0))
                return parsed;
        }

        return assembly.GetName().Version ?? new Version(0, 0, 0, 0);
    }

    private static bool TryGetClickOnceViaDeployment(out Version version)
    {
        version = new Version(0, 0, 0, 0);
        try
        {
            var type = FindDeploymentType();
            if (type is null)
                return false;

            // `is not true` also covers a missing property or a null value, so any unexpected
            // shape of the type counts as not deployed.
            if (type.GetProperty("IsNetworkDeployed")?.GetValue(null) is not true)
                return false;

            if (type.GetProperty("CurrentDeployment")?.GetValue(null) is not { } deployment)
                return false;

            if (deployment.GetType().GetProperty("CurrentVersion")?.GetValue(deployment) is not Version current)
                return false;

            version = current;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the already loaded assemblies first, then loads System.Deployment by name. As a last
    /// step it asks Type.GetType with the assembly-qualified name, which returns null instead of
    /// throwing.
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
            return Type.GetType(DeploymentTypeName, throwOnError: false);
        }
    }

    /// <summary>
    /// Reads version from a ClickOnce cache folder such as
    /// DorneLor_1_0_0_30_64 under
    /// %LocalAppData%\Apps\…
    /// </summary>
    private static bool TryGetVersionFromClickOnceLayout(out Version version)
    {
        version = new Version(0, 0, 0, 0);
        Version? best = null;

        // Every match in every root and at every ancestor level is compared, and the highest
        // version wins, so side-by-side cache folders yield the newest.
        foreach (var root in SearchRoots())
        {
            var current = root;
            // Looks at the directory itself plus up to nine ancestors. It stops early when
            // GetDirectoryName returns null at the root.
            for (var depth = 0; depth < 10 && !string.IsNullOrEmpty(current); depth++)
            {
                foreach (Match match in ClickOnceFolderVersion.Matches(current))
                {
                    if (Version.TryParse(
                            $"{match.Groups[1].Value}.{match.Groups[2].Value}.{match.Groups[3].Value}.{match.Groups[4].Value}",
                            out var parsed) &&
                        (best is null || parsed > best))
                    {
                        best = parsed;
                    }
                }

                current = Path.GetDirectoryName(current);
            }
        }

        if (best is null)
            return false;

        version = best;
        return true;
    }

    /// <summary>Walks up until DorneLor.application and parses &lt;assemblyIdentity version="…"/&gt;.</summary>
    private static bool TryReadApplicationManifest(out Version version)
    {
        version = new Version(0, 0, 0, 0);

        foreach (var root in SearchRoots())
        {
            var current = root;
            for (var depth = 0; depth < 10 && !string.IsNullOrEmpty(current); depth++)
            {
                var appFile = Path.Combine(current, "DorneLor.application");
                // Unlike the folder check, the first manifest found with a parsable version wins.
                // Roots are searched in SearchRoots order, nearest directory first.
                if (File.Exists(appFile) && TryParseApplicationVersion(appFile, out version))
                    return true;

                current = Path.GetDirectoryName(current);
            }
        }

        return false;
    }

    private static bool TryParseApplicationVersion(string appFile, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        try
        {
            var doc = XDocument.Load(appFile);
            // Elements are matched by local name, so the manifest's XML namespace does not matter.
            // Only the identity named DorneLor.application counts.
            var identity = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "assemblyIdentity" &&
                                     (string?)e.Attribute("name") == "DorneLor.application");

            var versionText = (string?)identity?.Attribute("version");
            return !string.IsNullOrWhiteSpace(versionText) && Version.TryParse(versionText, out version!);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Yields the app base, process, assembly and current directories as full paths. Each path
    /// comes out once, even if two differ only in case; blank or invalid paths are skipped.
    /// </summary>
    private static IEnumerable<string> SearchRoots()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var candidates = new[]
        {
            AppContext.BaseDirectory,
            Path.GetDirectoryName(Environment.ProcessPath),
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            Environment.CurrentDirectory,
        };

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            string? full = null;
            try
            {
                // Trailing separators are trimmed so a path with and without one does not appear
                // twice.
                full = Path.GetFullPath(candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
            catch
            {
                /* ignore */
            }

            if (full is not null && seen.Add(full))
                yield return full;
        }
    }
}
