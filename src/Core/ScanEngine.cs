/*
 * Runs every scanner one after another, each on the thread pool, and merges their detections into
 * one list ordered by severity. Alongside that it fills a SystemSnapshot with boot time, admin
 * state, process count and security posture. The WMI process map is collected once and shared by
 * the scanners that take it. RiskScore and Verdict turn the detections into a 0–100 score and a
 * label, and BuildReport renders the snapshot, detections and score as plain text.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using SiegeChecker.Models;
using SiegeChecker.Native;

namespace SiegeChecker.Core;

public sealed class ScanEngine
{
    /// <summary>
    /// Subscribers receive a status message and a percentage that rises from 5 to 100 across the
    /// steps.
    /// </summary>
    public event Action<string, int>? Progress;

    /// <summary>
    /// Runs every scanner in turn on a background thread, reporting progress
    /// and honouring cancellation between steps.
    /// </summary>
    public async Task<(SystemSnapshot snap, List<Detection> all)> RunAsync(bool deep, CancellationToken ct = default)
    {
        var all = new List<Detection>();
        var boot = ProcessIntel.GetBootTime();
        var snap = new SystemSnapshot
        {
            BootTime = boot,
            Uptime = DateTime.Now - boot,
            IsAdmin = ProcessIntel.IsAdmin()
        };
        // If enumeration fails, ProcessCount keeps its default value.
        try { snap.ProcessCount = Process.GetProcesses().Length; } catch { }

        Progress?.Invoke("Collecting processes…", 5);
        // The token passed to Task.Run only prevents a work item from starting if cancellation is
        // already requested; it does not interrupt a scanner that is running.
        var wmi = await Task.Run(() => ProcessIntel.GetWmiMap(), ct);

        Progress?.Invoke("Checking security…", 12);
        var posture = await Task.Run(() => SecurityPosture.Collect(), ct);
        snap.SecureBoot = posture.SecureBoot;
        snap.DefenderRt = posture.DefenderRt;
        snap.DefenderProduct = posture.DefenderProduct;
        snap.ExclusionCount = posture.Exclusions.Count;
        snap.SuspiciousExclusions = posture.Exclusions.Count(e => e.Suspicious);
        snap.ExclusionsReadable = posture.ExclusionsReadable;
        all.AddRange(SecurityPosture.ToDetections(posture));

        Progress?.Invoke("Searching for Shellcode…", 22);
        all.AddRange(await Task.Run(() => ShellcodeScanner.Scan(wmi, deep), ct));
        // Cancellation is checked only between steps, so a cancel during a scanner still lets that
        // scanner finish. There is no check after the recoil step, so a cancel requested then
        // still returns results.
        ct.ThrowIfCancellationRequested();

        Progress?.Invoke("Searching for Loaders…", 38);
        all.AddRange(await Task.Run(() => LoaderScanner.Scan(wmi, deep), ct));
        ct.ThrowIfCancellationRequested();

        Progress?.Invoke("Checking Crusader…", 52);
        all.AddRange(await Task.Run(() => CrusaderScanner.Scan(wmi, deep), ct));
        ct.ThrowIfCancellationRequested();

        Progress?.Invoke("Checking URL Traces…", 64);
        all.AddRange(await Task.Run(() => UrlTraceScanner.Scan(deep), ct));
        ct.ThrowIfCancellationRequested();

        Progress?.Invoke("Checking R6 Hooks…", 78);
        all.AddRange(await Task.Run(() => R6HookScanner.Scan(wmi, deep), ct));
        ct.ThrowIfCancellationRequested();

        Progress?.Invoke("Checking DMA…", 90);
        all.AddRange(await Task.Run(() => DmaScanner.Scan(deep), ct));
        ct.ThrowIfCancellationRequested();

        Progress?.Invoke("Checking Drivers…", 94);
        all.AddRange(await Task.Run(() => DriverScanner.Scan(deep), ct));
        ct.ThrowIfCancellationRequested();

        Progress?.Invoke("Checking Recoil Scripts…", 97);
        all.AddRange(await Task.Run(() => RecoilScanner.Scan(wmi, deep), ct));

        Progress?.Invoke("Done.", 100);
        // Sorting by descending Severity places the highest enum value first, then groups equal
        // severities by category name.
        all = all.OrderByDescending(d => d.Severity).ThenBy(d => d.Category).ToList();
        return (snap, all);
    }

    /// <summary>
    /// Each finding adds a weight by severity, and the total is capped at 100. One Critical, two
    /// High and three Medium give 25 + 24 + 15 = 64; any other severity adds 0.
    /// </summary>
    public static int RiskScore(IEnumerable<Detection> ds)
    {
        int s = 0;
        foreach (var d in ds)
            s += d.Severity switch
            {
                Severity.Critical => 25,
                Severity.High => 12,
                Severity.Medium => 5,
                Severity.Low => 2,
                _ => 0
            };
        return Math.Min(100, s);
    }

    /// <summary>
    /// Arms are tested in order: 0 is CLEAN, 1–9 LOW, 10–24 SUSPICIOUS, 25–49 HIGH RISK and 50 or
    /// more the top label. A single Critical scores 25, which gives HIGH RISK.
    /// </summary>
    public static string Verdict(int score) => score switch
    {
        0 => "CLEAN",
        < 10 => "LOW",
        < 25 => "SUSPICIOUS",
        < 50 => "HIGH RISK",
        _ => "CHEATER CAUGHT"
    };

    /// <summary>
    /// Null means the posture check could not determine the value, and it prints as "n/a".
    /// </summary>
    private static string OnOff(bool? v) => v == true ? "ON" : v == false ? "OFF" : "n/a";

    public static string BuildReport(SystemSnapshot snap, List<Detection> ds, int score)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("==============================================");
        sb.AppendLine(" integrity-report.example — Siege Integrity Report");
        sb.AppendLine("==============================================");
        sb.AppendLine($" Generated : {DateTime.Now:F}");
        sb.AppendLine($" Machine   : {snap.Machine}  |  User: {snap.User}");
        sb.AppendLine($" OS        : {snap.OS}");
        sb.AppendLine($" Boot      : {snap.BootTime:F}  (uptime {snap.Uptime:g})");
        sb.AppendLine($" Admin     : {snap.IsAdmin}  |  Live procs: {snap.ProcessCount}");
        sb.AppendLine($" SecureBoot: {OnOff(snap.SecureBoot)}  |  Defender RT: {OnOff(snap.DefenderRt)} ({snap.DefenderProduct})");
        sb.AppendLine($" Exclusions: {snap.ExclusionCount} ({snap.SuspiciousExclusions} suspicious){(snap.ExclusionsReadable ? "" : " [unreadable — run as Admin]")}");
        sb.AppendLine($" Risk      : {score}/100  [{Verdict(score)}]");
        // Only the Critical, High and Medium counts are broken out; other severities are included
        // in the total alone.
        sb.AppendLine($" Findings  : {ds.Count}  (crit={ds.Count(d => d.Severity == Severity.Critical)}, high={ds.Count(d => d.Severity == Severity.High)}, med={ds.Count(d => d.Severity == Severity.Medium)})");
        sb.AppendLine();
        sb.AppendLine(" Watched URLs : uniqueloader.com/r6s/ | recoil.wtf | aptitude.pub | visuals.gg");
        sb.AppendLine("                chair.wtf | whyyoucheating.sellhub.cx | arcticcheats.wtf | cheatstore.net");
        sb.AppendLine("                cheatarmy.com | lavicheats.com | cosmocheats.com | crusader.one");
        sb.AppendLine(" Loader names : eRpC2HXSfK.exe | sbkTK1pnTv.zip | loader.exe");
        sb.AppendLine(" Crusader     : 10-11 char generated exes only (live, disk, pairs, run traces)");
        sb.AppendLine(" Also checked : shellcode incl. hidden PEs (sRDI/Donut) | R6 hooks (foreign DLLs, IFEO, AppInit/AppCert) | DMA hardware (KMBox/Fuzer/spoof/PCI)");
        sb.AppendLine();
        // Detections print in the order given, which after RunAsync is most severe first.
        foreach (var d in ds)
        {
            sb.AppendLine($"[{d.SeverityText}] ({d.Category}) {d.Title}");
            sb.AppendLine($"   {d.Detail}");
            sb.AppendLine($"   Why: {d.What}");
            // The action line is shown only for Medium severity and above.
            if (d.Severity >= Severity.Medium) sb.AppendLine($"   Do:  {d.Do}");
            if (!string.IsNullOrWhiteSpace(d.Evidence))
                foreach (var l in d.Evidence.Split('\n').Take(6)) sb.AppendLine("   > " + l.Trim());
            sb.AppendLine($"   @ {d.Time:g}");
            sb.AppendLine();
        }
        sb.AppendLine("-- end of report -- integrity-report.example --");
        return sb.ToString();
    }
}
