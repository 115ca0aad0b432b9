/*
 * Searches this machine for a fixed list of domains across four independent sources: the DNS
 * resolver cache as printed by ipconfig, the hosts file, browser history database files read as
 * raw text, and the Internet Explorer TypedURLs registry key. Scan runs the sources in that order
 * and turns each hit into a Detection in the "URL Traces" category. Failures in a source are
 * swallowed, so one unreadable source does not stop the others. When nothing at Medium or above is
 * found, a single Clean detection is added, so the returned list is never empty.
 */
namespace SiegeChecker.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using SiegeChecker.Models;

/// <summary>
/// Finds traces of the watched cheat-vendor URL list on THIS PC:
/// live DNS cache, hosts file, browser histories and typed URLs.
/// </summary>
internal static class UrlTraceScanner
{
    /// <summary>
    /// Domain is the only field the scan matches on, always as a case-insensitive substring, so a
    /// watched domain also matches inside a longer hostname such as a subdomain.
    /// </summary>
    public static readonly WatchedUrl[] Watched =
    [
        new("uniqueloader.com", "https://uniqueloader.com/r6s/", "UniqueLoader R6S page"),
        new("recoil.wtf", "https://recoil.wtf/", "Recoil.wtf"),
        new("aptitude.pub", "https://aptitude.pub/", "Aptitude"),
        new("visuals.gg", "https://visuals.gg/", "Visuals"),
        new("chair.wtf", "https://chair.wtf/", "Chair"),
        new("whyyoucheating.sellhub.cx", "https://whyyoucheating.sellhub.cx/", "WhyYouCheating"),
        new("arcticcheats.wtf", "https://arcticcheats.wtf/", "Arctic Cheats"),
        new("cheatstore.net", "https://cheatstore.net/", "CheatStore"),
        new("cheatarmy.com", "https://cheatarmy.com/", "CheatArmy"),
        new("lavicheats.com", "https://lavicheats.com/rainbow-six-siege-hacks-280728/", "LaviCheats R6S"),
        new("cosmocheats.com", "https://cosmocheats.com/store/category/9-rainbow-six-siege", "CosmoCheats R6S"),
        new("crusader.one", "https://crusader.one/product/crusader-cheats-r6s", "Crusader R6S"),
    ];

    public static List<Detection> Scan(bool deep)
    {
        var list = new List<Detection>();
        // The cache text is fetched once and reused, both for matching and for the length shown in
        // the Clean evidence.
        var dns = GetDnsCache();
        // Keeps only domains with at least one occurrence; the DNS check yields at most one
        // detection covering all of them.
        var dnsHits = Watched
            .Select(w => (w, n: CountOcc(dns, w.Domain)))
            .Where(x => x.n > 0)
            .ToList();

        if (dnsHits.Count > 0)
        {
            list.Add(new Detection
            {
                Category = "URL Traces",
                Title = $"Cheat domains in DNS cache: {dnsHits.Count}",
                Detail = "This machine recently resolved cheat/loader vendor domains — contact or lookup evidence.",
                Severity = Severity.High,
                Evidence = string.Join("\n", dnsHits.SelectMany(x => ExtractLines(dns, x.w.Domain, 3).Split('\n')).Take(14))
            });
        }

        // A hosts file that exists but cannot be read skips this check without affecting the later
        // sources.
        try
        {
            // Resolves to the system directory's drivers\etc\hosts; each watched domain found
            // there gets its own detection with up to 8 matching lines.
            var hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts");
            if (File.Exists(hostsPath))
            {
                var hosts = File.ReadAllText(hostsPath);
                foreach (var w in Watched)
                {
                    if (hosts.IndexOf(w.Domain, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        list.Add(new Detection
                        {
                            Category = "URL Traces",
                            Title = $"hosts file mentions {w.Domain}",
                            Detail = "Someone added or blocked this domain in hosts — common for loader bypass / crack setups.",
                            Severity = Severity.Medium,
                            Evidence = ExtractLines(hosts, w.Domain, 8)
                        });
                    }
                }
            }
        }
        catch { /* ignore */ }

        // The result maps a domain to per-file hit counts; each key is mapped back to its
        // WatchedUrl entry.
        var histHits = ScanBrowserHistories();
        var watchedHistory = histHits
            .Select(kv => (url: Watched.FirstOrDefault(x => x.Domain.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)), hits: kv.Value))
            .Where(x => x.url != null)
            .ToList();

        if (watchedHistory.Count > 0)
        {
            var lines = new List<string>();
            foreach (var (url, hits) in watchedHistory)
            {
                // Produces lines such as "chair.wtf — Chrome 2×, Edge 5×"; two Chrome profile
                // files give two separate Chrome entries.
                lines.Add($"{url!.Domain} — {string.Join(", ", hits.Select(h => $"{h.Browser} {h.Count}×"))}");
            }

            list.Add(new Detection
            {
                Category = "URL Traces",
                Title = $"Cheat-vendor browsing footprint: {watchedHistory.Count} vendor(s)",
                Detail = "Browser histories contain visits to cheat-vendor sites. Research or shopping — correlate with downloads and drops.",
                Severity = Severity.High,
                Evidence = string.Join("\n", lines.Take(14)) + "\nBrowsers checked: " + string.Join(", ", BrowserHistoryPaths().Select(p => p.Browser).Distinct())
            });
        }

        try
        {
            // Each value under this key is read as a string, with null values becoming empty; each
            // watched domain contained in any value yields one detection, using the first such
            // value as evidence.
            using var k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\TypedURLs");
            if (k != null)
            {
                var values = k.GetValueNames().Select(n => k.GetValue(n)?.ToString() ?? "").ToList();
                foreach (var w in Watched)
                {
                    var hit = values.FirstOrDefault(v => v.IndexOf(w.Domain, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (hit != null)
                    {
                        list.Add(new Detection
                        {
                            Category = "URL Traces",
                            Title = $"Typed URL: {w.Domain}",
                            Detail = "User manually typed this domain into Explorer/IE address bar.",
                            Severity = Severity.High,
                            Evidence = hit
                        });
                    }
                }
            }
        }
        catch { /* ignore */ }

        // All detections above are Medium or High, so this fallback fires exactly when no source
        // produced a hit.
        if (!list.Any(d => d.Severity >= Severity.Medium && d.Category == "URL Traces"))
        {
            list.Add(new Detection
            {
                Category = "URL Traces",
                Title = "No traces of watched cheat URLs",
                Detail = "Checked DNS cache, hosts, browser histories and typed URLs for uniqueloader.com, recoil.wtf, aptitude.pub — nothing found.",
                Severity = Severity.Clean,
                Evidence = "DNS bytes: " + dns.Length + " chars | browsers: " + string.Join(",", BrowserHistoryPaths().Select(b => b.Browser).Distinct())
            });
        }

        return list;
    }

    /// <summary>
    /// Runs ipconfig /displaydns and captures its output; any failure to start or read returns an
    /// empty string, which makes the DNS check find nothing.
    /// </summary>
    private static string GetDnsCache()
    {
        try
        {
            var psi = new ProcessStartInfo("ipconfig", "/displaydns")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using var p = Process.Start(psi);
            if (p == null) return "";
            // Reading to the end before waiting keeps the child from blocking on a full output
            // pipe; the following wait is capped at 8 seconds.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(8000);
            return output;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Counts non-overlapping, case-insensitive occurrences by jumping past each match; for
    /// example, "aa" in "aaaa" counts 2 and in "aaa" counts 1.
    /// </summary>
    private static int CountOcc(string hay, string needle)
    {
        int c = 0, i = 0;
        while ((i = hay.IndexOf(needle, i, StringComparison.OrdinalIgnoreCase)) >= 0) { c++; i += needle.Length; }
        return c;
    }

    /// <summary>
    /// Splits on CR and LF with empty lines dropped and keeps the first max lines containing the
    /// needle; if an exception occurs, the needle itself is returned as evidence.
    /// </summary>
    private static string ExtractLines(string text, string needle, int max)
    {
        try
        {
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(l => l.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                .Take(max);
            return string.Join("\n", lines);
        }
        catch { return needle; }
    }

    /// <summary>
    /// A browser label paired with either a history file path or, for Firefox, a profiles
    /// directory.
    /// </summary>
    private sealed record HistFile(string Browser, string Path);

    /// <summary>
    /// Builds fixed candidate locations without checking that they exist; only the Default profile,
    /// plus Chrome's "Profile 1", is covered.
    /// </summary>
    private static List<HistFile> BrowserHistoryPaths()
    {
        var list = new List<HistFile>();
        try
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Local helper that skips an empty path before adding the entry.
            void Add(string b, string p) { if (!string.IsNullOrEmpty(p)) list.Add(new HistFile(b, p)); }

            Add("Chrome", Path.Combine(local, @"Google\Chrome\User Data\Default\History"));
            Add("Chrome", Path.Combine(local, @"Google\Chrome\User Data\Profile 1\History"));
            Add("Edge", Path.Combine(local, @"Microsoft\Edge\User Data\Default\History"));
            Add("Brave", Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data\Default\History"));
            Add("Opera", Path.Combine(roaming, @"Opera Software\Opera Stable\History"));
            Add("Firefox", Path.Combine(roaming, @"Mozilla\Firefox\Profiles")); // dir → places.sqlite in each profile
        }
        catch { /* ignore */ }
        return list;
    }

    /// <summary>
    /// Expands the Firefox profiles directory into one places.sqlite per profile, then scans each
    /// file's raw bytes as text instead of querying the database. Counts therefore include any
    /// place the domain text appears in the file. Each domain maps to one Hit per file that
    /// contains it.
    /// </summary>
    private static Dictionary<string, List<Hit>> ScanBrowserHistories()
    {
        var map = new Dictionary<string, List<Hit>>(StringComparer.OrdinalIgnoreCase);
        var files = new List<HistFile>();
        foreach (var p in BrowserHistoryPaths())
        {
            // Only the Firefox entry ends in "Profiles"; if that directory is missing, the else
            // branch adds the directory path, which the File.Exists check below then skips.
            if (p.Path.EndsWith("Profiles") && Directory.Exists(p.Path))
            {
                try
                {
                    foreach (var dir in Directory.EnumerateDirectories(p.Path))
                    {
                        var sqlite = Path.Combine(dir, "places.sqlite");
                        if (File.Exists(sqlite)) files.Add(new HistFile("Firefox", sqlite));
                    }
                }
                catch { /* ignore */ }
            }
            else files.Add(p);
        }

        foreach (var f in files)
        {
            // Any failure for one file skips only that file.
            try
            {
                if (!File.Exists(f.Path)) continue;
                // Histories are locked while browser runs — copy to temp first
                var tmp = Path.Combine(Path.GetTempPath(), "sc_hist_" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    // Works on a copy under a GUID-based temp name, so every file gets its own
                    // copy and concurrent copies cannot collide.
                    File.Copy(f.Path, tmp, true);
                    using var fs = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // The cap is 12 × 1024 × 1024 = 12,582,912 bytes; text past that point in a
                    // larger file is never searched.
                    long max = Math.Min(fs.Length, 12 * 1024 * 1024);
                    var buf = new byte[max];
                    int read = 0;
                    // A single Read may return fewer bytes than requested, so the loop repeats
                    // until the buffer is full or the stream ends.
                    while (read < max)
                    {
                        int r = fs.Read(buf, read, (int)(max - read));
                        if (r <= 0) break;
                        read += r;
                    }
                    // Invalid UTF-8 sequences become replacement characters, while the ASCII
                    // domain text stays intact for matching.
                    var data = Encoding.UTF8.GetString(buf, 0, read);
                    foreach (var w in Watched)
                    {
                        int c = CountOcc(data, w.Domain);
                        if (c == 0) continue;
                        // The list for a domain is created on its first hit.
                        if (!map.TryGetValue(w.Domain, out var hits)) map[w.Domain] = hits = [];
                        hits.Add(new Hit(f.Browser, c));
                    }
                }
                finally
                {
                    // Deleting in finally removes the copy even when reading throws; errors during
                    // deletion are ignored.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* ignore */ }
                }
            }
            catch { /* locked or unreadable */ }
        }
        return map;
    }

    /// <summary>
    /// The occurrence count of one domain in one history file.
    /// </summary>
    private sealed record Hit(string Browser, int Count);

    /// <summary>
    /// Only Domain is matched during the scan.
    /// </summary>
    public sealed record WatchedUrl(string Domain, string FullUrl, string Label);
}
