/*
 * Sets up and tears down the machine state one test scans. The constructor points HOME and TMPDIR
 * at fresh folders under a temporary root and moves the current directory there. The helpers add
 * files, named processes and WMI instances, and Scan runs a deep ScanEngine pass over that state.
 * Dispose reverses each change. Tests in the assembly run one at a time because environment
 * variables, the current directory, registry hives and WMI are shared by the whole process.
 */
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;
using SiegeChecker.Core;
using SiegeChecker.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SiegeChecker.Tests;

/// <summary>
/// Lays a scan's input down for one test: a temporary HOME, TMPDIR and current directory, keys in the stand-in
/// registry, instances in the stand-in WMI and live processes; all is undone on Dispose.
/// </summary>
public sealed class TestMachine : IDisposable
{
    private readonly List<Process> _procs = new();
    private readonly List<ManagementObject> _wmi = new();
    private static readonly string[] Env = { "HOME", "TMPDIR", "XDG_DATA_HOME", "XDG_CONFIG_HOME" };
    /// <summary>
    /// Read before the constructor changes anything, in the same order as Env, so Dispose can
    /// restore each variable by index; a null entry restores the variable to unset.
    /// </summary>
    private readonly string?[] _saved = Env.Select(Environment.GetEnvironmentVariable).ToArray();
    private readonly string _cwd = Environment.CurrentDirectory;
    public string Root { get; } = Directory.CreateTempSubdirectory("sc_").FullName;
    public string Home => Path.Combine(Root, "home");

    public TestMachine()
    {
        Environment.SetEnvironmentVariable("HOME", Dir("home"));
        Environment.SetEnvironmentVariable("TMPDIR", Dir("tmp"));
        Environment.CurrentDirectory = Root;  // relative C:\Windows\... paths land here on Linux
        // Unset XDG variables make data and config lookups fall back under HOME, where the next
        // line creates .local/share and .config.
        foreach (var v in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME" }) Environment.SetEnvironmentVariable(v, null);
        foreach (var d in new[] { "Downloads", "Desktop", "Documents", ".local/share", ".config" }) Dir("home", d);
    }

    /// <summary>
    /// Creates missing parents and returns the full path, so Dir("home", "Desktop") yields
    /// Root/home/Desktop even if it already exists.
    /// </summary>
    public string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine([Root, .. parts])).FullName;

    /// <summary>
    /// Creates no folders, so the parent under Home must already exist.
    /// </summary>
    public string File(string homeRelative, string content = "MZ")
    {
        var path = Path.Combine(Home, homeRelative);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Starts a copy of /bin/sleep under the given name (seen as name.exe).</summary>
    public int Start(string name)
    {
        var exe = Path.Combine(Dir("bin"), name);
        System.IO.File.Copy("/bin/sleep", exe, true);
        // The 300-second sleep keeps the process alive through the scan until Dispose kills it.
        var p = Process.Start(exe, "300");
        _procs.Add(p);
        return p.Id;
    }

    public ManagementObject Wmi(string classPath, params (string Name, object Value)[] props)
    {
        var o = new ManagementClass(classPath).CreateInstance();
        foreach (var (n, v) in props) o[n] = v;
        // Put commits the instance only after all properties are set.
        o.Put();
        _wmi.Add(o);
        return o;
    }

    public static Task<(SystemSnapshot snap, List<Detection> all)> Scan(CancellationToken ct = default) =>
        new ScanEngine().RunAsync(deep: true, ct);

    public void Dispose()
    {
        foreach (var p in _procs) { try { p.Kill(); p.WaitForExit(); } catch { } p.Dispose(); }
        foreach (var o in _wmi) o.Delete();
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            foreach (var k in hive.GetSubKeyNames()) hive.DeleteSubKeyTree(k);
        for (int i = 0; i < Env.Length; i++) Environment.SetEnvironmentVariable(Env[i], _saved[i]);
        Environment.CurrentDirectory = _cwd;
        // A failed delete of the temp root is ignored so cleanup never fails the test.
        try { Directory.Delete(Root, true); } catch { }
    }
}
