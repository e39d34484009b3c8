// Stand-in for Windows' WMI service (the System.Management package), used off Windows, where there is no WMI.
// It holds only what MachineIdentity calls. A "SELECT <property> FROM <class>" query gives one object whose
// property value is made from this machine's /etc/machine-id and the class name; without that file it throws
// ManagementException, as WMI does when its service does not answer.
using System.Security.Cryptography;
using System.Text;

namespace System.Management;

public class ManagementException : Exception
{
    public ManagementException(string message) : base(message)
    {
    }
}

public class ManagementBaseObject
{
    private readonly string propertyName;
    private readonly object propertyValue;

    internal ManagementBaseObject(string propertyName, object propertyValue)
    {
        this.propertyName = propertyName;
        this.propertyValue = propertyValue;
    }

    public object this[string propertyName]
        => string.Equals(propertyName, this.propertyName, StringComparison.OrdinalIgnoreCase)
            ? propertyValue
            : throw new ManagementException("Not found");
}

public class ManagementObjectCollection : IDisposable
{
    private readonly List<ManagementBaseObject> objects;

    internal ManagementObjectCollection(List<ManagementBaseObject> objects) => this.objects = objects;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => objects.GetEnumerator();

    public void Dispose()
    {
    }
}

public class ManagementObjectSearcher : IDisposable
{
    private const string MachineIdPath = "/etc/machine-id";
    private readonly string queryString;

    public ManagementObjectSearcher(string queryString) => this.queryString = queryString;

    public ManagementObjectCollection Get()
    {
        var words = queryString.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 4 || !words[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase) || !words[2].Equals("FROM", StringComparison.OrdinalIgnoreCase))
            throw new ManagementException("Invalid query");

        var machineId = File.Exists(MachineIdPath) ? File.ReadAllText(MachineIdPath).Trim() : string.Empty;
        if (machineId.Length == 0)
            throw new ManagementException("The WMI service did not answer.");

        var value = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{machineId}|{words[3]}")), 0, 10);
        return new ManagementObjectCollection([new ManagementBaseObject(words[1], value)]);
    }

    public void Dispose()
    {
    }
}
