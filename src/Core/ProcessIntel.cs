using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using SiegeChecker.Native;

namespace SiegeChecker.Core;

/// <summary>
/// Process facts and file-name shape rules shared by the scanners. Every OS call is
/// wrapped: when it is unavailable the member answers its safe value instead of throwing.
/// </summary>
internal static class ProcessIntel
{
    /// <summary>
    /// ExePath and CommandLine are null when WMI returns no value for them; Creation is null when
    /// the date is empty or does not parse.
    /// </summary>
    public sealed record ProcWmi(int Ppid, string? ExePath, string? CommandLine, DateTime? Creation);

    // Names that never count as a generated build, however random they look.
    static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        "RzSDKServer.exe", "PnkBstrA.exe", "PnkBstrB.exe", "MsMpEng.exe",
    };

    /// <summary>pid -> parent, image path, command line and start time from WMI Win32_Process.</summary>
    public static Dictionary<int, ProcWmi> GetWmiMap()
    {
        var map = new Dictionary<int, ProcWmi>();
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT ProcessId, ParentProcessId, ExecutablePath, CommandLine, CreationDate FROM Win32_Process");
            using var found = s.Get();
            foreach (ManagementObject o in found)
            {
                // Each row object is disposed as the loop moves on; the collection is disposed by
                // its own using above.
                using var _ = o;
                try
                {
                    DateTime? created = null;
                    // A bad or empty CreationDate leaves Creation null instead of dropping the
                    // whole row.
                    try { if (o["CreationDate"] is string c && c.Length > 0) created = ManagementDateTimeConverter.ToDateTime(c); } catch { }
                    // A repeated pid overwrites the earlier entry rather than throwing, and a
                    // failure on one row skips only that process.
                    map[Convert.ToInt32(o["ProcessId"])] = new ProcWmi(Convert.ToInt32(o["ParentProcessId"]),
                        o["ExecutablePath"]?.ToString(), o["CommandLine"]?.ToString(), created);
                }
                catch { }
            }
        }
        catch { }
        // When WMI fails this map is empty or partial, so callers must treat a missing pid as
        // unknown.
        return map;
    }

    /// <summary>pid -> parent pid from a Toolhelp32 process snapshot.</summary>
    public static Dictionary<int, int> GetParentMapToolhelp()
    {
        var map = new Dictionary<int, int>();
        IntPtr snap = IntPtr.Zero;
        try
        {
            snap = NativeMethods.CreateToolhelp32Snapshot(NativeMethods.TH32CS_SNAPPROCESS, 0);
            if (snap == IntPtr.Zero || snap == NativeMethods.INVALID_HANDLE_VALUE) return map;
            // dwSize must hold the struct size before Process32FirstW, or the first call fails and
            // the map stays empty.
            var e = new NativeMethods.PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<NativeMethods.PROCESSENTRY32W>() };
            for (bool ok = NativeMethods.Process32FirstW(snap, ref e); ok; ok = NativeMethods.Process32NextW(snap, ref e))
                map[(int)e.th32ProcessID] = (int)e.th32ParentProcessID;
        }
        catch { }
        finally { if (snap != IntPtr.Zero && snap != NativeMethods.INVALID_HANDLE_VALUE) try { NativeMethods.CloseHandle(snap); } catch { } }
        return map;
    }

    public static string GetProcessName(int pid)
    {
        try
        {
            // A negative pid and any failed lookup, including an exited process, both answer "?".
            if (pid < 0) return "?";
            using var p = Process.GetProcessById(pid);
            // ProcessName has no extension, so ".exe" is added to match the file-name form used by
            // the other checks.
            return p.ProcessName + ".exe";
        }
        catch { return "?"; }
    }

    /// <summary>
    /// This is an estimate from the current clock minus uptime, so a clock change moves the result.
    /// </summary>
    public static DateTime GetBootTime() => DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    public static bool IsAdmin()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>Authenticode check through WinVerifyTrust; false when unsigned, missing or not checkable.</summary>
    public static bool HasValidSignature(string path)
    {
        IntPtr file = IntPtr.Zero;
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            var info = new NativeMethods.WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>(),
                pcwszFilePath = path,
            };
            // WINTRUST_DATA carries the file info as a pointer, so the struct and its marshalled
            // path string live in unmanaged memory until the finally block.
            file = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(info, file, false);
            var data = new NativeMethods.WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<NativeMethods.WINTRUST_DATA>(),
                dwUIChoice = NativeMethods.WTD_UI_NONE,
                fdwRevocationChecks = NativeMethods.WTD_REVOKE_NONE,
                dwUnionChoice = NativeMethods.WTD_CHOICE_FILE,
                pFile = file,
            };
            // This is a local copy because WinVerifyTrust takes the action GUID by ref.
            var action = NativeMethods.WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // Only status 0 counts as valid. There is no UI and no revocation check, and any trust
            // error answers false.
            return NativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        catch { return false; }
        finally
        {
            if (file != IntPtr.Zero)
            {
                // This frees the marshalled path string inside the struct; FreeHGlobal alone would
                // leak it.
                Marshal.DestroyStructure<NativeMethods.WINTRUST_FILE_INFO>(file);
                Marshal.FreeHGlobal(file);
            }
        }
    }

    public static bool IsSystem32Path(string path)
    {
        try
        {
            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(windir) || string.IsNullOrEmpty(path)) return false;
            // The trailing separator keeps a sibling such as "System32x" from matching. SysWOW64
            // paths never count.
            return path.StartsWith(Path.Combine(windir, "System32") + "\\", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static string Sha256Of(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // The hex digits are upper case. "?" marks an unreadable or missing file.
            return Convert.ToHexString(SHA256.HashData(fs));
        }
        catch { return "?"; }
    }

    /// <summary>The set holds the name with or without ".exe" (Process.ProcessName has none).</summary>
    public static bool ExeInSet(ISet<string> set, string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // Example: "notepad" matches a set holding "notepad.exe", and "notepad.exe" matches
        // "notepad" through the stripped stem below.
        if (set.Contains(name) || set.Contains(name + ".exe")) return true;
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && set.Contains(name[..^4]);
    }

    /// <summary>
    /// Random token name (MeRfvdgv.exe): mixed case, letters and digits only, with a digit
    /// between letters or too few vowels for a word. notepad.exe / CodeSharpPlus.exe read as words.
    /// With upperOk an all upper-case stem also counts (Prefetch writes QW3RTY7UIO.EXE-….pf).
    /// </summary>
    public static bool LooksRandom(string fileName, bool upperOk = false)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        // A stem under six characters, or one with a dot, dash, space or non-ASCII character,
        // never counts as random.
        if (stem.Length < 6 || !stem.All(char.IsAsciiLetterOrDigit)) return false;
        // At least one upper-case letter is always required; a lower-case one is also required
        // unless upperOk is set.
        if (!stem.Any(char.IsAsciiLetterUpper) || !upperOk && !stem.Any(char.IsAsciiLetterLower)) return false;
        var letters = stem.Where(char.IsAsciiLetter).Select(char.ToLowerInvariant).ToList();
        int vowels = letters.Count(c => "aeiouy".Contains(c));
        // Here y counts as a vowel. Example: "MeRfvdgv" has 8 letters and 1 vowel, and 1*4 < 8, so
        // it is random. "a1b" style runs such as "K1p" match the regex alone.
        return Regex.IsMatch(stem, "[A-Za-z][0-9]+[A-Za-z]") || vowels * 4 < letters.Count;
    }

    /// <summary>Readable multi-word name (ChromeSetup.exe, CodeSharpPlus.exe).</summary>
    public static bool LooksWordy(string fileName) => RecoilScanner.LooksWordy(fileName);

    /// <summary>Generated-looking 10-11 character stem, any extension (sbkTK1pnTv.zip).</summary>
    public static bool LooksGenerated(string name, bool upperOk = false)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        // The 10-11 length is checked on the stem, so "sbkTK1pnTv.zip" passes with 10 whatever the
        // extension.
        return stem.Length is 10 or 11 && LooksRandom(name, upperOk);
    }

    /// <summary>Generator-made build: a generated .exe name (eRpC2HXSfK.exe, or QW3RTY7UIO.exe as Prefetch writes it).</summary>
    public static bool IsGeneratorBuild(string fileName) =>
        fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && LooksGenerated(fileName, upperOk: true);

    /// <summary>
    /// This is an exact case-insensitive file-name match, so a full path never matches.
    /// </summary>
    public static bool IsExplicitlyIgnored(string fileName) => Ignored.Contains(fileName);
}
