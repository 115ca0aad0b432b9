/*
 * Holds one scan finding and derives its display text from it: an upper-case severity label, a
 * one-line meaning picked by keyword search on the title and detail, and an action picked by
 * severity alone.
 */
using System;
using System.Linq;

namespace SiegeChecker.Models;

public sealed class Detection
{
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Evidence { get; set; } = "";
    /// <summary>
    /// A finding with no explicit severity is reported as Info, so Do suggests no action.
    /// </summary>
    public Severity Severity { get; set; } = Severity.Info;
    /// <summary>
    /// Local time when the object is created, not when the evidence was recorded.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;

    /// <summary>
    /// The enum name upper-cased, for example Critical becomes "CRITICAL".
    /// </summary>
    public string SeverityText => Severity.ToString().ToUpperInvariant();

    // One-line explanation of what the finding means.
    public string What
    {
        get
        {
            // Clean findings skip keyword matching entirely.
            if (Severity == Severity.Clean) return "All clear — nothing found.";
            // Title and detail are joined and upper-cased, so the keyword match ignores case;
            // Category is not searched.
            var t = (Title + " " + Detail).ToUpperInvariant();
            bool Has(params string[] ks) => ks.Any(k => t.Contains(k));

            // The first matching keyword wins, so order matters. Every CrusaderScanner finding
            // carries "Crusader" in its title and gets the next line's text unless "KMBOX" also
            // appears, even when the detail mentions a later keyword.
            if (Has("KMBOX")) return "Hardware cheat box faking keyboard/mouse input for DMA aim.";
            if (Has("CRUSADER")) return "Crusader is a paid R6 cheat (aimbot + wallhack) delivered as personal UniqueLoader builds.";
            if (Has("FUZER", "FUSER")) return "STM32-based cheat peripheral hardware.";
            if (Has("IFEO")) return "A debugger hook forcing a foreign program to launch with the game.";
            if (Has("APPINIT")) return "Force-loads DLLs into every process, game included.";
            if (Has("APPCERT")) return "Loads DLLs into processes at startup — reaches the game.";
            if (Has("DEFENDER EXCLUSION")) return "Orders Defender to ignore this target — cheats whitelist themselves.";
            if (Has("GENERATED LOADER PAIR")) return "Random EXE + archive dropped together — a personal build delivery.";
            if (Has("OBFUSCATED DROP")) return "Machine-made random name. Legit software never names things this way.";
            if (Has("BUILD ID", "GENERATEFOLDER")) return "Each buyer gets a personal download link with a Build ID.";
            if (Has("USERASSIST", "MUICACHE")) return "Windows recorded it running here.";
            if (Has("LIVE GENERATED", "RANDOM-NAME BINARY RUNNING", "VENDOR BINARY")) return "Obfuscated binary running from a user folder right now.";
            if (Has("PREFETCH")) return "Prefetch exists only for programs that ran.";
            if (Has("DLL-TO-SHELLCODE")) return "A DLL converted to shellcode and hidden in memory — fileless injection.";
            if (Has("REFLECTIVE")) return "A DLL manually mapped into memory — invisible to module lists.";
            if (Has("RWX")) return "Private executable memory where injected shellcode lives.";
            if (Has("STAGER")) return "A Windows tool launched with shellcode-staging flags.";
            if (Has("PATHLESS", "HOLLOW")) return "Running process with no disk image — hollowing sign.";
            if (Has("DNS CACHE", "BROWSER HISTORY", "TYPED URL", "HOSTS FILE", "FOOTPRINT")) return "This machine contacted a cheat vendor's site.";
            if (Has("FOREIGN DLL")) return "Non-game DLL mapped inside Rainbow Six.";
            if (Has("SPOOFED")) return "Faked hardware IDs — DMA boards posing as innocent devices.";
            if (Has("FPGA")) return "Programmable-logic chip — what DMA boards are built from.";
            if (Has("DMA-CLASS", "RAM-CONTROLLER", "CC_05", "UNCONFIGURED")) return "DMA-capable hardware with no working driver.";
            // The trailing space in "COM " and the leading spaces in " MICE" and " MOUSE" narrow
            // these matches to separate words.
            if (Has("SERIAL", "COM ")) return "USB serial link — what KMBox-class hardware talks over.";
            if (Has("HID CENSUS", "KEYBOARD", " MICE", " MOUSE")) return "Input-device count — KMBox poses as a spare keyboard/mouse.";
            if (Has("POSTURE")) return "Exposure context, not a verdict.";

            // Used only when no keyword matched; an unknown category gets the generic note.
            return Category switch
            {
                "Loaders" => "Cheat-loader sign: known names, drops, or proof it ran.",
                "Crusader" => "UniqueLoader-style artifact: random builds, pairs, run traces.",
                "Shellcode" => "Memory/process signs of injected shellcode.",
                "URL Traces" => "Trace tying this machine to a cheat vendor.",
                "R6 Hooks" => "Something riding inside Rainbow Six.",
                "DMA" => "DMA cheat hardware, transport, or traces.",
                _ => "Scan note — see the detail line."
            };
        }
    }

    // Suggested action for the finding's severity.
    public string Do => Severity switch
    {
        Severity.Critical => "Kill it, delete it, reboot, rescan as Admin.",
        Severity.High => "Remove it, reboot, rescan.",
        Severity.Medium => "If it isn't yours, remove it.",
        Severity.Low => "Likely fine — review later.",
        _ => "No action needed."
    };
}
