// Stand-in for the System.Management (WMI) members the scanners call, compiled into the test
// build only: WMI exists only on Windows. Instances live in memory per namespace (root\cimv2,
// plus the Defender and SecurityCenter2 namespaces the code names) and per class; a test adds
// one as the API does (ManagementClass.CreateInstance, indexer, Put) and the searcher answers
// "SELECT ... FROM Class [WHERE Prop = 'v' | Prop LIKE 'pattern']" over them.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException(string message) : Exception(message);

internal static class WmiStore
{
    private static readonly Dictionary<string, Dictionary<string, List<ManagementObject>>> Namespaces =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [@"root\cimv2"] = new(StringComparer.OrdinalIgnoreCase),
            [@"root\Microsoft\Windows\Defender"] = new(StringComparer.OrdinalIgnoreCase),
            [@"root\SecurityCenter2"] = new(StringComparer.OrdinalIgnoreCase),
        };

    // "\\.\root\x" and "root\x" name the same namespace on this machine.
    public static string Normalize(string path) => Regex.Replace(path, @"^\\\\[^\\]+\\", "");

    public static Dictionary<string, List<ManagementObject>> Namespace(string ns) =>
        Namespaces.TryGetValue(Normalize(ns), out var classes) ? classes : throw new ManagementException("Invalid namespace");

    public static List<ManagementObject> Class(string ns, string cls)
    {
        var classes = Namespace(ns);
        if (!classes.TryGetValue(cls, out var list)) classes[cls] = list = new List<ManagementObject>();
        return list;
    }
}

public class ManagementScope(string path)
{
    public string Path { get; } = WmiStore.Normalize(path);
    public void Connect() => WmiStore.Namespace(Path);
}

public class ObjectQuery(string query)
{
    public string QueryString { get; } = query;
}

public class ManagementObject : IDisposable
{
    private readonly Dictionary<string, object?> _props = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ManagementObject> _home;

    internal ManagementObject(List<ManagementObject> home) => _home = home;

    public object? this[string propertyName]
    {
        // A property that was never set gives null in this stub, unlike System.Management, which
        // throws ManagementException.
        get => _props.GetValueOrDefault(propertyName);
        set => _props[propertyName] = value;
    }

    public void Put() { if (!_home.Contains(this)) _home.Add(this); }
    public void Dispose() { }
    public void Delete() => _home.Remove(this);
}

public class ManagementClass(string path)
{
    public ManagementObject CreateInstance()
    {
        var cut = path.LastIndexOf(':');
        return new ManagementObject(cut < 0 ? WmiStore.Class(@"root\cimv2", path) : WmiStore.Class(path[..cut], path[(cut + 1)..]));
    }
}

public sealed class ManagementObjectCollection(List<ManagementObject> items) : IEnumerable, IDisposable
{
    public IEnumerator GetEnumerator() => items.GetEnumerator();
    public void Dispose() { }
}

public class ManagementObjectSearcher : IDisposable
{
    private static readonly Regex Wql = new(
        @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(=|LIKE)\s*'((?:[^'\\]|\\.)*)')?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private readonly string _scope;
    private readonly string _query;

    public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString) { }
    public ManagementObjectSearcher(string scope, string queryString) { _scope = scope; _query = queryString; }
    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope.Path, query.QueryString) { }

    public ManagementObjectCollection Get()
    {
        var m = Wql.Match(_query);
        if (!m.Success) throw new ManagementException("Invalid query");
        // An unknown class gives an empty result here, whereas real WMI throws "Invalid class".
        // Only a single WHERE condition is accepted, and any other valid WQL throws.
        IEnumerable<ManagementObject> hits = WmiStore.Class(_scope, m.Groups[1].Value);
        if (m.Groups[2].Success)
        {
            var prop = m.Groups[2].Value;
            var literal = Regex.Replace(m.Groups[4].Value, @"\\(.)", "$1");
            Func<string, bool> test = m.Groups[3].Value.Equals("LIKE", StringComparison.OrdinalIgnoreCase)
                ? new Regex("^" + string.Concat(literal.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline).IsMatch
                : v => v.Equals(literal, StringComparison.OrdinalIgnoreCase);
            hits = hits.Where(o => o[prop]?.ToString() is { } v && test(v));
        }
        return new ManagementObjectCollection(hits.ToList());
    }

    public void Dispose() { }
}

public static class ManagementDateTimeConverter
{
    // DMTF datetime: yyyymmddHHMMSS.mmmmmm+UUU (UUU = minutes from UTC).
    public static DateTime ToDateTime(string dmtfDate)
    {
        var local = DateTime.ParseExact(dmtfDate[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
        var offset = TimeSpan.FromMinutes(int.Parse(dmtfDate[21..], CultureInfo.InvariantCulture));
        return new DateTimeOffset(local, offset).LocalDateTime;
    }
}
