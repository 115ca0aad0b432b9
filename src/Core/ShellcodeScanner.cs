/*
 * Scans running processes for signs of injected code and returns a list of Detection records. For
 * each process, Scan reads its identity fields and fills gaps from the caller's WMI dictionary,
 * which is keyed by PID. It then runs three independent checks. The first matches command-line
 * tokens for a fixed set of script and loader executables. The second tests the parent of any
 * process that has no image path. The third walks memory through TryScanProcess, counting private
 * regions that are executable and writable and regions that begin with a PE header. The deep flag
 * lowers reporting thresholds and removes the limit of 100 memory probes, and one Clean record is
 * appended when probes ran and nothing in memory was flagged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using SiegeChecker.Models;
using System.Management;
using Microsoft.Win32;

namespace SiegeChecker.Core;

/// <summary>
/// Looks for injected code in running processes:
///
///   * Living-off-the-land binaries (<c>powershell.exe</c>, <c>cmd.exe</c>, <c>mshta.exe</c>,
///     <c>rundll32.exe</c>, <c>regsvr32</c>, <c>msiexec</c>, <c>certutil</c>, <c>bitsadmin</c>, …)
///     whose command line carries shellcode-specific or obfuscation tokens.
///   * Processes without an on-disk image, judged by their parent process.
///   * Private committed memory that is executable and writable, or that holds a
///     manually mapped PE image (reflective / sRDI / Donut patterns).
/// </summary>
internal static class ShellcodeScanner
{
    /// <summary>
    /// Win32 memory state, protection and type values compared against fields that VirtualQueryEx
    /// returns; TryScanProcess tests protections either as bit masks or by exact equality,
    /// depending on the helper.
    /// </summary>
    private const uint MEM_COMMIT           = 0x1000;
    private const uint PAGE_EXECUTE_READWRITE = 0x40;
    private const uint PAGE_EXECUTE_READ      = 0x20;
    private const uint PAGE_EXECUTE           = 0x10;
    private const uint PAGE_EXECUTE_WRITECOPY = 0x80;
    private const uint MEM_PRIVATE            = 0x20000;

    /// <summary>
    /// OpenProcess returns zero on failure, which TryScanProcess treats as not probed; any handle
    /// it does return is released by CloseHandle in that method's finally block.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);
    /// <summary>
    /// Fills one MEMORY_BASIC_INFORMATION for the region containing the given address; a zero
    /// return ends the region walk in TryScanProcess.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int VirtualQueryEx(IntPtr hProcess, IntPtr lpAddress,
        out MEMORY_BASIC_INFORMATION lpBuffer, uint dwLength);

    /// <summary>Reads bytes from a remote process.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress,
        byte[] lpBuffer, int dwSize, out int lpNumberOfBytesRead);

    // ── Process access rights ───────────────────────────────────────────
    [Flags]
    private enum ProcAccess : uint
    {
        /// <summary>
        /// These two rights are OR-ed together as the only access requested: enough to query
        /// regions and read their bytes.
        /// </summary>
        Query    = 0x0400,
        VmRead   = 0x0010,
    }

    /// <summary>
    /// Counters filled by one TryScanProcess pass over one process; Scan compares them against
    /// separate thresholds for JIT engines, signed images and unsigned images.
    /// </summary>
    public sealed class MemFinding
    {
        /// <summary>
        /// Committed private regions whose protection carries the execute-readwrite or
        /// execute-writecopy bit.
        /// </summary>
        public int  RwxPrivate;
        /// <summary>
        /// Private RWX regions plus committed non-private regions passing IsRwx, so it is never
        /// below RwxPrivate.
        /// </summary>
        public int  RwxTotal;
        /// <summary>
        /// Private regions whose protection is exactly execute or execute-read.
        /// </summary>
        public int  RxPrivate;
        /// <summary>
        /// Sum of RegionSize over the regions counted in RwxPrivate.
        /// </summary>
        public long RwxBytes;
        public int  PeInPrivate;   // committed MEM_PRIVATE regions holding a PE header (manually mapped image)
        /// <summary>
        /// Subset of PeInPrivate whose region was also RWX; both stay zero unless the PE scan was
        /// requested.
        /// </summary>
        public int  PeInRwx;
    }

    // ── Entry point ──────────────────────────────────────────────────────

    public static List<Detection> Scan(Dictionary<int, ProcessIntel.ProcWmi> wmi, bool deep)
    {
        var dets = new List<Detection>();
        Process[] all;
        // A failure here ends the scan with one Low detection carrying the exception message
        // instead of throwing to the caller.
        try { all = Process.GetProcesses(); }
        catch (Exception ex)
        {
            dets.Add(new Detection
            {
                Category = "Shellcode", Title = "Process enumeration failed",
                Detail = ex.Message, Severity = Severity.Low,
                Evidence = "Process.GetProcesses() threw",
            });
            return dets;
        }

        int scanned = 0, flagged = 0, flaggedPe = 0, skipped = 0;

        foreach (var p in all)
        {
            // Read identity fields up front.
            string procName = "", procNameExe = "", exePath = "";
            // pid and session start at -1 so an unreadable session never equals 0, which keeps
            // such a process out of the service-host exemption.
            int pid = -1;
            int session = -1;
            try
            {
                // If Id or ProcessName throws, the outer catch disposes the process and skips it
                // entirely.
                pid = p.Id;
                procName = p.ProcessName;
                procNameExe = procName + ".exe";
                // SessionId and MainModule sit in their own try blocks, so one failing leaves the
                // other fields intact; an empty exePath is later filled from WMI or treated as
                // pathless.
                try { session = p.SessionId; } catch {}
                try { exePath = p.MainModule?.FileName ?? ""; }
                catch { exePath = ""; }
            }
            catch { try { p.Dispose(); } catch { } continue; }

            if (pid == 0 || pid == 4) { try { p.Dispose(); } catch {} continue; } // Idle / System

            // Names with a "." whose image doesn't end in .exe are skipped (ProcessName drops only ".exe")
            if (procName.Contains('.') && exePath.Length > 0 &&
                !exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                try { p.Dispose(); } catch { }
                continue;
            }

            // The lower-cased name with ".exe" appended; it is used only for the "rainbow"
            // substring test in wantPe.
            string lc = procNameExe.ToLowerInvariant();
            // A missing WMI entry leaves w null, so cmd is empty and the parent PID falls back to
            // -1.
            wmi.TryGetValue(pid, out var w);
            string cmd = w?.CommandLine ?? "";
            // The WMI path is used only when MainModule gave nothing, so a process counts as
            // pathless only if both sources are empty.
            if (string.IsNullOrEmpty(exePath) && w?.ExePath != null) exePath = w.ExePath;

            string lowerCmd = cmd.ToLowerInvariant();

            // ── 1. LOLBin with encoded/staged-fetch switches (whitelist abuse) ─
            if (ProcessIntel.ExeInSet(LolbinNames, procName))
            {
                // Each token counts once however often it repeats, but overlapping tokens count
                // separately: a command containing "invoke-mimikatz" also contains "mimikatz",
                // scores 2, and so reaches High on its own.
                int shellSpecific = ShellSpecificFlags.Count(f => lowerCmd.Contains(f));
                int generic       = GenericFlags.Count(f => lowerCmd.Contains(f));
                bool unusuallyLong = cmd.Length > 600;
                // Example: a command whose only token is "-encodedcommand" has one generic flag
                // and is reported only if it is longer than 600 characters; adding "bypass" gives
                // two generic flags, which is reported as Medium at any length.
                if (shellSpecific >= 1 || generic >= 2 || (generic >= 1 && unusuallyLong))
                {
                    // Both tokens are also generic flags, so High through this path still needs at
                    // least one shell-specific token.
                    bool hasRemoteFetch = lowerCmd.Contains("downloadstring") ||
                                          lowerCmd.Contains("invoke-expression");
                    dets.Add(new Detection
                    {
                        Category = "Shellcode",
                        Title    = $"Stager command line: {procNameExe} (PID {pid})",
                        Detail   = $"{shellSpecific} shellcode-specific + {generic} generic flags. " +
                                   $"Started {w?.Creation?.ToString("g") ?? "unknown"}.",
                        Evidence = $"CMD: {Trunc(cmd, 520)}\nPATH: {exePath}",
                        Severity = (shellSpecific >= 1 && hasRemoteFetch) || shellSpecific >= 2
                            ? Severity.High : Severity.Medium,
                    });
                }
                else if (deep && (shellSpecific + generic) >= 1 &&
                         IsShellSpecificContext(lowerCmd))
                {
                    // Reached only when the thresholds above were missed, which means no
                    // shell-specific token and exactly one generic token in a command of 600
                    // characters or fewer. Because "bypass" is both generic and a context word, it
                    // satisfies this branch by itself.
                    dets.Add(new Detection
                    {
                        Category = "Shellcode",
                        Title    = $"LOLBin with suspicious context: {procNameExe} (PID {pid})",
                        Detail   = "Single flag but paired with obfuscation/remote-fetch context — review manually.",
                        Evidence = $"CMD: {Trunc(cmd, 520)}",
                        Severity = Severity.Low,
                    });
                }
            }

            // ── 2. Fileless / reflective: pathless process tree ──────────
            if (string.IsNullOrEmpty(exePath))
            {
                string parentName = ProcessIntel.GetProcessName(w?.Ppid ?? -1);
                // Any one of three exemptions silences the check: the name is in
                // ProtectedPathless, the process runs in session 0 with a service-host parent, or
                // its parent is a launcher.
                bool knownHost = ProcessIntel.ExeInSet(ProtectedPathless, procName)
                              || (session == 0 &&
                                  ProcessIntel.ExeInSet(ServiceHosts, parentName))
                              || ProcessIntel.ExeInSet(LauncherHosts, parentName);
                if (knownHost)
                {
                    // known pathless process — silent
                }
                else if (ProcessIntel.ExeInSet(InteractiveParents, parentName))
                {
                    // A pathless child of a shell, browser, office or script host is reported as
                    // High even without deep mode.
                    dets.Add(new Detection
                    {
                        Category = "Shellcode",
                        Title    = $"Pathless process under interactive parent: {procName} (PID {pid})",
                        Detail   = $"No disk image, spawned by {parentName} — hollowing / manual-map pattern.",
                        Evidence = $"Parent: {parentName} (PID {w?.Ppid})\nCMD: {Trunc(cmd, 300)}",
                        Severity = Severity.High,
                    });
                }
                else if (deep)
                {
                    // Deep mode only; a pathless process that matched neither list is reported as
                    // Low for manual review.
                    dets.Add(new Detection
                    {
                        Category = "Shellcode",
                        Title    = $"Pathless process (review): {procName} (PID {pid})",
                        Detail   = $"No disk image path. Parent {parentName} is not a known " +
                                   $"service/launcher host — verify it is legitimate.",
                        Evidence = $"Parent: {parentName} (PID {w?.Ppid}) | Session {session}\nCMD: {Trunc(cmd, 300)}",
                        Severity = Severity.Low,
                    });
                }
            }

            // ── 3. Memory scan ──────────────────────────────────────────
            bool skipMem = ProcessIntel.ExeInSet(MemScanSkip, procName)
                        || (!string.IsNullOrEmpty(exePath) && ProcessIntel.IsSystem32Path(exePath));
            // skipMem excludes the listed names and, when a path is known, anything ProcessIntel
            // classes as a System32 path; skipped feeds only the evidence text of the clean
            // summary.
            if (skipMem) skipped++;

            // Without deep, free probes stop once 100 have succeeded; after that a process is
            // probed only if wantPe holds. scanned grows only after a successful TryScanProcess,
            // so access-denied processes do not use up the budget.
            bool scanThis = deep || scanned < 100;
            // wantPe enables header reads, which cost one ReadProcessMemory per candidate region.
            // It is set by deep mode, a temp/download/roaming path, an image failing the signature
            // check, "rainbow" in the name, or any shell-specific token.
            bool wantPe   = !skipMem && (deep || IsUserTemp(exePath) ||
                            (!string.IsNullOrEmpty(exePath) && !ProcessIntel.HasValidSignature(exePath)) ||
                            lc.Contains("rainbow") ||
                            ShellSpecificFlags.Any(f => lowerCmd.Contains(f)));

            if (!skipMem && pid > 4 && (scanThis || wantPe) && TryScanProcess(pid, wantPe, out var f))
            {
                scanned++;

                // A pathless process counts as unsigned here, so it falls into the lowest RWX
                // thresholds below.
                bool signed = !string.IsNullOrEmpty(exePath) && ProcessIntel.HasValidSignature(exePath);

                // A renderer command line counts only with a valid signature, so an unsigned
                // binary passing "--type=renderer" gets no JIT leniency.
                bool jitEngine = ProcessIntel.ExeInSet(JitEngines, procName) ||
                    (signed && lowerCmd.Contains("--type=renderer"));

                // PE-in-private-memory check runs FIRST so reflective DLL injection
                // into a browser isn't mislabelled as a plain JIT false positive.
                bool peReported = false;
                // One PE header in private RWX memory is enough to report; severity runs Critical
                // for unsigned, High for signed and Medium for JIT engines.
                if (f.PeInRwx >= 1)
                {
                    flaggedPe++; peReported = true;
                    dets.Add(new Detection
                    {
                        Category = "Shellcode",
                        Title    = $"DLL-to-shellcode injection in {procNameExe} (PID {pid})",
                        Detail   = $"{f.PeInRwx} PE image(s) hiding in private RWX memory — " +
                                   $"reflective / sRDI / Donut conversion pattern. {f.PeInPrivate} total PE-backed private regions.",
                        Evidence = $"PATH: {exePath}\nSigned: {signed} | JIT-engine: {jitEngine}\nCMD: {Trunc(cmd, 300)}",
                        Severity = jitEngine ? Severity.Medium : signed ? Severity.High : Severity.Critical,
                    });
                }
                else if (f.PeInPrivate >= (jitEngine ? 10 : 4))
                {
                    // Without a PE in RWX memory, PE-backed private regions must reach 4, or 10 in
                    // a JIT engine. Example: a signed, non-JIT image under Program Files with 5
                    // regions gives Low, and the same image elsewhere gives Medium.
                    flaggedPe++;
                    dets.Add(new Detection
                    {
                        Category = "Shellcode",
                        Title    = $"Reflective DLL traces in {procNameExe} (PID {pid})",
                        Detail   = $"{f.PeInPrivate} PE-backed private regions (manually mapped images, no file backing).",
                        Evidence = $"PATH: {exePath}\nSigned: {signed} | JIT-engine: {jitEngine}",
                        Severity = jitEngine ? Severity.Low : signed ? (IsProgramFiles(exePath) ? Severity.Low : Severity.Medium) : Severity.High,
                    });
                }

                // Thresholded RWX heuristic, separate thresholds for JIT engines,
                // unsigned and signed binaries
                bool rwxHit = false;
                // This default is overwritten whenever rwxHit is set.
                Severity rwxSev = Severity.Medium;
                // Example: an unsigned process with 4 private RWX regions totalling 1 MB hits the
                // Medium tier (at least 3 regions). Six regions or more than 4,000,000 bytes would
                // give High. A signed image with those 4 regions is not reported, and a JIT engine
                // needs 40 regions or more than 20,000,000 bytes.
                if (jitEngine)
                {
                    // Known browser / Electron JIT engines — only extreme counts.
                    if (f.RwxPrivate >= 40 || f.RwxBytes > 20_000_000) { rwxHit = true; rwxSev = Severity.Medium; }
                }
                else if (!signed)
                {
                    // Unsigned code with private RWX memory is the classic implant signature.
                    if (f.RwxPrivate >= 6 || f.RwxBytes > 4_000_000) { rwxHit = true; rwxSev = Severity.High; }
                    else if (f.RwxPrivate >= 3 || f.RwxBytes > 2_000_000) { rwxHit = true; rwxSev = Severity.Medium; }
                }
                else
                {
                    // Signed binaries get higher thresholds.
                    if (f.RwxPrivate >= 12 || f.RwxBytes > 8_000_000) { rwxHit = true; rwxSev = Severity.High; }
                    else if (f.RwxPrivate >= 6 || f.RwxBytes > 4_000_000) { rwxHit = true; rwxSev = Severity.Medium; }
                }

                // Combine: RWX + PE in memory => real injection
                if (rwxHit && !peReported)
                {
                    // When the PE-in-RWX report was already added, the RWX hit is not reported
                    // again and flagged stays unchanged; a PeInPrivate-only report does not
                    // suppress it.
                    flagged++;
                    // Uses the Severity enum's order to lift Medium to High when at least two
                    // PE-backed private regions accompany the RWX count.
                    if (!jitEngine && f.PeInPrivate >= 2 && rwxSev < Severity.High)
                        rwxSev = Severity.High;
                    dets.Add(new Detection
                    {
                        Category = "Shellcode",
                        Title    = $"RWX shellcode memory in {procNameExe} (PID {pid})",
                        Detail   = $"{f.RwxPrivate} private RWX regions ({Bytes(f.RwxBytes)}), " +
                                   $"{f.RwxTotal} total RWX. " + (signed ? "Signed binary — injected code still possible." : "UNSIGNED binary."),
                        Evidence = $"PATH: {exePath}\nCMD: {Trunc(cmd, 300)}\nSigned: {signed} | JIT-engine: {jitEngine}",
                        Severity = rwxSev,
                    });
                }
            }

            try { p.Dispose(); } catch { }
        }

        // Needs at least one successful probe, so a run where every OpenProcess failed adds no
        // Clean record. Command-line and pathless detections do not prevent it.
        if (flagged == 0 && flaggedPe == 0 && scanned > 0)
        {
            dets.Add(new Detection
            {
                Category = "Shellcode",
                Title    = $"Memory scan clean ({scanned} processes probed)",
                Detail   = "No bulk private-RWX regions and no PE images hiding in private memory (no sRDI/Donut/reflective traces).",
                Evidence = $"Probed {scanned} processes ({skipped} OS binaries skipped per System32-ignore policy).",
                Severity = Severity.Clean,
            });
        }
        return dets;
    }

    // ── Internals ────────────────────────────────────────────────────────

    /// <summary>Attach to a PID. Returns false if we don't have rights.</summary>
    private static bool TryScanProcess(int pid, bool peScan, out MemFinding f)
    {
        // f starts empty, so the out value is usable on every return, including false.
        f = new MemFinding();
        IntPtr h = IntPtr.Zero;
        try
        {
            h = OpenProcess((uint)ProcAccess.Query | (uint)ProcAccess.VmRead, false, pid);
            if (h == IntPtr.Zero) return false;

            uint mbiSize = (uint)Marshal.SizeOf<MEMORY_BASIC_INFORMATION>();
            long addr = 0L;
            // The upper bound is the user-mode limit for the scanner's own bitness, and the walk
            // also stops after 40,000 regions so a fragmented address space cannot stall the scan.
            long maxAddr = Environment.Is64BitProcess ? 0x7FFFFFFFFFFFL : 0x7FFEFFFFL;
            int iter = 0, peInspected = 0;
            // One 512-byte buffer is reused for every header read in this process.
            var magicBuf = new byte[512];

            while (addr < maxAddr && iter < 40_000)
            {
                int r = VirtualQueryEx(h, (IntPtr)addr, out var mbi, mbiSize);
                if (r == 0) break;
                long regSize = mbi.RegionSize.ToInt64();
                // A zero or negative size would leave addr unchanged and loop forever, so it ends
                // the walk.
                if (regSize <= 0) break;

                if (mbi.State == MEM_COMMIT && mbi.Type == MEM_PRIVATE)
                {
                    bool rwx  = (mbi.Protect & PAGE_EXECUTE_READWRITE) == PAGE_EXECUTE_READWRITE
                             || (mbi.Protect & PAGE_EXECUTE_WRITECOPY) == PAGE_EXECUTE_WRITECOPY;
                    bool rx   = rwx || mbi.Protect == PAGE_EXECUTE || mbi.Protect == PAGE_EXECUTE_READ;

                    if (rwx)      { f.RwxPrivate++; f.RwxBytes += regSize; f.RwxTotal += 1; }
                    else if (rx)  { f.RxPrivate++; }

                    // Manually mapped DLL / reflective payload check: committed private
                    // executable or writable memory that starts with "MZ" and whose
                    // e_lfanew points at a "PE\0\0" signature.
                    if (peScan && peInspected < 120 && regSize >= 512 && (rx || IsRw(mbi.Protect)))
                    {
                        // regSize is already at least 512 here, so want is always 512.
                        int want = (int)Math.Min(regSize, 512);
                        int got;
                        // At least 0x46 bytes guarantees the four e_lfanew bytes at 0x3c–0x3f were
                        // actually read.
                        if (ReadProcessMemory(h, mbi.BaseAddress, magicBuf, want, out got) && got >= 0x46)
                        {
                            if (magicBuf[0] == (byte)'M' && magicBuf[1] == (byte)'Z')
                            {
                                int e_lfanew = BitConverter.ToInt32(magicBuf, 0x3c);
                                // e_lfanew must be positive and leave its bytes inside what was
                                // read. For example, 0x100 needs got of at least 0x106, so a PE
                                // signature placed beyond byte 506 of the region is not seen.
                                if (e_lfanew > 0 && e_lfanew + 6 <= got &&
                                    magicBuf[e_lfanew + 0] == (byte)'P' && magicBuf[e_lfanew + 1] == (byte)'E' &&
                                    magicBuf[e_lfanew + 2] == 0        && magicBuf[e_lfanew + 3] == 0)
                                {
                                    f.PeInPrivate++;
                                    if (rwx) f.PeInRwx++;
                                }
                            }
                        }
                        // Counts every attempted read, successful or not, which caps header work
                        // at 120 regions per process.
                        peInspected++;
                    }
                }
                else if (mbi.State == MEM_COMMIT && IsRwx(mbi.Protect))
                {
                    // Shared or mapped RWX memory
                    f.RwxTotal += 1;
                }

                // Region sizes chain the walk from address 0 through the whole space.
                addr += regSize;
                iter++;
                // Stops if adding a huge region size wraps the signed address negative.
                if (addr < 0) break;
            }
            return true;
        }
        catch { return false; }
        finally { if (h != IntPtr.Zero) CloseHandle(h); }
    }

    /// <summary>
    /// Uses bit tests, so a protection with modifier bits such as guard or nocache on top still
    /// matches.
    /// </summary>
    private static bool IsRwx(uint p) =>
        (p & PAGE_EXECUTE_READWRITE) == PAGE_EXECUTE_READWRITE ||
        (p & PAGE_EXECUTE_WRITECOPY) == PAGE_EXECUTE_WRITECOPY;

    /// <summary>
    /// Uses exact equality, so a writable region carrying an extra modifier bit is header-checked
    /// only if it also counts as executable.
    /// </summary>
    private static bool IsRw(uint p) => p == 0x04 /*READWRITE*/ || p == 0x08 /*WRITECOPY*/ ||
                                        p == PAGE_EXECUTE_READWRITE || p == PAGE_EXECUTE_WRITECOPY;

    /// <summary>
    /// Plain substring tests: "http" also matches "https", and each word can match inside a longer
    /// one.
    /// </summary>
    private static bool IsShellSpecificContext(string lowerCmd)
        => lowerCmd.Contains("hidden") || lowerCmd.Contains("bypass") ||
           lowerCmd.Contains("http")   || lowerCmd.Contains("tcp")    ||
           lowerCmd.Contains("socket");

    /// <summary>
    /// Requires backslashes on both sides, so "C:\Program Files\App\a.exe" matches but a
    /// forward-slash path does not.
    /// </summary>
    private static bool IsProgramFiles(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string lo = path.ToLowerInvariant();
        return lo.Contains("\\program files\\") || lo.Contains("\\program files (x86)\\");
    }

    /// <summary>
    /// Example: "C:\Users\x\Downloads\a.exe" lower-cases to a string containing "\downloads\" and
    /// returns true; null or empty returns false.
    /// </summary>
    private static bool IsUserTemp(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        string lo = path.ToLowerInvariant();
        return lo.Contains("\\temp\\")  || lo.Contains("\\tmp\\") ||
               lo.Contains("\\appdata\\local\\temp") ||
               lo.Contains("\\downloads\\") ||
               lo.Contains("\\appdata\\roaming\\");
    }

    /// <summary>
    /// Example: with n = 520, an 800-character command becomes its first 520 characters plus " …";
    /// null or empty yields "(empty)".
    /// </summary>
    private static string Trunc(string s, int n)
    {
        if (string.IsNullOrEmpty(s)) return "(empty)";
        return s.Length <= n ? s : s[..n] + " …";
    }

    /// <summary>
    /// Examples: 900 gives "900 B", 1536 gives "1.5 KB", and 3,145,728 gives "3.00 MB".
    /// </summary>
    private static string Bytes(long b)
    {
        if (b < 1024) return b + " B";
        if (b < 1024 * 1024) return (b / 1024.0).ToString("F1") + " KB";
        return (b / (1024.0 * 1024)).ToString("F2") + " MB";
    }

    // ── Known-name / whitelist constants ──────────────────────────────

    private static readonly HashSet<string> ProtectedPathless = new(StringComparer.OrdinalIgnoreCase)
    {
        "system","registry","memory compression","secure system","idle",
        "smss.exe","csrss.exe","wininit.exe","services.exe","lsass.exe",
        "winlogon.exe","dwm.exe","fontdrvhost.exe","wudfhost.exe",
        "audiodg.exe","conhost.exe","lsaiso.exe","taskhostw.exe",
        "ctfmon.exe","wmiprvse.exe","dllhost.exe","sihost.exe",
        "nvdisplay.container.exe","nvcontainer.exe","nvsphelper64.exe",
        "gameinputsvc.exe","gameinputredist.exe",
        "upc.exe","uplaywebcore.exe","ubisoftconnect.exe","ubisoftgamelauncher.exe",
        "rainbowsix.exe","rainbowsix_vulkan.exe","rainbowsix_be.exe","sen_launcher.exe",
        "steam.exe","steamservice.exe","steamwebhelper.exe","gameoverlayui.exe",
        "epicgameslauncher.exe","epicwebhelper.exe",
        "eadesktop.exe","eabackgroundservice.exe",
        "origin.exe","galaxyclient.exe","galaxycommunication.exe",
        "riotclientservices.exe","battle.net.exe","discordsystemhelper.exe",
        // Windows internal crash/telemetry service
        "werfault.exe",
    };

    /// <summary>
    /// Parents whose pathless children are reported as High without deep mode.
    /// </summary>
    private static readonly HashSet<string> InteractiveParents = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe","cmd.exe","powershell.exe","pwsh.exe",
        "chrome.exe","msedge.exe","firefox.exe","brave.exe","opera.exe",
        "winword.exe","excel.exe","powerpnt.exe","outlook.exe",
        "acrobat.exe","acrord32.exe","wscript.exe","cscript.exe",
    };

    /// <summary>
    /// These parents exempt a pathless child only when the child runs in session 0.
    /// </summary>
    private static readonly HashSet<string> ServiceHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "services.exe","wininit.exe","svchost.exe","smss.exe",
        "winlogon.exe","lsass.exe","dwm.exe","taskhostw.exe",
    };

    // Game launchers. A pathless process whose parent is a real launcher is
    // treated as a vendor updater/bootstrapper, not an implant.
    private static readonly HashSet<string> LauncherHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "upc.exe","uplaywebcore.exe","ubisoftconnect.exe","ubisoftgamelauncher.exe",
        "sen_launcher.exe","steam.exe","steamservice.exe","steamwebhelper.exe",
        "epicgameslauncher.exe","epicwebhelper.exe","eadesktop.exe","eabackgroundservice.exe",
        "origin.exe","galaxyclient.exe","galaxycommunication.exe",
        "riotclientservices.exe","battle.net.exe",
    };

    /// <summary>
    /// Processes that get JIT leniency: a Medium ceiling for PE-in-RWX, a PeInPrivate threshold of
    /// 10, and the highest RWX thresholds.
    /// </summary>
    private static readonly HashSet<string> JitEngines = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe","msedge.exe","firefox.exe","brave.exe","opera.exe","vivaldi.exe",
        "arc.exe","node.exe","nw.exe","electron.exe","discord.exe","slack.exe",
        "teams.exe","spotify.exe","code.exe","vscodium.exe","cursor.exe","obsidian.exe",
        "notion.exe","figma.exe","postman.exe","signal.exe","skype.exe","whatsapp.exe",
        "steamwebhelper.exe","gameoverlayui.exe","uplaywebcore.exe",
        "epicwebhelper.exe","ubisoftconnect.exe","originwebhelper.exe",
        "qtwebengineprocess.exe","cefclient.exe",
    };

    // Skip memory reads on OS binaries that are known-noisy (but still enumerate above).
    private static readonly HashSet<string> MemScanSkip = new(StringComparer.OrdinalIgnoreCase)
    {
        "system","registry","memory compression","secure system",
        "smss.exe","csrss.exe","wininit.exe","services.exe",
        "lsass.exe","lsaiso.exe","winlogon.exe","fontdrvhost.exe","wudfhost.exe",
        "siegeChecker.exe",
    };

    /// <summary>
    /// Only processes matching this set get the command-line token check in step 1.
    /// </summary>
    private static readonly HashSet<string> LolbinNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe","pwsh.exe","cmd.exe","wscript.exe","cscript.exe","mshta.exe",
        "rundll32.exe","regsvr32.exe","msiexec.exe","certutil.exe","bitsadmin.exe",
        "msbuild.exe","installutil.exe","regasm.exe","wmic.exe",
    };

    // Tokens that rarely appear in legitimate admin/DevOps scripts.
    // One of these is enough to flag a LOLBin command line.
    private static readonly string[] ShellSpecificFlags =
    {
        "frombase64","invoke-shellcode","invoke-mimikatz","virtualalloc",
        "writeprocessmemory","reflective","reflectivedll","shellcode",
        "meterpreter","cobalt","beacon","mimikatz","srdi","donut",
        "pe_to_shellcode","dll_to_shellcode","dlltoshellcode","petoshellcode",
        "createremotethread","ntmapviewofsection"
    };

    // Generic obfuscation tokens — weak alone (admins do run -enc / -nop), confirm with more.
    private static readonly string[] GenericFlags =
    {
        "-encodedcommand","downloadstring","invoke-expression","bypass","amsi"
    };

    /// <summary>
    /// Field order and IntPtr widths follow the Win32 structure, and Marshal.SizeOf of this layout
    /// is the dwLength passed to VirtualQueryEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORY_BASIC_INFORMATION
    {
        public IntPtr BaseAddress;
        public IntPtr AllocationBase;
        public uint   AllocationProtect;
        public IntPtr RegionSize;
        public uint   State;
        public uint   Protect;
        public uint   Type;
    }
}
