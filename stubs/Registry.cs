// Stand-in for Microsoft.Win32.Registry and RegistryKey, compiled into the test build only:
// the Windows registry does not exist on Linux, so HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE
// are in-memory key trees here (names case-insensitive), laid down by the tests.
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");
}

public sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, RegistryKey> _subKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

    internal RegistryKey(string name) => Name = name;

    public string Name { get; }
    public int ValueCount => _values.Count;
    public int SubKeyCount => _subKeys.Count;

    public RegistryKey? OpenSubKey(string name) => Walk(name, create: false);
    public RegistryKey CreateSubKey(string subkey) => Walk(subkey, create: true)!;

    public object? GetValue(string? name) => _values.GetValueOrDefault(name ?? "");
    /// <summary>
    /// This stub stores a null value, whereas the real SetValue throws ArgumentNullException.
    /// </summary>
    public void SetValue(string? name, object value) => _values[name ?? ""] = value;
    public string[] GetValueNames() => _values.Keys.ToArray();
    public string[] GetSubKeyNames() => _subKeys.Keys.ToArray();

    public void DeleteSubKeyTree(string subkey)
    {
        var path = subkey.TrimEnd('\\');
        var cut = path.LastIndexOf('\\');
        var parent = cut < 0 ? this : Walk(path[..cut], create: false);
        if (parent is null || !parent._subKeys.Remove(path[(cut + 1)..]))
            throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
    }

    /// <summary>
    /// Does nothing here, whereas the real RegistryKey closes its handle; in this stub a key stays
    /// usable after disposal.
    /// </summary>
    public void Dispose() { }

    private RegistryKey? Walk(string path, bool create)
    {
        var key = this;
        foreach (var part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!key._subKeys.TryGetValue(part, out var next))
            {
                if (!create) return null;
                key._subKeys[part] = next = new RegistryKey(key.Name + "\\" + part);
            }
            key = next;
        }
        return key;
    }
}
