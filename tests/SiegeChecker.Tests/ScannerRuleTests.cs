using Microsoft.Win32;
using SiegeChecker.Core;
using SiegeChecker.Models;
using Xunit;

namespace SiegeChecker.Tests;

/// <summary>The rules and branches the scan jobs rest on, each scanner called as RunAsync calls it.</summary>
public class ScannerRuleTests
{
    private static Severity SeverityOf(List<Detection> ds, string titlePart) =>
        Assert.Single(ds, d => d.Title.Contains(titlePart)).Severity;

    [Fact]
    public void SecurityPosture_ScoresEachExclusionKind()
    {
        using var m = new TestMachine();
        var root = @"SOFTWARE\Policies\Microsoft\Windows Defender\Exclusions\";
        Registry.LocalMachine.CreateSubKey(root + "Paths").SetValue(@"C:\", 0);
        Registry.LocalMachine.CreateSubKey(root + "Paths").SetValue(m.Home, 0);
        Registry.LocalMachine.CreateSubKey(root + "Extensions").SetValue(".exe", 0);
        Registry.LocalMachine.CreateSubKey(root + "Processes").SetValue("powershell.exe", 0);
        Registry.LocalMachine.CreateSubKey(root + "Processes").SetValue("game.exe", 0);

        var why = SecurityPosture.ReadExclusions(out var readable).ToDictionary(e => e.Value, e => e.Suspicious ? e.Why : "");

        Assert.True(readable);
        Assert.StartsWith("blanket", why[@"C:\"]);
        Assert.StartsWith("blanket", why[".exe"]);
        Assert.StartsWith("LOLBin process excluded", why["powershell.exe"]);
        Assert.Equal("", why["game.exe"]);
        Assert.Equal("", why[m.Home]); // an existing, ordinary folder
    }

    [Fact]
    public void Shellcode_RanksLolbinFlagsByStrength()
    {
        using var m = new TestMachine();
        int pid = m.Start("cmd");
        List<Detection> Scan(string cmd) => ShellcodeScanner.Scan(new() { [pid] = new(1, null, cmd, null) }, deep: true)
            .Where(d => d.Title.Contains($"(PID {pid})")).ToList();

        Assert.Equal(Severity.Medium, SeverityOf(Scan("cmd /c powershell -EncodedCommand SQBFAFgA -ep Bypass"), "Stager command line"));
        Assert.Equal(Severity.Low, SeverityOf(Scan("cmd /c powershell -w hidden -ep bypass"), "LOLBin with suspicious context"));
        Assert.Empty(Scan("cmd /c dir"));
    }

    [Fact]
    public void Loaders_RankGenericLoaderExeBelowTheExactObfuscatedName()
    {
        using var m = new TestMachine();
        m.File("Desktop/loader.exe");

        var ds = LoaderScanner.Scan(new(), deep: true);

        Assert.Equal(Severity.High, SeverityOf(ds, "Loader file on disk: loader.exe"));
        Assert.DoesNotContain(ds, d => d.Title.StartsWith("No loader files"));
    }

    [Fact]
    public void Crusader_PairsOnlyArchivesWrittenWithin45Minutes()
    {
        using var m = new TestMachine();
        m.File("Downloads/Xk7QpL2mZw.exe");
        File.SetLastWriteTime(m.File("Downloads/Tr9vBn4KsQ.zip"), DateTime.Now.AddHours(-2));
        m.File("Downloads/RzSDKServer.exe");

        var ds = CrusaderScanner.Scan(new(), deep: true);

        Assert.DoesNotContain(ds, d => d.Detail.StartsWith("EXE + archive"));
        Assert.Equal("On disk: Xk7QpL2mZw.exe.", Assert.Single(ds).Detail);
    }

    [Fact]
    public void UrlTraces_ReadFirefoxProfiles()
    {
        using var m = new TestMachine();
        m.Dir("home", ".config", @"Mozilla\Firefox\Profiles", "abcd.default");
        m.File(@".config/Mozilla\Firefox\Profiles/abcd.default/places.sqlite", "aptitude.pub aptitude.pub");

        var ds = UrlTraceScanner.Scan(deep: true);

        Assert.Contains("aptitude.pub — Firefox 2×", Assert.Single(ds).Evidence);
    }

    [Fact]
    public void R6Hooks_ReviewIfeoShimsAndCatchAppCertAndNestedVendorKeys()
    {
        using var m = new TestMachine();
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\R6S.exe")
            .SetValue("MitigationOptions", 1);
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCertDlls").SetValue("x", @"C:\x.dll");
        Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Tools\AimbotPro");

        var ds = R6HookScanner.Scan(new(), deep: true);

        Assert.Equal(Severity.Medium, SeverityOf(ds, "IFEO key exists on R6S.exe (review)"));
        Assert.Equal(Severity.High, SeverityOf(ds, "AppCertDlls entries present"));
        Assert.Equal(Severity.High, SeverityOf(ds, @"Cheat-vendor registry key: Tools\AimbotPro"));
        Assert.Equal(Severity.Info, SeverityOf(ds, "Rainbow Six not running"));
    }

    [Fact]
    public void Dma_CensusBranches()
    {
        using var m = new TestMachine();
        void Dev(string id, string name, string svc = "", uint code = 0, params string[] hw) => m.Wmi("Win32_PnPEntity",
            ("DeviceID", id), ("Name", name), ("Service", svc), ("ConfigManagerErrorCode", code), ("HardwareID", hw));
        Dev(@"USB\VID_0483&PID_5750\1", "DFU in FS Mode");
        Dev(@"USB\VID_0483&PID_3748\2", "STM32 STLink", "WinUSB");
        Dev(@"PCI\VEN_10EE&DEV_7021\3", "PCI Memory Controller");
        Dev(@"PCI\VEN_10EE&DEV_9038\4", "Dev board", "xdma");
        Dev(@"PCI\VEN_8086&DEV_1234\5", "PCI Device", "", 28, @"PCI\VEN_8086&DEV_1234", @"PCI\CC_0500");
        Dev(@"PCI\VEN_8086&DEV_15EF\6", "Thunderbolt Controller", "", 28);
        Dev(@"PCI\VEN_8086&DEV_9A1B\7", "Thunderbolt USB4 Host", "usb4");
        Dev(@"USB\VID_1A86&PID_7523\8", "USB2.0-Serial");
        for (int i = 0; i < 4; i++) Dev($@"HID\VID_046D&PID_C31C\{i}", "HID Keyboard Device", "kbdhid");
        m.Wmi("Win32_SerialPort", ("DeviceID", "COM3"), ("Name", "USB-SERIAL CH340 (COM3)"));
        m.Start("pcileech");

        var ds = DmaScanner.Scan(deep: true);

        Assert.Equal(Severity.High, SeverityOf(ds, "Fuzer/Fuser device connected: DFU in FS Mode"));
        Assert.Equal(Severity.Medium, SeverityOf(ds, "STM32/DFU device present: STM32 STLink"));
        Assert.Equal(Severity.High, SeverityOf(ds, "Unconfigured FPGA/PCI device: PCI Memory Controller"));
        Assert.Equal(Severity.Info, SeverityOf(ds, "FPGA device (driver-bound): Dev board"));
        Assert.Equal(Severity.High, SeverityOf(ds, "Driverless DMA-class PCI device: PCI Device"));
        Assert.Equal(Severity.Medium, SeverityOf(ds, "Unconfigured DMA-capable device: Thunderbolt Controller"));
        Assert.Equal(Severity.Medium, SeverityOf(ds, "Unconfigured USB-serial adapter: USB2.0-Serial"));
        Assert.Equal(Severity.Medium, SeverityOf(ds, "HID census: 4 keyboard(s), 0 mouse/mice"));
        Assert.Equal(Severity.Info, SeverityOf(ds, "1 USB serial port(s) present"));
        Assert.Equal(Severity.High, SeverityOf(ds, "DMA-ecosystem tool running: pcileech"));
        Assert.Contains("Thunderbolt controller(s): 2", Assert.Single(ds, d => d.Title == "DMA posture context").Evidence);
        Assert.Equal("DMA sweep: 12 devices, 8 finding(s) ≥ Medium", ds[0].Title);
    }

    [Fact]
    public void RecoilScripts_RankHostsContentAndFreshRandomExes()
    {
        using var m = new TestMachine();
        m.Start("AutoHotkey64");
        m.File("Documents/macro.ahk", "recoil pull, sens 0.4");
        m.File("Documents/hotkeys.ahk", "MsgBox hi");
        m.File("Downloads/MeRfvdgv.exe");
        File.SetLastWriteTime(m.File("Downloads/QwXz7kPt.exe"), DateTime.Now.AddYears(-1));

        var ds = RecoilScanner.Scan(new(), deep: true);

        Assert.Equal(Severity.High, SeverityOf(ds, "AutoHotkey macro host: AutoHotkey64.exe"));
        Assert.Equal(Severity.High, SeverityOf(ds, "Suspicious script file: macro.ahk"));
        Assert.Equal(Severity.Medium, SeverityOf(ds, "Suspicious script file: hotkeys.ahk"));
        Assert.Equal(Severity.Medium, SeverityOf(ds, "Suspicious script file: MeRfvdgv.exe"));
        Assert.DoesNotContain(ds, d => d.Title.Contains("QwXz7kPt"));
    }
}
