/*
 * Looks for recoil and macro tooling in three passes and returns each finding as a Detection in
 * one category. First it walks live processes, matching lowercased names against ProcFlags, or
 * window titles against "recoil", and uses the caller's WMI map, keyed by PID, for command lines
 * and a fallback exe path. Then it sweeps user and tool folders breadth-first under one shared
 * time budget, collecting names that match FilePatterns or look like fresh random executables.
 * Finally it reads small text-type hits for ContentFlags keywords to raise their severity, and
 * adds a Clean summary when the disk pass found nothing.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using SiegeChecker.Models;
using SiegeChecker.Native;

namespace SiegeChecker.Core;

/// <summary>
/// Recoil / macro script hunter. Recoil macros are an R6S staple. Detection is layered:
/// script-host processes (ahk, logitech, razer, xmouse), window titles, on-disk script
/// names, and keyword content inside .ahk / .lua / .txt / .cfg / .ini.
/// </summary>
internal static class RecoilScanner
{
    /// <summary>
    /// Matched as plain substrings of the lowercased process name, so short entries such as "ahk"
    /// or "macro" hit any name containing them. The first match in array order becomes the hit
    /// named in Detail; "lghub_agent" reports "lghub", not "ghub".
    /// </summary>
    private static readonly string[] ProcFlags = new[]
    {
        "autohotkey", "ahk", "auto-hotkey", "recoil", "norecoil", "no-recoil",
        "r6recoil", "recoilscript", "logitech", "lghub", "ghub", "bloody", "razer",
        "synapse", "xmouse", "macrorecorder", "macro", "ds4windows", "rewasd"
    };

    /// <summary>
    /// Tested against the file name only, case-insensitively, through Wildcard; the bare "*.ahk"
    /// entry makes every .ahk file a hit whatever its name.
    /// </summary>
    private static readonly string[] FilePatterns = new[]
    {
        "*recoil*.ahk", "*recoil*.lua", "*recoil*.txt", "*recoil*.cfg",
        "*norecoil*", "*no-recoil*", "*r6*.ahk", "*recoil*.exe", "*recoil*.zip",
        "*.ahk"
    };

    /// <summary>
    /// Each flag counts at most once per file, and flags overlap as substrings: text containing
    /// "ads_sens" also matches "sens", so it alone scores 2.
    /// </summary>
    private static readonly string[] ContentFlags = new[]
    {
        "recoil", "rspray", "spraypattern", "operatorrecoil", "sens", "ads_sens",
        "verticalrecoil", "horizontalrecoil", "r6s", "rainbow six", "siege"
    };

    /// <summary>
    /// Tokens that name legit third-party software. Macro-random names like
    /// "MeRfvdgv.exe" share NOTHING with any token; "CodeSharpPlus.exe" hits two.
    /// This keeps Roblox Studio / VS Code–family tools out of the recoil list.
    /// </summary>
    private static readonly HashSet<string> ToolTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "asset", "studio", "gui", "spy", "tool", "tools", "kit", "box", "net", "core",
        "mcp", "bundle", "setup", "install", "update", "editor", "viewer", "player",
        "client", "launcher", "helper", "bridge", "sync", "backup", "cleaner",
        "driver", "debug", "code", "studio", "sharp", "plus", "pro", "free", "ultra",
        "portable", "win", "mac", "linux", "x86", "x64", "arm64"
    };

    /// <summary>
    /// A PID missing from wmi leaves w null, and the evidence then shows "(empty)". When deep is
    /// set, the disk budget rises from 22 to 60 seconds and the sweep depth from 3 to 4, and
    /// BuildRoots adds a system-wide root.
    /// </summary>
    public static List<Detection> Scan(Dictionary<int, ProcessIntel.ProcWmi> wmi, bool deep)
    {
        var results = new List<Detection>();

        // ---- 1) Running script-host / macro processes ------------------
        foreach (var p in SafeProcs())
        {
            // If reading Id or ProcessName throws, the catch skips the process. The title read has
            // its own try, so a title failure keeps the process with an empty title.
            string name = "", title = "";
            int pid = -1;
            try { pid = p.Id; name = p.ProcessName; try { title = p.MainWindowTitle ?? ""; } catch { } }
            catch { // process gone or not accessible; skip silently
            // The process is still disposed before it is skipped, so its handle is released.
            try { p.Dispose(); } catch { } continue; }

            var low = name.ToLowerInvariant();
            // Severity below follows a fixed precedence: a name containing "recoil" gives
            // Critical, then a script-host name gives High, and anything else gives Medium. For
            // example, "ahkrecoil" is reported as Recoil-named and Critical.
            var hit = ProcFlags.FirstOrDefault(f => low.Contains(f));
            if (hit != null)
            {
                wmi.TryGetValue(pid, out var w);
                string path = "";
                // MainModule can throw for protected processes or processes of another bitness;
                // the path then falls back to the WMI exe path, or else to empty.
                try { path = p.MainModule?.FileName ?? w?.ExePath ?? ""; } catch { path = w?.ExePath ?? ""; }

                bool ahkHost = low.Contains("ahk") || low.Contains("autohotkey");
                bool recoilName = low.Contains("recoil");
                results.Add(new Detection
                {
                    Category = "Recoil Scripts",
                    Title = $"{(recoilName ? "Recoil-named" : ahkHost ? "AutoHotkey macro host" : "Macro/mouse tool")}: {name}.exe (PID {pid})",
                    Detail = recoilName
                        ? "Process name itself references recoil — classic R6S script loader."
                        : ahkHost
                            ? "AutoHotkey is the #1 R6S recoil-script runtime. Check what script it hosts (command line)."
                            : $"Runs {hit}-related software often abused for recoil macros. Correlate with script files below.",
                    Evidence = $"PATH: {path}\nCMD: {Trunc(w?.CommandLine, 400)}\nWindow: {Trunc(title, 120)}",
                    Severity = recoilName ? Severity.Critical : ahkHost ? Severity.High : Severity.Medium
                });
            }
            else
            {
                // The title check runs only when no ProcFlags entry matched, so this pass reports
                // each process at most once.
                try
                {
                    if (!string.IsNullOrEmpty(title) && title.ToLowerInvariant().Contains("recoil"))
                    {
                        wmi.TryGetValue(pid, out var w);
                        results.Add(new Detection
                        {
                            Category = "Recoil Scripts",
                            Title = $"Window title advertises recoil: {name}.exe",
                            Detail = $"Visible window \"{title}\" mentions recoil.",
                            Evidence = $"PID {pid} CMD: {Trunc(w?.CommandLine, 300)}",
                            Severity = Severity.High
                        });
                    }
                }
                catch { }
            }
            // Runs for both branches, so every process handle is released after it is inspected.
            try { p.Dispose(); } catch { }
        }

        // ---- 2) On-disk scripts ----------------------------------------
        var roots = BuildRoots(deep);
        // One stopwatch covers all roots and is passed into Sweep, so the budget bounds the whole
        // disk pass rather than each root.
        var sw = Stopwatch.StartNew();
        double budget = deep ? 60 : 22;
        int filesSeen = 0, dirsSeen = 0;
        var hits = new List<string>();
        foreach (var root in roots)
        {
            if (sw.Elapsed.TotalSeconds > budget) break;
            if (!Directory.Exists(root)) continue;
            // Depth counts from each root, which is depth 0. A root whose folders were already
            // walked under an earlier root is walked again, because Sweep keeps its seen set per
            // call; only hits are deduplicated.
            Sweep(root, hits, ref filesSeen, ref dirsSeen, sw, budget, maxDepth: deep ? 4 : 3);
            // Later roots stop once more than 60 hits exist, while Sweep itself stops past 80, so
            // the list can end at 81 entries.
            if (hits.Count > 60) break;
        }

        // ---- 3) Content keywords for ahk/lua/txt hits -------------------
        int flagged = 0;
        // At most 60 distinct paths are reported, even when the sweep collected more.
        foreach (var f in hits.Distinct(StringComparer.OrdinalIgnoreCase).Take(60))
        {
            try
            {
                var fi = new FileInfo(f);
                // The whole path is tested, so a folder named with "recoil" marks every file
                // inside it.
                bool recoilName = f.IndexOf("recoil", StringComparison.OrdinalIgnoreCase) >= 0;
                string add = "";
                // Only files under 400 KB whose extension is exactly one of these lowercase
                // strings are read; other hits are reported on name alone.
                if (fi.Length < 400 * 1024 &&
                    (fi.Extension is ".ahk" or ".lua" or ".txt" or ".cfg" or ".ini"))
                {
                    var txt = SafeRead(f);
                    int kw = ContentFlags.Count(k => txt.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
                    // The R6/Siege mention only changes the message text, never the flagging or
                    // the severity.
                    bool r6 = txt.IndexOf("r6", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              txt.IndexOf("rainbow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              txt.IndexOf("siege", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Two distinct flags are enough, or one when the path already contains
                    // "recoil". A file named "recoil.ahk" holding only "sens" is flagged with kw =
                    // 1.
                    if (kw >= 2 || (recoilName && kw >= 1))
                    {
                        flagged++;
                        add = $" Content matches {kw} recoil flags{(r6 ? " + R6/Siege mention" : "")}.";
                    }
                }
                // Every hit is reported, flagged or not. A recoil path with flagged content is
                // Critical; a recoil path alone or flagged content alone is High; a bare pattern
                // or random-exe hit is Medium.
                results.Add(new Detection
                {
                    Category = "Recoil Scripts",
                    Title = $"Suspicious script file: {Path.GetFileName(f)}",
                    Detail = $"Found in {fi.DirectoryName}. {fi.Length / 1024.0:F1} KB, modified {fi.LastWriteTime:g}.{add}",
                    Evidence = f,
                    Severity = recoilName && add.Length>0 ? Severity.Critical :
                               recoilName ? Severity.High : add.Length>0 ? Severity.High : Severity.Medium
                });
            }
            catch { }
        }

        // Depends on the disk pass only: process findings do not prevent this Clean summary.
        if (hits.Count == 0)
            results.Add(new Detection
            {
                Category = "Recoil Scripts",
                Title = $"No recoil script files in {dirsSeen} dirs ({filesSeen} files peeked)",
                Detail = "Searched profile, downloads, documents and macro-tool folders for *recoil* / *.ahk / *.lua.",
                Evidence = "Roots: " + string.Join(" | ", roots.Take(5)),
                Severity = Severity.Clean
            });

        return results;
    }

    // ---- helpers -------------------------------------------------------

    private static List<Process> SafeProcs()
    {
        // If enumeration throws, an empty list makes the process pass find nothing rather than
        // fail the scan.
        try { return Process.GetProcesses().ToList(); } catch { return new(); }
    }

    private static List<string> BuildRoots(bool deep)
    {
        // Order matters, because the time budget and hit cap can stop the loop before later roots.
        // The specific folders are placed ahead of the whole profile and the temp folder.
        var roots = new List<string>();
        try
        {
            var up = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Priority roots first so the script sweeper hits them even if the
            // profile walk would eventually cover them.
            roots.Add(Path.Combine(up, "Downloads"));
            roots.Add(Path.Combine(up, "Desktop"));
            roots.Add(Path.Combine(up, "Documents"));
            // When this resolves to the same string as the Documents entry above, the Distinct
            // call below drops it.
            roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            roots.Add(Path.Combine(up, @"Documents\AutoHotkey"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AutoHotkey"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoHotkey"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LGHUB"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Logitech"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Razer"));
            roots.Add(up);
            roots.Add(Path.GetTempPath());
            if (deep) roots.Add(@"C:\ProgramData");
        }
        catch { }
        // If an exception occurs midway, the roots added so far are kept. Missing folders are
        // dropped, and duplicates are compared case-insensitively.
        return roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void Sweep(string root, List<string> hits, ref int filesSeen, ref int dirsSeen,
                              Stopwatch sw, double budget, int maxDepth)
    {
        // Breadth-first order means shallow folders are examined before deeper ones if the budget
        // runs out.
        var q = new Queue<(string dir, int depth)>();
        q.Enqueue((root, 0));
        var seenDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (q.Count > 0)
        {
            // Checked at each dequeue; returning ends this root only, and the caller then checks
            // the same budget and cap.
            if (sw.Elapsed.TotalSeconds > budget || hits.Count > 80) return;
            var (d, depth) = q.Dequeue();
            if (depth > maxDepth) continue;
            if (!seenDirs.Add(d)) continue;
            dirsSeen++;

            IEnumerable<string> files;
            // A folder that cannot be listed is skipped, along with its whole subtree.
            try { files = Directory.EnumerateFiles(d); } catch { continue; }
            foreach (var f in files)
            {
                filesSeen++;
                var nm = Path.GetFileName(f);
                bool match = FilePatterns.Any(pat => Wildcard(nm, pat));
                // The random-name rule applies only to .exe files in the root or its direct
                // subfolders. The name must satisfy LooksRandom, contain no tool token, and have
                // been modified within the last 180 days.
                if (!match && depth <= 1 &&
                    nm.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                    ProcessIntel.LooksRandom(nm) &&      // random token names only
                    !LooksWordy(nm) &&                   // mixed-case "WordWord" = legit tool
                    IsFresh(f))                          // reject aged files
                    match = true;
                // The case-insensitive linear search keeps a file from being added twice when two
                // roots overlap.
                if (match && !hits.Contains(f, StringComparer.OrdinalIgnoreCase)) hits.Add(f);
                if (hits.Count > 80) return;
            }
            // Hidden-style folders starting with "." or "$", plus "Windows" and "node_modules",
            // are never queued.
            if (depth < maxDepth)
            {
                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(d))
                    {
                        var dirName = Path.GetFileName(sub);
                        if (!dirName.StartsWith(".") && !dirName.StartsWith("$") &&
                            !dirName.Equals("Windows", StringComparison.OrdinalIgnoreCase) &&
                            !dirName.Equals("node_modules", StringComparison.OrdinalIgnoreCase))
                            q.Enqueue((sub, depth + 1));
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// A 180-day modtime ceiling rejects old installers whose random-looking name would
    /// otherwise surface as a "suspicious" entry.
    /// </summary>
    private static bool IsFresh(string fullPath, int days = 180)
    {
        // Compares local write time against now minus days: with the default of 180, a file
        // modified 200 days ago is not fresh.
        try { return File.GetLastWriteTime(fullPath) > DateTime.Now.AddDays(-days); }
        catch { return true; }  // unreadable metadata → don't silently hide it
    }

    private static bool Wildcard(string name, string pattern)
    {
        // Regex.Escape turns * and ? into \* and \?, which are then turned back into wildcards and
        // anchored. "*r6*.ahk" becomes "^.*r6.*\.ahk$", which matches "myR6script.ahk"
        // case-insensitively.
        var rx = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                     .Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(name, rx,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// True when any camel-split word of at least three letters is a known tool token.
    /// </summary>
    internal static bool LooksWordy(string fileName)
    {
        // Splits on runs of non-alphanumerics, then at camel-case boundaries. "CodeSharpPlus.exe"
        // yields Code, Sharp and Plus, and "code" is a token, so the result is true.
        foreach (var word in System.Text.RegularExpressions.Regex.Split(
            Path.GetFileNameWithoutExtension(fileName), "[^A-Za-z0-9]+"))
        {
            foreach (var w in SplitCamel(word))
                if (w.Length >= 3 && ToolTokens.Contains(w)) return true;
        }
        return false;
    }

    private static IEnumerable<string> SplitCamel(string s)
    {
        var cur = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Splits before an uppercase letter that follows a lowercase one, or before the last
            // capital of an uppercase run when a lowercase letter follows. "XMLParser" gives "XML"
            // and "Parser". Digits never cause a split, so "Win64Pro" stays one word.
            if (i > 0 && char.IsUpper(c) && (char.IsLower(s[i - 1]) ||
                (char.IsUpper(s[i - 1]) && i + 1 < s.Length && char.IsLower(s[i + 1]))))
            {
                if (cur.Length > 0) { yield return cur.ToString(); cur.Clear(); }
            }
            cur.Append(c);
        }
        if (cur.Length > 0) yield return cur.ToString();
    }

    private static string SafeRead(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Returns empty for files over 400 KB, and returns empty on any error, which gives a
            // keyword count of 0. FileShare.ReadWrite lets it open files that another process
            // holds open for writing.
            if (fs.Length > 400 * 1024) return "";
            using var sr = new StreamReader(fs);
            // The file holds at most 400 K bytes, and each decoded char takes at least one byte,
            // so the text fits this buffer.
            var buf = new char[400 * 1024]; int n = sr.Read(buf, 0, buf.Length);
            return new string(buf, 0, n);
        }
        catch { return ""; }
    }

    private static string Trunc(string? s, int n)
    {
        // Null and empty values both render as "(empty)". With n = 120, a 200-char title keeps its
        // first 120 chars followed by " …".
        if (string.IsNullOrEmpty(s)) return "(empty)";
        return s.Length <= n ? s : s.Substring(0, n) + " …";
    }
}
