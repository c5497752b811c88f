// Stand-in for System.Management (WMI, Windows' management service, absent here), with only the
// members MachineIdentificationUtility calls. It answers its two classes from this machine:
// Win32_BaseBoard.SerialNumber from /sys/class/dmi/id/board_serial, else /etc/machine-id;
// Win32_Processor.ProcessorId from the first processor's identifying fields in /proc/cpuinfo.
// WQL is read only as far as "SELECT ... FROM class"; names are case-insensitive as in WMI.
namespace System.Management;

public class PropertyData
{
    internal PropertyData(string name, object value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }
    public object Value { get; }
}

public class PropertyDataCollection
{
    private readonly Dictionary<string, PropertyData> _properties = new(StringComparer.OrdinalIgnoreCase);

    internal PropertyDataCollection(IDictionary<string, object> values)
    {
        foreach (var pair in values)
            _properties[pair.Key] = new PropertyData(pair.Key, pair.Value);
    }

    public PropertyData this[string propertyName] => _properties.TryGetValue(propertyName, out var data)
        ? data : throw new ManagementException("Not found");
}

public class ManagementException : Exception
{
    public ManagementException(string message) : base(message) { }
}

public class ManagementBaseObject
{
    internal ManagementBaseObject(IDictionary<string, object> values) => Properties = new PropertyDataCollection(values);

    public PropertyDataCollection Properties { get; }

    public object this[string propertyName] => Properties[propertyName].Value;
}

public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
{
    private readonly List<ManagementBaseObject> _objects;

    internal ManagementObjectCollection(string className) => _objects = Machine.Instances(className);

    public int Count => _objects.Count;
    public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ManagementObjectSearcher
{
    private readonly string _className;

    /// <summary>
    /// The real ManagementObjectSearcher does not check the query when it is constructed, only when
    /// Get runs it. This stub throws ManagementException here when no word follows FROM.
    /// </summary>
    public ManagementObjectSearcher(string queryString)
    {
        var words = queryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        var from = Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase));
        _className = from >= 0 && from + 1 < words.Length ? words[from + 1] : throw new ManagementException("Invalid query");
    }

    public ManagementObjectCollection Get() => new(_className);
}

public class ManagementClass
{
    private readonly string _className;

    public ManagementClass(string path) => _className = path;

    public ManagementObjectCollection GetInstances() => new(_className);
}

internal static class Machine
{
    public static List<ManagementBaseObject> Instances(string className)
    {
        if (className.Equals("Win32_BaseBoard", StringComparison.OrdinalIgnoreCase))
            return new() { new(new Dictionary<string, object> { ["SerialNumber"] = BoardSerial() }) };
        // WMI reports one Win32_Processor instance per processor socket, but this stub always
        // returns exactly one.
        if (className.Equals("Win32_Processor", StringComparison.OrdinalIgnoreCase))
            return new() { new(new Dictionary<string, object> { ["ProcessorId"] = ProcessorId() }) };
        throw new ManagementException("Invalid class");
    }

    private static string BoardSerial()
    {
        foreach (var file in new[] { "/sys/class/dmi/id/board_serial", "/etc/machine-id" })
        {
            try
            {
                var text = File.ReadAllText(file).Trim();
                if (text.Length > 0)
                    return text;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }

    private static readonly string[] ProcessorFields =
    {
        "vendor_id", "cpu family", "model", "stepping", "microcode",
        "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision", "Serial"
    };

    private static string ProcessorId()
    {
        var values = new List<string>();
        foreach (var line in File.ReadLines("/proc/cpuinfo").SkipWhile(l => l.Trim().Length == 0).TakeWhile(l => l.Trim().Length > 0))
        {
            var parts = line.Split(':', 2);
            if (parts.Length == 2 && ProcessorFields.Contains(parts[0].Trim()))
                values.Add(parts[1].Trim());
        }
        return values.Count > 0 ? string.Join("-", values) : null;
    }
}
