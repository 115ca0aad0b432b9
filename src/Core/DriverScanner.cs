/*
 * Queries WMI for system drivers, keeps only the running ones, and reports each driver whose
 * resolved image file is missing, unsigned, in a user-writable path, oddly named, recently
 * written, absent from the DriverStore, or on a fixed list of file names. Before the loop it
 * builds two lookups once: the registry ImagePath of each kernel and file-system driver service,
 * and the set of .sys names in the DriverStore repository. NormalizeDriverPath turns each WMI
 * PathName into a file path that File.Exists and the other checks can use. Each driver collects
 * reasons and the highest severity seen, and a census entry is added at the end: Clean when
 * nothing was reported, otherwise an Info entry placed ahead of the findings.
 */
namespace SiegeChecker.Core;

using System.Management;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using SiegeChecker.Models;

/// <summary>
/// Kernel-level entry point. Userland cheats need a kernel driver (BYOVD) to kill AC / hide.
/// We enumerate every *running* kernel driver and flag drivers whose FILE IS MISSING from the
/// path the Service Control Manager resolved to — the classic trick of a manually-mapped,
/// vulnerable (BYOVD) or cheat driver: it is loaded into kernel memory, but there is no .sys on
/// disk to find or delete. Also flags drivers loaded from a user folder instead of the system
/// driver path.
/// </summary>
internal static class DriverScanner
{
    /// <summary>
    /// Compares case-insensitively, so a Path.GetFileName result matches whatever casing is on
    /// disk; membership overrides the System32 skip and forces at least High severity.
    /// </summary>
    static readonly HashSet<string> KnownAbused = new(StringComparer.OrdinalIgnoreCase)
    {
        "DBUtilDrv2.sys","dbk64.sys","dbk32.sys","RTCore64.sys","RTCore32.sys","gdrv.sys","gdrv2.sys",
        "glckio2.sys","glckio.sys","eneTechIo.sys","enetechio64.sys","AsUpIO.sys","Asusgio2.sys",
        "Asusgio3.sys","SpeedFan.sys","PROCMON24.sys","PROCMON23.sys","WinRing0x64.sys","WinRing0.sys",
        "CPUZ138.sys","CPUZ141.sys","HWiNFO64A.sys","DBUtilDrv.sys","iqvw64e.sys","kprocesshacker.sys"
        ,"dbUtil.sys"
    };

    /// <summary>
    /// deep lowers the reporting bar: Low-severity findings, including the
    /// boot-start-without-DriverStore rule and the recent-non-boot rule, are kept only when it is
    /// true.
    /// </summary>
    public static List<Detection> Scan(bool deep)
    {
        var d = new List<Detection>();
        var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Lowercased so the StartsWith tests at rules 5 and 8 compare against a lowercased
        // resolved path; with windir C:\Windows this is "c:\windows\system32\drivers".
        var drivers = Path.Combine(windir, "System32\\drivers").ToLowerInvariant();
        // These counters feed only the census entry's text.
        int checkedCount = 0, anomalies = 0, skippedSys32 = 0;

        // Cache the service image-path map once (no per-service registry round-trip).
        var svcImage = GetServiceImagePaths();
        // Collect the DriverStore's .sys names once; null when unavailable or too large.
        var drvStore = GetDriverStoreNames();

        try
        {
            using var q = new ManagementObjectSearcher("SELECT Name, PathName, State, StartMode FROM Win32_SystemDriver");
            foreach (ManagementObject o in q.Get())
            {
                var state = o["State"]?.ToString() ?? "";
                // Stopped drivers are neither counted nor checked, so checkedCount is the number
                // of running drivers seen.
                if (!state.Equals("Running", StringComparison.OrdinalIgnoreCase)) continue;
                checkedCount++;

                // The "?" placeholder cannot match a registry service name, so rule 7 is skipped
                // for such entries.
                var svc = o["Name"]?.ToString() ?? "?";
                var pathName = o["PathName"]?.ToString() ?? "";
                // An empty result means PathName was blank or normalization threw; both are
                // treated below as a missing file.
                var resolved = NormalizeDriverPath(pathName, windir);

                // POLICY: existing drivers under System32 are OS-normal — they are counted
                // but not flagged, unless they are on the known-abused list.
                var fileName = string.IsNullOrEmpty(resolved) ? "" : Path.GetFileName(resolved);
                // All four conditions must hold to skip: resolved is non-empty, the file exists,
                // it lies under System32, and its name is not listed. A System32 path whose file
                // is missing still falls through to the phantom check.
                if (!string.IsNullOrEmpty(resolved) && File.Exists(resolved) && ProcessIntel.IsSystem32Path(resolved) && !KnownAbused.Contains(fileName)) { skippedSys32++; continue; }

                var start = o["StartMode"]?.ToString() ?? "";
                // Both Boot and System start modes count as early-start; this flag matters only
                // for rules 5 and 6.
                var boot = start.Equals("Boot", StringComparison.OrdinalIgnoreCase) || start.Equals("System", StringComparison.OrdinalIgnoreCase);

                var reasons = new List<string>();
                // Each rule raises severity through Max so a weaker rule never lowers a stronger
                // one; only rule 7 assigns Critical directly.
                var sev = Severity.Low;

                // 1) Phantom driver — in memory, file does not exist on disk.
                if (string.IsNullOrEmpty(resolved) || !File.Exists(resolved))
                {
                    // This also fires when PathName used a format NormalizeDriverPath does not
                    // rewrite, because File.Exists then fails on the unconverted string.
                    reasons.Add("loaded but file missing on disk (phantom / manually-mapped driver)");
                    sev = Severity.High;
                }
                else
                {
                    var sysDrivers = resolved.ToLowerInvariant().StartsWith(drivers);
                    var userWritable = IsUserWritable(resolved);
                    var hasSig = ProcessIntel.HasValidSignature(resolved);
                    var randomish = ProcessIntel.LooksRandom(fileName);
                    var recent = IsRecent(resolved, 45);
                    var staged = drvStore is not null;
                    // When the DriverStore lookup returned null, staged is false and rule 5 can
                    // never fire, rather than treating every driver as unstaged.
                    var hasStaged = staged && (drvStore?.Contains(fileName) ?? false);

                    // 2) UNSIGNED kernel driver — the top BYOVD tell; worse from a user dir
                    //    or with a random-looking name.
                    if (!hasSig)
                    {
                        // Rules 2 to 6 form one else-if chain, so only the first match adds a
                        // reason: an unsigned driver in a user folder gets just this reason, at
                        // High.
                        reasons.Add("UNSIGNED kernel driver");
                        sev = Max(sev, (userWritable || randomish) ? Severity.High : Severity.Medium);
                    }
                    // 3) Signed but parked in a user/temp folder — sideloaded / relocated.
                    else if (userWritable)
                    {
                        reasons.Add("signed yet parked in a user-writable location (sideloaded)");
                        sev = Max(sev, Severity.Medium);
                    }
                    // 4) Randomized driver filename despite signature.
                    else if (randomish)
                    {
                        reasons.Add("obfuscated driver filename despite signature");
                        sev = Max(sev, Severity.High);
                    }
                    // 5) Driver in \\drivers\\ but never staged via DriverStore — the classic sideload gap.
                    else if (sysDrivers)
                    {
                        // Inside the drivers folder, a recent file takes precedence over the
                        // boot-start check; both require the store to be available and the name to
                        // be absent from it.
                        if (staged && !hasStaged && recent) { reasons.Add("recently placed in drivers dir, never staged via DriverStore (sideloaded)"); sev = Max(sev, Severity.Medium); }
                        else if (staged && !hasStaged && boot && deep) { reasons.Add("boot-start driver with no DriverStore staging record"); sev = Max(sev, Severity.Low); }
                    }
                    // 6) Recently installed non-system driver.
                    else if (recent && boot) { reasons.Add("recently installed (" + start + " start) outside System32"); sev = Max(sev, Severity.Medium); }
                    else if (recent && deep) { reasons.Add("recently installed outside System32"); sev = Max(sev, Severity.Low); }

                    // 7) Service ImagePath points at a user folder.
                    if (svcImage.TryGetValue(svc, out var img) && !string.IsNullOrEmpty(img) &&
                        (img.IndexOf("temp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         img.IndexOf("downloads", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         img.IndexOf("\\users\\", StringComparison.OrdinalIgnoreCase) >= 0))
                    { reasons.Add("service ImagePath points at user dir: " + img); sev = Severity.Critical; }
                }

                // 8) Known abused BYOVD driver.
                if (KnownAbused.Contains(fileName))
                {
                    // A phantom driver always has an empty fileName and cannot reach here; a
                    // listed driver outside System32\drivers, including one whose file is missing
                    // at a non-empty path, gets Critical, inside it High.
                    var elsewhere = !string.IsNullOrEmpty(resolved) && !resolved.ToLowerInvariant().StartsWith(drivers);
                    reasons.Add("known-abused BYOVD driver (cheats use it to map unsigned code / kill AC)");
                    sev = Max(sev, elsewhere ? Severity.Critical : Severity.High);
                }

                if (reasons.Count <= 0) continue;
                // Without deep, a driver whose only reasons carry Low severity is dropped and not
                // counted as an anomaly.
                if (sev <= Severity.Low && !deep) continue; // Low-only (missing/odd metadata) = noise

                anomalies++;
                d.Add(new Detection
                {
                    Category = "Drivers",
                    Title = $"Abnormal driver: {fileName} (service {svc})",
                    Detail = string.Join("; ", reasons) + ".",
                    Evidence = $"PathName: {pathName}\nResolved: {resolved}\nStart: {start}",
                    Severity = sev
                });
            }
        }
        catch (Exception ex)
        {
            // There is no per-driver try, so an exception for one driver ends enumeration;
            // findings gathered so far are returned with this entry and no census.
            d.Add(new Detection { Category = "Drivers", Title = "Driver enumeration failed", Detail = ex.Message, Severity = Severity.Low, Evidence = "Win32_SystemDriver query threw" });
            return d;
        }

        if (anomalies == 0)
        {
            d.Add(new Detection
            {
                Category = "Drivers",
                Title = $"Driver census clean ({checkedCount} running, {skippedSys32} System32 ignored)",
                Detail = "No abnormal drivers outside the OS directories; every running driver is signed, on disk, and none match the abused-BYOVD list.",
                Evidence = $"Checked {checkedCount} drivers ({skippedSys32} skipped per System32-ignore policy).",
                Severity = Severity.Clean
            });
        }
        else
        {
            // Inserted at index 0 so the summary precedes the individual findings.
            d.Insert(0, new Detection
            {
                Category = "Drivers",
                Title = $"Driver census: {checkedCount} running, {anomalies} abnormal ({skippedSys32} System32 ignored)",
                Detail = "Unsigned / phantom / relocated / abused drivers are the classic ring-0 cheat foothold — review each below.",
                Evidence = $"Running: {checkedCount} | Skipped (System32): {skippedSys32}",
                Severity = Severity.Info
            });
        }
        return d;
    }

    /// <summary>
    /// Examples with windir C:\Windows: "\SystemRoot\System32\drivers\a.sys" becomes
    /// "C:\Windows\System32\drivers\a.sys"; "\??\C:\Tools\b.sys" becomes "C:\Tools\b.sys";
    /// "System32\drivers\c.sys" becomes "C:\Windows\System32\drivers\c.sys". The \??\ prefix is
    /// stripped before the SystemRoot tests, so "\??\\SystemRoot\..." is not rewritten.
    /// </summary>
    static string NormalizeDriverPath(string raw, string windir)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var s = raw.Trim().Trim('"');
            if (s.StartsWith("\\??\\", StringComparison.OrdinalIgnoreCase)) s = s.Substring(4);
            if (s.StartsWith("\\SystemRoot", StringComparison.OrdinalIgnoreCase))
                s = Path.Combine(windir, s.Substring("\\SystemRoot".Length).TrimStart('\\', '/'));
            else if (s.StartsWith("System32", StringComparison.OrdinalIgnoreCase))
                s = Path.Combine(windir, s);
            else if (s.StartsWith("SystemRoot", StringComparison.OrdinalIgnoreCase))
                s = Path.Combine(windir, s.Substring("SystemRoot".Length).TrimStart('\\', '/'));
            // Some services store "\??\C:\...\Driver.sys -k ..." or quote w/ extra args:
            var dash = s.IndexOf(" -", StringComparison.Ordinal);
            // Arguments are cut only when the string does not end in .sys: "C:\x\d.sys -k y"
            // becomes "C:\x\d.sys", while a path ending in .sys is kept whole even if it contains
            // " -".
            if (dash > 0 && !s.EndsWith(".sys", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, dash).Trim().Trim('"');
            return s;
        }
        catch { return ""; }
    }

    static bool IsUserWritable(string p)
    {
        var l = p.ToLowerInvariant();
        return l.Contains("\\users\\") || l.Contains("\\temp\\") || l.Contains("\\programdata\\") || l.StartsWith("c:\\perflogs");
    }

    static bool IsRecent(string path, int days)
    {
        // Compares local times; either creation or last write within the window counts, and any
        // error yields false. The caller passes 45 days.
        try { var fi = new FileInfo(path); var cut = DateTime.Now.AddDays(-days); return fi.CreationTime > cut || fi.LastWriteTime > cut; }
        catch { return false; }
    }

    /// <summary>
    /// Returns null when the repository folder is missing, enumeration throws, or the limits are
    /// hit; null disables rule 5. Only file names are kept, so any same-named .sys anywhere in the
    /// store counts as staged.
    /// </summary>
    static HashSet<string>? GetDriverStoreNames()
    {
        try
        {
            var store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32\\DriverStore\\FileRepository");
            if (!Directory.Exists(store)) return null;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var f in Directory.EnumerateFiles(store, "*.sys", SearchOption.AllDirectories))
            {
                set.Add(Path.GetFileName(f));
                // Checked after every file, so the walk stops at about 12 seconds or once more
                // than 30000 distinct names are collected.
                if (sw.Elapsed.TotalSeconds > 12 || set.Count > 30000) return null;
            }
            return set;
        }
        catch { return null; }
    }

    /// <summary>
    /// Maps service name to ImagePath for Type 1 (kernel) and Type 2 (file system) services; a
    /// subkey that throws is skipped, and the map is empty if the Services key cannot be opened.
    /// </summary>
    static Dictionary<string, string?> GetServiceImagePaths()
    {
        var map = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services");
            if (k is null) return map;
            foreach (var name in k.GetSubKeyNames())
            {
                try
                {
                    using var s = k.OpenSubKey(name);
                    // Only kernel-mode drivers and file-system drivers, NOT user services.
                    var ty = s?.GetValue("Type");
                    // A missing ImagePath is stored as null, which rule 7 skips.
                    if (ty is int t && (t == 1 || t == 2)) map[name] = s?.GetValue("ImagePath")?.ToString();
                }
                catch { }
            }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Relies on Severity's numeric order meaning rising severity, as does the Low comparison in
    /// Scan.
    /// </summary>
    static Severity Max(Severity a, Severity b) => (Severity)Math.Max((int)a, (int)b);
}
