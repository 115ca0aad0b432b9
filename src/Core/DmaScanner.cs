/*
 * Scans a Windows machine for the device, registry and process tokens listed below and returns a
 * list of Detection records. Scan enumerates every WMI Win32_PnPEntity, joins each device's IDs
 * and names into one upper-cased blob and runs it through an ordered chain of checks, where the
 * first branch that fires ends that device's turn. It then appends a HID count, a serial-port
 * census, registry Enum history from ScanEnumHistory, process matches from ScanToolProcesses and
 * the Posture summary. Most findings pass through a local add helper, whose count of
 * Medium-or-higher results picks the summary record inserted at the head of the list.
 */
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;
using SiegeChecker.Models;

namespace SiegeChecker.Core;

/// <summary>
/// Detection vectors for KMBox / Fuzer-Fuser / DMA-class cheat hardware.
/// These devices cannot be closed in software (the whole point of them is that the
/// game's anticheat can't see the game PC), so the honest output is a localized
/// hardware census with a verdict per vector, not a "we blocked it" claim.
/// </summary>
internal static class DmaScanner
{
    // VID 0483 PID 5750 = STM32 in DFU mode; PID 5740 = app-mode ST device.
    private static readonly string[] KmboxHw = { "VID_1A2C&PID_2124", "VID_1A2C&PID_21", "VID_1A86&PID_E026" };
    /// <summary>
    /// Every token in these PnP tables is upper case because it is matched with a case-sensitive
    /// Contains against the upper-cased device blob.
    /// </summary>
    private static readonly string[] KmboxTxt = { "KMBOX", "KEYBOARD_MOUSE_BOX" };
    /// <summary>
    /// Checked only after the KMBox tables, so a device matching both is reported as KMBox.
    /// </summary>
    private static readonly string[] FuzerHw = { "VID_0483&PID_5750", "VID_0483&PID_5740" };
    private static readonly string[] FuzerTxt = { "FUZER", "FUSER" };
    /// <summary>
    /// Checked after the Fuzer tables, so a device carrying a FuzerHw VID/PID is reported as Fuzer
    /// at High, not here at Medium.
    /// </summary>
    private static readonly string[] DualUseTxt = { "STM32", "DFU_INTERFACE", "DFU MODE", "STM DEVICE IN DFU" };
    private static readonly string[] DmaCc = { "PCI\\CC_0500", "PCI\\CC_0800", "PCI\\CC_0880" }; // RAM / generic-system / UNKNOWN base classes
    private static readonly string[] DmaTxt = { "THUNDERBOLT", "FPGA", "ACCELE", "PCIEXPRESS" };
    private static readonly string[] FpgaVen = { "VEN_10EE", "VEN_1172", "VEN_1204", "VEN_11AA" }; // Xilinx/Altera/Lattice/ProASIC
    /// <summary>
    /// Applied only to device IDs starting with USB or PCI; other buses with these tokens fall
    /// through to the later checks.
    /// </summary>
    private static readonly string[] SpoofToks = { "VID_0000", "PID_0000", "VID_FFFF", "PID_FFFF", "VEN_0000", "DEV_0000", "VEN_FFFF", "DEV_FFFF" };
    private static readonly string[] CommsVid = { "VID_1A86", "VID_2341", "VID_0483", "VID_10C4", "VID_0403", "VID_067B" };

    /// <summary>
    /// Lower case because process names are lowered before matching; tokens under six characters
    /// must match on word boundaries (see Boundary), longer ones anywhere in the name.
    /// </summary>
    private static readonly string[] ToolProcs =
    {
        "kmbox", "fuser", "fuzer", "pcileech", "memprocfs", "screamer", "leetdma",
        "kmboxmanager", "kmboxnet", "dmahelper", "ftdi", "ch340",
    };
    /// <summary>
    /// Matched against upper-cased Enum subkey names; the bare digit tokens match any subkey name
    /// containing those four characters.
    /// </summary>
    private static readonly string[] HistToks =
    {
        "KMBOX", "FUZER", "FUSER", "1A86", "0483", "LEETDMA", "SCREAMER", "PCILEECH", "VID_1A2C",
    };

    /// <summary>
    /// deep widens the output: Low findings and driver-bound FPGA notes are kept only when it is
    /// true.
    /// </summary>
    public static List<Detection> Scan(bool deep)
    {
        var list = new List<Detection>();
        int devices = 0, flagged = 0;
        var keyboards = 0;
        var mice = 0;
        // Filters and counts in one place: a Low finding is dropped when deep is false, and
        // anything at or above Medium in the Severity enum's order raises flagged, which later
        // picks the summary record.
        void add(Detection d)
        {
            if (d.Severity == Severity.Low && !deep) return;
            if (d.Severity >= Severity.Medium) flagged++;
            list.Add(d);
        }

        // 1. PnP device census + pattern match.
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT DeviceID, Name, Description, Manufacturer, Service, Status, ConfigManagerErrorCode, HardwareID, CompatibleID FROM Win32_PnPEntity");
            foreach (ManagementObject o in s.Get())
            {
                // Counted before any check, so the total in the summary covers every enumerated
                // device, flagged or not.
                devices++;
                string id = o["DeviceID"]?.ToString() ?? "";
                string name = o["Name"]?.ToString() ?? "";
                string desc = o["Description"]?.ToString() ?? "";
                string svc = o["Service"]?.ToString() ?? "";
                uint code = 0;
                // A missing or unconvertible value leaves code at 0, which the problem test treats
                // as a healthy device.
                try { code = Convert.ToUInt32(o["ConfigManagerErrorCode"]); } catch { }
                string hw = "";
                try
                {
                    // HardwareID is usually a string array; its entries are joined with ';' so one
                    // Contains test can hit any of them.
                    if (o["HardwareID"] is string[] arr) hw = string.Join(";", arr);
                    else hw = o["HardwareID"]?.ToString() ?? "";
                }
                catch { }
                string compat = ""; // the bare PCI\CC_xxxx class form is only among the compatible IDs
                try { if (o["CompatibleID"] is string[] ca) compat = string.Join(";", ca); } catch { }
                // Newlines separate the fields so a token cannot be formed across the end of one
                // field and the start of the next.
                string blob = (id + "\n" + name + "\n" + desc + "\n" + hw + "\n" + compat).ToUpperInvariant();
                
                bool noDriver = string.IsNullOrEmpty(svc) || code == 28; // 28 = no driver installed
                bool problem = code is not (0 or 22 or 45);             // 22 = disabled, 45 = removed-stub
                // Evidence shows at most 300 characters of hardware IDs; Trunc appends an ellipsis
                // beyond that.
                string ev = $"Device: {name}\nID: {id}\nHWIDs: {Trunc(hw, 300)}\nDriver: {(string.IsNullOrEmpty(svc) ? "(none)" : svc)} | Code {code}";
                
                // HID keyboards and mice are tallied for every device before the checks below, so
                // a device later flagged still counts.
                if (svc.Equals("kbdhid", StringComparison.OrdinalIgnoreCase) || (name.Contains("keyboard", StringComparison.OrdinalIgnoreCase) && id.StartsWith("HID", StringComparison.OrdinalIgnoreCase)))
                {
                    keyboards++;
                }
                if (svc.Equals("mouhid", StringComparison.OrdinalIgnoreCase) || (name.Contains("mouse", StringComparison.OrdinalIgnoreCase) && id.StartsWith("HID", StringComparison.OrdinalIgnoreCase)))
                {
                    mice++;
                }

                // 1a. Exact named cheat hardware (criticals — token confirmed).
                string? kmbox = KmboxHw.FirstOrDefault(t => blob.Contains(t)) ?? KmboxTxt.FirstOrDefault(t => blob.Contains(t));
                // Critical and followed by continue, so a matched device is never re-examined by
                // the weaker checks below.
                if (kmbox is not null)
                {
                    add(new Detection
                    {
                        Category = "DMA", Title = "KMBox cheat hardware connected: " + name,
                        Detail = $"Matched KMBox token '{kmbox}'. KMBox emulates keyboard/mouse for DMA-aim setups.",
                        Evidence = ev, Severity = Severity.Critical,
                    });
                    continue;
                }
                string? fuzer = FuzerHw.FirstOrDefault(t => blob.Contains(t)) ?? FuzerTxt.FirstOrDefault(t => blob.Contains(t));
                if (fuzer is not null)
                {
                    add(new Detection
                    {
                        Category = "DMA", Title = "Fuzer/Fuser device connected: " + name,
                        Detail = $"Matched '{fuzer}' — STM32-based cheat peripheral.",
                        Evidence = ev, Severity = Severity.High,
                    });
                    continue;
                }

                // 1b. Spoofed hardware IDs (zeros / all-F on any bus hardware).
                string? spoof = SpoofToks.FirstOrDefault(t => blob.Contains(t));
                // The USB/PCI prefix test keeps all-zero or all-F tokens on other enumerators from
                // being reported here.
                if (spoof is not null && (id.StartsWith("USB", StringComparison.OrdinalIgnoreCase) || id.StartsWith("PCI", StringComparison.OrdinalIgnoreCase)))
                {
                    add(new Detection
                    {
                        Category = "DMA", Title = "Spoofed hardware IDs: " + name,
                        Detail = $"Contains '{spoof}' — zeroed/all-F IDs are the classic DMA-device cloak.",
                        Evidence = ev, Severity = Severity.High,
                    });
                    continue;
                }

                // 1c. STM32 device in DFU mode — explicitly a dual-use flag, so an STM match
                //     alone isn't a conviction; say so and keep the severity at Medium.
                if (DualUseTxt.Any(t => blob.Contains(t)))
                {
                    add(new Detection
                    {
                        Category = "DMA", Title = "STM32/DFU device present: " + name,
                        Detail = "Dual-use: legit for 3D printers/debuggers, but Fuzer-class cheat hardware is STM32 in DFU mode. Verify you own it.",
                        Evidence = ev, Severity = Severity.Medium,
                    });
                    continue;
                }

                // 1d. FPGA silicon by vendor ID.
                if (FpgaVen.Any(t => blob.Contains(t)) || blob.Contains("FPGA"))
                {
                    // Driverless or erroring FPGA silicon is High; a driver-bound one is only an
                    // Info note in deep mode, and continue runs either way, so FPGA devices never
                    // reach the class-code or keyword checks.
                    if (noDriver || problem) add(new Detection
                    {
                        Category = "DMA", Title = "Unconfigured FPGA/PCI device: " + name,
                        Detail = "FPGA silicon (Xilinx/Altera-class) with no working driver — DMA boards enumerate exactly like this.",
                        Evidence = ev, Severity = Severity.High,
                    });
                    else if (deep) add(new Detection
                    {
                        Category = "DMA", Title = "FPGA device (driver-bound): " + name,
                        Detail = "FPGA present but driver-bound (dev board?). Noted, not flagged.",
                        Evidence = ev, Severity = Severity.Info,
                    });
                    continue;
                }

                // 1e. Driverless RAM/Generic-System-class PCI device — Screamer-style cards
                //     present exactly as CC_0500 with zero drivers.
                string? cc = DmaCc.FirstOrDefault(t => blob.Contains(t));
                if (cc is not null)
                {
                    // As with FPGAs, continue runs even when the device has a working driver, so a
                    // healthy CC_0800 device also skips the keyword and serial-bridge checks.
                    if (noDriver || problem) add(new Detection
                    {
                        Category = "DMA", Title = "Driverless DMA-class PCI device: " + name,
                        Detail = $"'{cc}' with no driver (code {code}) — includes the CC_0500 RAM-controller cloak Screamer-style boards use.",
                        Evidence = ev, Severity = Severity.High,
                    });
                    continue;
                }

                // 1f. Generic DMA keywords with an actual driver problem.
                if (DmaTxt.Any(t => blob.Contains(t)) && (noDriver || problem))
                {
                    add(new Detection
                    {
                        Category = "DMA", Title = "Unconfigured DMA-capable device: " + name,
                        Detail = $"DMA token with driver problem (code {code}).",
                        Evidence = ev, Severity = Severity.Medium,
                    });
                    continue;
                }

                // 1g. Serial-to-USB comms bridge (kmbox transport) with no driver.
                if (id.StartsWith("USB", StringComparison.OrdinalIgnoreCase) && CommsVid.Any(t => blob.Contains(t))
                    && (noDriver || problem))
                {
                    add(new Detection
                    {
                        Category = "DMA", Title = "Unconfigured USB-serial adapter: " + name,
                        Detail = $"CH340/Arduino/STM32-class serial with no driver — the physical link kmbox-class hardware rides on.",
                        Evidence = ev, Severity = Severity.Medium,
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Added directly rather than through add, so it survives even when deep is false; the
            // early return also skips the HID, serial, history, process, posture and summary
            // steps.
            list.Add(new Detection { Category = "DMA", Title = "PnP census failed", Detail = ex.Message, Severity = Severity.Low, Evidence = "Win32_PnPEntity query threw" });
            return list;
        }

        // 1.5. Aggregate HID count for injection proxies.
        add(new Detection
        {
            Category = "DMA",
            Title = $"HID census: {keyboards} keyboard(s), {mice} mouse/mice",
            Detail = (keyboards > 3 || mice > 3 || keyboards + mice > 5)
                ? "More HID input devices than a typical single-seat setup — confirm each one is physically yours (kmbox poses as extra HID)."
                : "HID input count looks single-seat.",
            Evidence = $"Keyboards: {keyboards} | Mice: {mice}",
            Severity = (keyboards > 3 || mice > 3 || keyboards + mice > 5) ? Severity.Medium : Severity.Low
        });

        // 2. COM port census — USB-serial bridges are how kmbox/fuzer talk to the host.
        try
        {
            var ports = new List<string>();
            using var ps = new ManagementObjectSearcher("SELECT DeviceID, Name FROM Win32_SerialPort");
            foreach (ManagementObject o in ps.Get())
            {
                string portId = o["DeviceID"]?.ToString() ?? "";
                string pname = o["Name"]?.ToString() ?? "";
                string blob = (portId + " " + pname).ToUpperInvariant();
                // A port is kept if its ID or name mentions USB, or mentions SERIAL together with
                // one of the listed bridge-chip names.
                if (blob.Contains("USB") || (blob.Contains("SERIAL") && (blob.Contains("CH340") || blob.Contains("CP210") || blob.Contains("FTDI") || blob.Contains("ARDUINO") || blob.Contains("STM") || blob.Contains("PROLIFIC"))))
                    ports.Add(portId + " — " + pname);
            }
            if (ports.Count > 0)
            {
                // Info severity, so this never changes flagged; Evidence lists at most 8 ports
                // while the title counts all of them.
                add(new Detection
                {
                    Category = "DMA", Title = $"{ports.Count} USB serial port(s) present",
                    Detail = "USB COM links are kmbox transport. Expected if you use Arduino/3D-printer/dongles.",
                    Evidence = string.Join("\n", ports.Take(8)), Severity = Severity.Info,
                });
            }
        }
        catch { }

        // 3. HISTORICAL evidence — registry Enum keeps USB device IDs after physical removal.
        foreach (var d in ScanEnumHistory()) add(d);

        // 4. Vendor tooling in the process table.
        foreach (var d in ScanToolProcesses()) add(d);

        // 5. DMA posture context — Thunderbolt controllers + Device-Guard/VBS state.
        add(Posture());

        // Inserted at index 0 after every step so the summary leads the list; Clean requires
        // flagged to be zero, though Info and, in deep mode, Low items can still follow it.
        if (flagged == 0)
            list.Insert(0, new Detection
            {
                Category = "DMA", Title = $"DMA sweep clean ({devices} devices censused)",
                Detail = "No KMBox/Fuzer hardware, no spoofed IDs, no driverless DMA-class PCI, no cheat-ecosystem processes, no historical Enum traces.",
                Evidence = $"Devices: {devices}", Severity = Severity.Clean,
            });
        else
            list.Insert(0, new Detection
            {
                Category = "DMA", Title = $"DMA sweep: {devices} devices, {flagged} finding(s) ≥ Medium",
                Detail = "Review each below. Critical = exact cheat-hardware match.",
                Evidence = $"Devices: {devices}", Severity = Severity.Info,
            });
        return list;
    }

    /// <summary>
    /// Walks the device-ID subkeys under the USB and USBSTOR Enum roots, which can outlive the
    /// device's physical connection, and turns each HistToks match into a High detection.
    /// </summary>
    private static List<Detection> ScanEnumHistory()
    {
        var list = new List<Detection>();
        var roots = new[] { @"SYSTEM\CurrentControlSet\Enum\USB", @"SYSTEM\CurrentControlSet\Enum\USBSTOR" };
        var hits = new List<string>();
        foreach (var root in roots)
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(root);
                // A missing root is skipped, and any failure inside one root is swallowed so the
                // other root is still read.
                if (k is null) continue;
                foreach (var name in k.GetSubKeyNames())
                {
                    string up = name.ToUpperInvariant();
                    string? tok = HistToks.FirstOrDefault(t => up.Contains(t));
                    if (tok is null) continue;
                    // add a child instance name if we can for context
                    try
                    {
                        using var sub = k.OpenSubKey(name);
                        // Up to two instance subkey names are added for context; if opening the
                        // subkey throws, the hit is recorded without them.
                        string inst = sub is not null ? string.Join(",", sub.GetSubKeyNames().Take(2)) : "";
                        hits.Add($"{root}\\{name} [{inst}]  (token {tok})");
                    }
                    catch { hits.Add($"{root}\\{name} (token {tok})"); }
                    // This ends only the current root's loop; the next root is still scanned, and
                    // Distinct plus Take(15) below cap the final output at 15 unique hits.
                    if (hits.Count > 15) break;
                }
            }
            catch { }
        }
        foreach (var h in hits.Distinct().Take(15))
            list.Add(new Detection
            {
                Category = "DMA", Title = "Cheat-hardware USB trace (previously connected)",
                Detail = "Registry Enum history shows KMBox/Fuzer-class USB IDs — hardware was attached even if unplugged now.",
                Evidence = h, Severity = Severity.High,
            });
        return list;
    }

    /// <summary>
    /// Checks every running process name against ToolProcs and emits one High detection per
    /// matching process, so two instances of a tool give two records.
    /// </summary>
    private static List<Detection> ScanToolProcesses()
    {
        var list = new List<Detection>();
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                string pn = "";
                // A process whose name cannot be read is disposed and skipped rather than stopping
                // the loop.
                try { pn = p.ProcessName.ToLowerInvariant(); } catch { try { p.Dispose(); } catch { } continue; }
                // Example: for kmboxmanager, the short token kmbox fails Boundary because an m
                // follows it, but the longer token kmboxmanager then matches by plain Contains.
                string? tok = ToolProcs.FirstOrDefault(t => t.Length >= 6 ? pn.Contains(t) : Boundary(pn, t));
                try { p.Dispose(); } catch { }
                if (tok is not null)
                    list.Add(new Detection
                    {
                        Category = "DMA", Title = "DMA-ecosystem tool running: " + tok,
                        Detail = "Process name matches DMA/cheat-hardware tooling (kmbox managers, pcileech/memprocfs, fuser apps).",
                        Evidence = "Process: " + pn + ".exe", Severity = Severity.High,
                    });
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Always returns one Info record whose Evidence holds two lines, one for the DeviceGuard VBS
    /// value and one for the controller count, each falling back to unknown if its read throws.
    /// </summary>
    private static Detection Posture()
    {
        var lines = new List<string>();
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceGuard");
            // A missing key or value yields "(absent)"; any value other than 1 or 0 is shown as it
            // stands.
            string? vbs = k?.GetValue("EnableVirtualizationBasedSecurity")?.ToString() ?? "(absent)";
            lines.Add("VBS: " + (vbs == "1" ? "on" : vbs == "0" ? "off" : vbs));
        }
        catch { lines.Add("VBS: unknown"); }
        try
        {
            // The C# escapes give the WQL literal PCI\\%, where the doubled backslash stands for
            // one literal backslash before LIKE's % wildcard, limiting the query to PCI devices.
            using var s = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE DeviceID LIKE 'PCI\\\\%'");
            int tb = 0;
            foreach (ManagementObject o in s.Get())
                if ((o["Name"]?.ToString() ?? "").ToUpperInvariant().Contains("THUNDERBOLT")) tb++;
            lines.Add(tb > 0
                ? $"Thunderbolt controller(s): {tb} (PCIe-tunneling = DMA-capable bus)"
                : "Thunderbolt: none seen");
        }
        catch { lines.Add("Thunderbolt: unknown"); }
        return new Detection
        {
            Category = "DMA", Title = "DMA posture context",
            Detail = "Context only: DMA over PCIe/Thunderbolt is unstoppable in software — posture tells you exposure, not compromise.",
            Evidence = string.Join("\n", lines), Severity = Severity.Info,
        };
    }

    /// <summary>
    /// True when token occurs in text with no letter or digit directly before or after it. Example:
    /// for fuser-app, index 0 has nothing before and a hyphen after, so true; in refuser the only
    /// match has e before it, the search resumes at its end, finds nothing and returns false.
    /// </summary>
    private static bool Boundary(string text, string token)
    {
        int idx = 0;
        while ((idx = text.IndexOf(token, idx, StringComparison.Ordinal)) >= 0)
        {
            bool before = idx == 0 || !char.IsLetterOrDigit(text[idx - 1]);
            int end = idx + token.Length;
            bool after = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (before && after) return true;
            // Resumes after the rejected match; for the short tokens in ToolProcs a new match
            // cannot overlap the rejected one, so no boundary match is skipped.
            idx = end;
        }
        return false;
    }

    private static string Trunc(string s, int n)
    {
        // Empty or null input is shown as "(empty)" so the evidence line is never blank.
        if (string.IsNullOrEmpty(s)) return "(empty)";
        // Example: with n of 300, a 350-character string becomes its first 300 characters plus "
        // …", while 300 or fewer pass through unchanged.
        return s.Length <= n ? s : s[..n] + " …";
    }
}
