/*
 * Produces a list of Detection results about code that may be loaded into or launched with a
 * running game, plus related registry state. Scan finds game processes by name and sorts each
 * mapped module into game-folder, Windows, known-overlay or foreign, and reports one result per
 * process. It then adds results from three registry checks: per-executable launch options,
 * machine-wide DLL auto-loading, and subkey names matching cheat-vendor tokens. Each helper adds a
 * Clean result when it finds nothing, so every area always shows up in the output. Failures are
 * mostly swallowed, so a blocked or missing source yields fewer results rather than an exception.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using SiegeChecker.Models;

namespace SiegeChecker.Core;

/// <summary>
/// Stateless; the token arrays are read-only and each call builds its own result list.
/// </summary>
internal static class R6HookScanner
{
    /// <summary>
    /// Process-name tokens. Those of six or more characters match anywhere in the lowercased name;
    /// shorter ones must stand at a non-alphanumeric boundary (see FindGameProcesses).
    /// </summary>
    private static readonly string[] GameExeTokens =
    {
        "rainbowsix", "r6s", "siege"
    };

    /// <summary>
    /// Substrings of a lowercased "name path" string; a match marks a module outside the game and
    /// Windows folders as an overlay instead of a hook.
    /// </summary>
    private static readonly string[] KnownOverlayTokens =
    {
        "discordhook", "gameoverlayrenderer", "rtsshooks", "overwolf", "fraps",
        "obs-graphics-hook", "reshade", "specialk", "riverladder"
    };

    /// <summary>
    /// Compared case-insensitively against registry subkey names, because ScanCheatRegKeys
    /// lowercases both sides.
    /// </summary>
    private static readonly string[] CheatRegTokens =
    {
        "recoil", "uniqueloader", "aptitude", "crusader", "aimbot", "wallhack",
        "espcheat", "triggerbot", "eRpC2HXSfK", "sbkTK1pnTv", "arcticcheats",
        "cheatstore", "cheatarmy", "lavicheats", "cosmocheats", "whyyoucheating",
        "stellaware", "malpi", "onlycheats", "gamebreaker", "arayas", "ezmod",
        "chester"
    };

    /// <summary>
    /// The wmi map is only a fallback for the executable path when MainModule cannot be read. deep
    /// adds signature checks on game-folder DLLs and a nested registry peek. Module checks run
    /// before the registry checks, which run even when no game is found.
    /// </summary>
    public static List<Detection> Scan(Dictionary<int, ProcessIntel.ProcWmi> wmi, bool deep)
    {
        var d = new List<Detection>();

        var game = FindGameProcesses();
        if (game.Count == 0)
        {
            d.Add(new Detection
            {
                Category = "R6 Hooks",
                Title = "Rainbow Six not running",
                Detail = "No live game process — module (injected-DLL) inspection skipped. Registry hijack checks below still ran.",
                Evidence = "Looked for: " + string.Join(", ", GameExeTokens),
                Severity = Severity.Info
            });
        }

        // Blocked processes are counted, not reported one by one; only the last exception type
        // name is kept for the message.
        int modulesLocked = 0; string lockErr = "";

        foreach (var p in game)
        {
            string path = "", dir = "";
            try
            {
                // MainModule can throw for a protected or cross-bitness process. The fallback
                // reads the WMI path, and a PID missing from the map leaves path empty.
                try { path = p.MainModule?.FileName ?? ""; }
                catch { wmi.TryGetValue(p.Id, out var w); path = w?.ExePath ?? ""; }
                // An empty dir turns off the in-game-folder test below, so game DLLs then count as
                // foreign.
                if (!string.IsNullOrEmpty(path)) dir = Path.GetDirectoryName(path) ?? "";
            }
            catch { }

            var loaded = new List<(string Name, string Path)>();
            try
            {
                foreach (ProcessModule m in p.Modules)
                {
                    string fn = ""; try { fn = m.FileName; } catch { }
                    loaded.Add((m.ModuleName, fn));
                }
            }
            catch (Exception ex)
            {
                // The process is disposed here and skipped; the later dispose at the end of the
                // loop body is not reached for it.
                modulesLocked++; lockErr = ex.GetType().Name;
                try { p.Dispose(); } catch { }
                continue;
            }

            int injected = 0, overlayCount = 0;
            var lines = new List<string>();
            foreach (var (name, file) in loaded)
            {
                var low = (name + " " + file).ToLowerInvariant();
                // The separator is appended so a folder such as C:\Game does not also match
                // C:\GameX\hook.dll.
                bool inGameDir = !string.IsNullOrEmpty(dir) && !string.IsNullOrEmpty(file) && file.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                // Paths under System32, SysWOW64 or WinSxS count as Windows, as do paths
                // mentioning "microsoft" under a Windows or Program Files folder.
                bool inWindows = low.Contains("\\windows\\system32") || low.Contains("\\windows\\syswow64") || low.Contains("\\windows\\winsxs") || (low.Contains("microsoft") && (low.Contains(":\\windows\\") || low.Contains(":\\program files")));
                bool overlay = KnownOverlayTokens.Any(t => low.Contains(t));

                // Game-folder and Windows modules are never counted as foreign; in deep mode an
                // unsigned .dll inside the game folder is still counted.
                if (inGameDir || inWindows)
                {
                    if (deep && inGameDir && !string.IsNullOrEmpty(file) && File.Exists(file) && !ProcessIntel.HasValidSignature(file) && file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    {
                        injected++;
                        lines.Add($"UNSIGNED in game dir: {name}  [{file}]");
                    }
                    continue;
                }
                // Overlay lines stop at 14 so they do not crowd the evidence, but they never raise
                // the injected count.
                if (overlay) { overlayCount++; if (lines.Count < 14) lines.Add($"overlay: {name}  [{file}]"); continue; }

                // FOREIGN MODULE OUTSIDE the game dir — the high-signal finding
                injected++;
                // Foreign modules are all counted; the signature only picks the label, which later
                // picks the severity.
                bool trusted = !string.IsNullOrEmpty(file) && File.Exists(file) && ProcessIntel.HasValidSignature(file);
                lines.Add($"{(trusted ? "signed-foreign" : "UNSIGNED")} HOOK: {name}  [{file}]");
            }

            if (injected > 0)
            {
                // OrderBy puts " HOOK: " lines first, since false sorts before true, before the
                // 14-line cut. Critical needs at least one "UNSIGNED HOOK" line. "UNSIGNED in game
                // dir" lines alone give High.
                d.Add(new Detection
                {
                    Category = "R6 Hooks",
                    Title = $"Foreign DLLs inside {p.ProcessName} (PID {p.Id}): {injected}",
                    Detail = "Non-game, non-OS modules are mapped into Rainbow Six — cheat injection or overlay. Unsigned ones are hostile until proven otherwise.",
                    Evidence = string.Join("\n", lines.OrderBy(s => !s.Contains(" HOOK: ")).Take(14)) + $"\nGame: {path}\nModules total: {loaded.Count}",
                    Severity = lines.Any(s => s.StartsWith("UNSIGNED HOOK")) ? Severity.Critical : Severity.High
                });
            }
            else
            {
                // With no foreign modules, present overlays give Info, and their lines become the
                // evidence; otherwise the result is Clean.
                d.Add(new Detection
                {
                    Category = "R6 Hooks",
                    Title = $"{p.ProcessName} (PID {p.Id}): no foreign modules ({loaded.Count} mapped)",
                    Detail = overlayCount > 0
                        ? $"{overlayCount} known overlay module(s) present (disclosed below) — no unknown hooks."
                        : "Only game + OS images mapped. Clean.",
                    Evidence = (lines.Count > 0 ? string.Join("\n", lines) + "\n" : "") + "Game: " + path,
                    Severity = overlayCount > 0 ? Severity.Info : Severity.Clean
                });
            }
            try { p.Dispose(); } catch { }
        }

        if (modulesLocked > 0)
        {
            // The admin state only picks the wording, telling a non-elevated user to re-run
            // elevated.
            bool wasAdmin = ProcessIntel.IsAdmin();
            d.Add(new Detection
            {
                Category = "R6 Hooks",
                Title = $"Cannot inspect {modulesLocked} game process module list(s)",
                Detail = wasAdmin
                    ? "Access denied even elevated — BattlEye shields game handles. Module check impossible; IFEO / registry checks below still apply."
                    : "Access denied — BattlEye blocks non-elevated handles. Re-run as Administrator for the module check. (" + lockErr + ")",
                Evidence = "PIDs withheld — one note covers all blocked game processes.",
                Severity = Severity.Info
            });
        }

        // IFEO hijacks on the R6 executables
        d.AddRange(ScanIfeo());
        // Global injection primitives that would poison the game's module list
        d.AddRange(ScanGlobalInjection());
        // Cheat-vendor registry keys
        d.AddRange(ScanCheatRegKeys(deep));

        return d;
    }

    /// <summary>
    /// The caller owns and must dispose each returned Process; every other enumerated Process is
    /// disposed here.
    /// </summary>
    private static List<Process> FindGameProcesses()
    {
        var list = new List<Process>();
        int self = Environment.ProcessId;
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                string n = ""; int id = -1;
                // Reading the name can throw for an exited process; such entries are dropped.
                try { n = p.ProcessName.ToLowerInvariant(); id = p.Id; }
                catch { try { p.Dispose(); } catch { } continue; }
                // Skips this scanner's own process, whatever its name.
                if (id == self) { try { p.Dispose(); } catch { } continue; }
                // For example "rainbowsix_vulkan" matches by substring, "r6s" matches "r6s_be"
                // because "_" is a boundary, and "siege" (five letters) does not match "siegefoo".
                if (GameExeTokens.Any(t => t.Length >= 6 ? n.Contains(t) : TokenBoundary(n, t)))
                { list.Add(p); continue; }
                try { p.Dispose(); } catch { }
            }
        }
        catch { }
        return list;
    }

    /// <summary>Match an exe token only at a non-alphanumeric boundary (avoids short-token substring FPs).</summary>
    private static bool TokenBoundary(string text, string token)
    {
        int i = 0;
        // Scans every occurrence, not just the first, since a later one may sit at a boundary.
        while ((i = text.IndexOf(token, i, StringComparison.Ordinal)) >= 0)
        {
            bool leftOk = i == 0 || !char.IsLetterOrDigit(text[i - 1]);
            int end = i + token.Length;
            bool rightOk = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (leftOk && rightOk) return true;
            // The search resumes after the rejected match. For "r6sr6s" the first hit at 0 fails
            // on the right because the next character is "r", and so does the next hit at 3 on the
            // left, so the result is false.
            i = end;
        }
        return false;
    }

    private static List<Detection> ScanIfeo()
    {
        var d = new List<Detection>();
        string[] roots = {
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion\Image File Execution Options"
        };
        // Two roots times four names gives eight keys checked, all under HKLM only.
        string[] images = { "RainbowSix.exe", "RainbowSix_Vulkan.exe", "RainbowSixGame.exe", "R6S.exe" };

        foreach (var hive in new[] { Registry.LocalMachine })
        foreach (var root in roots)
        foreach (var img in images)
        {
            try
            {
                using var k = hive.OpenSubKey(root + "\\" + img);
                if (k == null) continue;
                // A non-empty Debugger value is the Critical case and takes precedence over the
                // review case below.
                var dbg = k.GetValue("Debugger")?.ToString();
                var silent = k.GetValue("SilentProcessExit");
                if (!string.IsNullOrEmpty(dbg))
                {
                    d.Add(new Detection
                    {
                        Category = "R6 Hooks",
                        Title = "IFEO debugger hijack on " + img,
                        Detail = "A 'Debugger' value forces a foreign binary to launch instead of / alongside the game — classic launch hijack.",
                        Evidence = $@"{hive.Name}\{root}\{img} :: Debugger = {dbg}",
                        Severity = Severity.Critical
                    });
                }
                else if (silent != null || k.ValueCount > 0)
                {
                    // Any other value present gives a Medium result naming all values; the silent
                    // check is already covered by ValueCount but is kept as its own condition.
                    d.Add(new Detection
                    {
                        Category = "R6 Hooks",
                        Title = "IFEO key exists on " + img + " (review)",
                        Detail = "An IFEO entry for the game exists. Harmless shims exist, but any cheat mitigation-override lives here.",
                        Evidence = $@"{hive.Name}\{root}\{img} values: " + string.Join(",", k.GetValueNames()),
                        Severity = Severity.Medium
                    });
                }
            }
            catch { }
        }
        // The Clean note is added only if none of the eight keys produced a result.
        if (d.Count == 0)
            d.Add(new Detection { Category = "R6 Hooks", Title = "No IFEO hijacks on Rainbow Six executables", Detail = "Checked Image File Execution Options for RainbowSix(.exe/_Vulkan) — no Debugger redirects.", Evidence = "HKLM IFEO × " + images.Length + " images", Severity = Severity.Clean });
        return d;
    }

    private static List<Detection> ScanGlobalInjection()
    {
        var d = new List<Detection>();
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows");
            string appinit = k?.GetValue("AppInit_DLLs")?.ToString() ?? "";
            // The flag may be stored as a DWORD or as a string, so both an int 1 and the text "1"
            // count as enabled.
            bool loadFlag  = (k?.GetValue("LoadAppInit_DLLs") is int i && i == 1) || (k?.GetValue("LoadAppInit_DLLs")?.ToString() == "1");
            if (!string.IsNullOrWhiteSpace(appinit))
            {
                if (loadFlag)
                {
                    // Entries may be split by spaces, commas or semicolons, and quotes are
                    // removed. For example "a.dll, \"b.dll\";a.dll" gives two distinct names.
                    var list = appinit.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(s => s.Trim().Trim('"')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // Variables such as %SystemRoot% are expanded so the signature check sees a
                    // real path.
                    bool hasRogue = list.Any(x => !ProcessIntel.HasValidSignature(Environment.ExpandEnvironmentVariables(x)));
                    d.Add(new Detection
                    {
                        Category = "R6 Hooks", Title = "AppInit_DLLs ACTIVE (global injection)",
                        Detail = $"LoadAppInit_DLLs=1: every user32 process — including the game — loads {list.Count} DLL(s). " + (hasRogue ? "At least one is UNSIGNED." : "All are signed — confirm you installed the vendor."),
                        Evidence = @"HKLM\…\Windows :: AppInit_DLLs = " + appinit,
                        Severity = hasRogue ? Severity.High : Severity.Medium
                    });
                }
            }
        }
        catch { }
        try
        {
            // A subkey named AppInit_DLLs under the Windows key is reported by value names only;
            // no signatures are checked.
            using var k2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows\AppInit_DLLs");
            if (k2 != null && k2.ValueCount > 0)
                d.Add(new Detection { Category = "R6 Hooks", Title = "AppInit_DLLs subkey present", Detail = "Per-DLL AppInit entries exist — each is injected game-wide.", Evidence = "values: " + string.Join(",", k2.GetValueNames()), Severity = Severity.High });
        }
        catch { }
        try
        {
            using var k3 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCertDlls");
            if (k3 != null && (k3.ValueCount > 0 || k3.SubKeyCount > 0))
                d.Add(new Detection { Category = "R6 Hooks", Title = "AppCertDlls entries present (global injection)", Detail = "AppCert DLLs load into processes at creation time — launchers and game included.", Evidence = "values: " + string.Join(",", k3.GetValueNames()), Severity = Severity.High });
        }
        catch { }

        // The Clean note appears only when none of the three checks added a result.
        if (d.Count == 0)
            d.Add(new Detection { Category = "R6 Hooks", Title = "No global injection primitives (AppInit/AppCert empty)", Detail = "AppInit_DLLs and AppCertDlls are empty — nothing force-loads into every process.", Evidence = "HKLM …\\Windows + AppCertDlls", Severity = Severity.Clean });
        return d;
    }

    /// <summary>Registry peek for cheat-vendor key names; 'deep' adds a nested-key peek.</summary>
    private static List<Detection> ScanCheatRegKeys(bool deep)
    {
        var d = new List<Detection>();
        string[] roots = { "SOFTWARE", @"SOFTWARE\WOW6432Node" };
        // Counts only top-level subkeys under each hive and root, not the nested ones seen in deep
        // mode.
        int peeked = 0;

        // Two hives times two roots gives four keys listed; a hive or root that cannot be opened
        // is skipped.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        foreach (var root in roots)
        {
            try
            {
                using var k = hive.OpenSubKey(root);
                if (k == null) continue;
                foreach (var sub in k.GetSubKeyNames())
                {
                    peeked++;
                    string low = sub.ToLowerInvariant();
                    if (CheatRegTokens.Any(t => low.Contains(t.ToLowerInvariant())))
                    {
                        string full = hive.Name + "\\" + root + "\\" + sub;
                        d.Add(new Detection
                        {
                            Category = "R6 Hooks",
                            Title = "Cheat-vendor registry key: " + sub,
                            Detail = "Registry key name matches recoil/loader/aimbot vendor tokens.",
                            Evidence = full, Severity = Severity.High
                        });
                        // The method returns as soon as the list exceeds 20, so at most 21 matches
                        // are reported, and later hives and roots are then not read.
                        if (d.Count > 20) return d;
                    }
                }
                // one-level peek
                if (!deep) continue;
                // Deep mode opens at most the first 400 subkeys of each root and checks only their
                // direct children.
                foreach (var sub2 in k.GetSubKeyNames().Take(400))
                {
                    try
                    {
                        using var k2 = k.OpenSubKey(sub2);
                        if (k2 == null) continue;
                        foreach (var sub3 in k2.GetSubKeyNames())
                        {
                            string low2 = sub3.ToLowerInvariant();
                            if (CheatRegTokens.Any(t => low2.Contains(t.ToLowerInvariant())))
                            {
                                d.Add(new Detection
                                {
                                    Category = "R6 Hooks",
                                    Title = "Cheat-vendor registry key: " + sub2 + "\\" + sub3,
                                    Detail = "Nested key matches recoil/loader/aimbot vendor tokens.",
                                    Evidence = hive.Name + "\\" + root + "\\" + sub2 + "\\" + sub3, Severity = Severity.High
                                });
                                // Nested matches share the same 21-result limit as top-level
                                // matches.
                                if (d.Count > 20) return d;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // The Clean title includes the top-level count, so a zero here shows that no root could be
        // listed.
        if (d.Count == 0)
            d.Add(new Detection { Category = "R6 Hooks", Title = "No cheat-vendor registry keys (" + peeked + " keys peeked)", Detail = "Scanned HKCU/HKLM SOFTWARE for recoil / loader / aimbot vendor tokens — nothing.", Evidence = $"Keys peeked: {peeked}", Severity = Severity.Clean });
        return d;
    }
}
