/*
 * Gathers a read-only snapshot of Secure Boot state, Defender real-time protection and Defender
 * exclusion entries from the local registry and WMI, then turns exclusions flagged by heuristics
 * into detections. Collect fills a Posture by calling each reader in turn. ReadExclusions scores
 * every entry through Score as it reads it, and ToDetections only uses the Suspicious flag and Why
 * text that Score set. Each reader catches its own exceptions, so failures show up as null,
 * "unknown" or ExclusionsReadable = false instead of being thrown.
 */
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SiegeChecker.Models;

namespace SiegeChecker.Core;

/// <summary>
/// OS hardening and known-loader-evasion switches we can verify — not cheats, but a player
/// whose Secure Boot is off, Defender is disabled, or who has shielded their cheat folder
/// behind a quiet exclusion deserves to know. Read-only. All local.
/// </summary>
internal static class SecurityPosture
{
  public sealed class Posture
  {
    /// <summary>
    /// Null means the state could not be read, which is distinct from false (known to be off).
    /// </summary>
    public bool? SecureBoot;
    public bool? DefenderRt;      // Defender real-time protection
    public string DefenderProduct = "unknown";
    public List<Exclusion> Exclusions = new();
    /// <summary>
    /// Stays true unless a registry open or enumeration throws; an empty Exclusions list with this
    /// false means the list is incomplete, not empty.
    /// </summary>
    public bool ExclusionsReadable = true;
  }

  public sealed class Exclusion
  {
    public string Kind = "";     // Paths / Extensions / Processes
    public string Value = "";
    /// <summary>
    /// Set only by Score, and Why then holds the first reason that matched.
    /// </summary>
    public bool Suspicious;
    public string Why = "";
  }

  public static Posture Collect()
  {
    var p = new Posture { SecureBoot = ReadSecureBoot() };
    (p.DefenderRt, p.DefenderProduct) = ReadDefender();
    p.Exclusions = ReadExclusions(out var ok);
    p.ExclusionsReadable = ok;
    return p;
  }

  private static bool? ReadSecureBoot()
  {
    try
    {
      using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
      // A missing key or value yields null here and falls through to return null.
      var v = k?.GetValue("UEFISecureBootEnabled");
      if (v is int i) return i == 1;
      // Handles a value stored as a non-DWORD type; for example, the string "1" parses to 1 and
      // yields true.
      if (v != null && int.TryParse(v.ToString(), out var n)) return n == 1;
      return null;
    }
    catch { return null; }
  }

  private static (bool? On, string Product) ReadDefender()
  {
    // Defender's own WMI namespace first — ground truth, not the Security Center mirror.
    try
    {
      var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Defender");
      scope.Connect();
      using var s = new ManagementObjectSearcher(scope,
          new ObjectQuery("SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus"));
      // Returns on the first instance whose property is a bool; otherwise control falls through to
      // the Security Center query.
      foreach (ManagementObject o in s.Get())
      {
        try
        {
          var v = o["RealTimeProtectionEnabled"];
          if (v is bool b) return (b, "Microsoft Defender");
        }
        catch { }
      }
    }
    catch { }

    // Security Center mirror (works on third-party AV installs too).
    try
    {
      using var s = new ManagementObjectSearcher(@"\\.\root\SecurityCenter2",
          "SELECT displayName, productState FROM AntiVirusProduct");
      string best = "unknown";
      foreach (ManagementObject o in s.Get())
      {
        var name = o["displayName"]?.ToString() ?? "?";
        // Remembers the first product listed, so a non-Defender antivirus can still be named when
        // no Defender entry is found.
        if (best == "unknown") best = name;
        try
        {
          // productState bits: 0x1000 enabled; byte patterns differ by vendor. Defender
          // is reported as 0x411110/0x401110-ish (enabled) vs 0x000110 (disabled).
          var state = Convert.ToUInt32(o["productState"]);
          var hex = state.ToString("X6");
          // Reads the middle byte of the six-digit hex: 0x401110 becomes "401110", whose slice is
          // "11", so on; 0x000110 gives "01", so off.
          bool on = hex.Length >= 4 && hex[2..4] == "11";
          if (name.Contains("Defender", StringComparison.OrdinalIgnoreCase))
            return (on, name);
        }
        catch { }
      }
      // Products were listed but none was named Defender, so the state is reported as unknown
      // rather than inferred.
      if (best != "unknown") return (null, best + " (state unreadable)");
    }
    catch { }

    try
    {
      using var s = new ManagementObjectSearcher(
          "SELECT State FROM Win32_Service WHERE Name='WinDefend'");
      // Last resort: takes the first matching service row and treats only the Running state as on.
      foreach (ManagementObject o in s.Get())
        return (o["State"]?.ToString()?.Equals("Running", StringComparison.OrdinalIgnoreCase) == true,
            "Microsoft Defender (via service)");
    }
    catch { }
    return (null, "unknown");
  }

  static readonly string[] ExclRoots =
  {
    @"SOFTWARE\Microsoft\Windows Defender\Exclusions",
    @"SOFTWARE\Policies\Microsoft\Windows Defender\Exclusions",
  };

  // LOLBins shielded from Defender are almost never legitimate — they're how fileless
  // loaders and per-process evasion survive AV.
  static readonly string[] LolbinProcs =
  {
    "powershell", "pwsh", "cmd", "wscript", "cscript", "mshta", "rundll32", "regsvr32",
    "msiexec", "certutil", "bitsadmin", "msbuild", "wmic",
  };

  public static List<Exclusion> ReadExclusions(out bool readable)
  {
    var list = new List<Exclusion>();
    readable = true;
    // Both the local and the policy roots are read, so the same entry can appear twice, once per
    // root.
    foreach (var root in ExclRoots)
      foreach (var part in new[] { "Paths", "Extensions", "Processes" })
      {
        RegistryKey? k = null;
        try
        {
          k = Registry.LocalMachine.OpenSubKey($@"{root}\{part}");
        }
        catch { readable = false; continue; }
        if (k == null) continue;
        try
        {
          using (k)
            foreach (var v in k.GetValueNames())
              {
                // Exclusions are stored as value names, so the name itself is the excluded path,
                // extension or process.
                var e = new Exclusion { Kind = part, Value = v };
                Score(e);
                list.Add(e);
              }
        }
        catch { readable = false; }
      }
    return list;
  }

  // Heuristic. GPO-deployed exclusions under Policies are usually enterprise noise, but a
  // **user** adding their cheat folder is the classic "protect the loader" move.
  private static void Score(Exclusion e)
  {
    var v = e.Value;
    var vl = v.ToLowerInvariant();
    // Matches a bare drive such as "C:" or "C:\", a lone backslash, or any extension entry, since
    // an extension starting with a dot covers every file of that type.
    if (Regex.IsMatch(v, @"^[A-Za-z]:\\?$") || vl == @"\" || (e.Kind == "Extensions" && vl.StartsWith(".")))
    {
      e.Suspicious = true;
      e.Why = "blanket exclusion (whole drive / every file of type)";
      return;
    }
    // Plain substring checks, so a token matches anywhere in the lowercased value, including
    // inside longer names.
    if (new[] { @"\downloads\", @"\downloads", @"\temp\", @"\tmp\", @"\appdata\", @"\programdata\",
                @"\users\public", @"\intel\", @"\perflogs\",
                "thunderbolt", "kmbox", "fuzer", "loader", "cheat", "recoil", "aim", "dma",
                 "erpc2hxs", "sbktk1"
              }.Any(t => vl.Contains(t)))
    {
      e.Suspicious = true;
      e.Why = "shields user-writable / cheat-typical location";
      return;
    }
    if (e.Kind == "Processes")
    {
      // Stripping ".exe" turns "c:\windows\system32\cmd.exe" into a stem ending in "\cmd", which
      // then matches.
      var stem = vl.Replace(".exe", "");
      if (LolbinProcs.Any(t => stem == t || stem.EndsWith(@"\" + t) || stem.EndsWith("/" + t)))
      {
        e.Suspicious = true;
        e.Why = "LOLBin process excluded — blinds behavioral monitoring";
        return;
      }
    }
    // Only literal paths with no *, ? or % are tested on disk, and a target that is missing is
    // flagged.
    if (e.Kind == "Paths" && !v.Contains('*') && !v.Contains('%') && !v.Contains('?'))
    {
      try
      {
        var expanded = Environment.ExpandEnvironmentVariables(v);
        if (!Directory.Exists(expanded) && !File.Exists(expanded))
        {
          e.Suspicious = true;
          e.Why = "target no longer exists (stale — often a removed cheat's footprint)";
        }
      }
      catch { }
    }
  }

  // ---------------- Detections ---------------------------------------------

  public static List<Models.Detection> ToDetections(Posture p)
  {
    var l = new List<Models.Detection>();
    // Caps output at 20 detections in registry read order, so entries under the local root come
    // before policy ones.
    foreach (var e in p.Exclusions.Where(x => x.Suspicious).Take(20))
      l.Add(new Models.Detection
      {
        Category = "Loaders",
        Title = "Defender exclusion shields suspicious target",
        Detail = $"{e.Kind} exclusion: {e.Value} — {e.Why}.",
        Evidence = @"HKLM\…\Exclusions\" + e.Kind + " :: " + e.Value,
        Severity = e.Why.Contains("stale") ? Severity.Low : Severity.Medium,
      });
    return l;
  }
}
