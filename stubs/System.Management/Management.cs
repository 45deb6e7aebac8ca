// Stand-in for WMI (System.Management), which is a Windows service: Mono's System.Management
// throws NotImplementedException. It keeps only what src/ calls. Its instances live in a
// repository, a text file that the environment variable WMI_REPOSITORY names: one instance a line,
// the class name and then Name=value properties, separated by spaces. A list value is
// comma-separated, an empty value is null, and lines that are blank or start with # are skipped.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    /// <summary>
    /// Runs a WQL query of the form "SELECT * FROM Class [WHERE Name='value']" on the repository.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private static readonly Regex query = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);

        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = query.Match(queryString);
            if (!match.Success)
                throw new ManagementException("Invalid query: " + queryString);

            string[] lines = File.ReadAllLines(ManagementObject.RepositoryPath);
            var found = new List<ManagementObject>();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                var o = new ManagementObject(line, i);
                object value;
                if (string.Equals(o.className, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                    && (!match.Groups[2].Success
                        || (o.properties.TryGetValue(match.Groups[2].Value, out value)
                            && string.Equals(ManagementObject.Format(value), match.Groups[3].Value, StringComparison.OrdinalIgnoreCase))))
                    found.Add(o);
            }
            return new ManagementObjectCollection(found);
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One instance of the repository, written back to its own line when a method changes it.
    /// </summary>
    public class ManagementObject
    {
        // The properties that Win32_NetworkAdapterConfiguration defines as arrays.
        private static readonly string[] stringArrays = { "IPAddress", "IPSubnet", "DefaultIPGateway", "DNSServerSearchOrder" };
        private const string ushortArray = "GatewayCostMetric";

        internal static string RepositoryPath
        {
            get { return Environment.GetEnvironmentVariable("WMI_REPOSITORY"); }
        }

        internal readonly string className;
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly int lineIndex;

        internal ManagementObject(string line, int lineIndex)
        {
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            className = parts[0];
            this.lineIndex = lineIndex;
            foreach (string part in parts.Skip(1))
            {
                int equals = part.IndexOf('=');
                if (equals < 1)
                    throw new ManagementException("Invalid property in the repository: " + part);
                string name = part.Substring(0, equals);
                string text = part.Substring(equals + 1);
                if (text.Length == 0)
                    properties[name] = null;
                else if (string.Equals(name, ushortArray, StringComparison.OrdinalIgnoreCase))
                    properties[name] = text.Split(',').Select(ushort.Parse).ToArray();
                else if (stringArrays.Contains(name, StringComparer.OrdinalIgnoreCase))
                    properties[name] = text.Split(',');
                else
                    properties[name] = text;
            }
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!properties.TryGetValue(propertyName, out value))
                throw new ManagementException("Not found: " + propertyName);
            return value;
        }

        /// <summary>
        /// Runs a method of Win32_NetworkAdapterConfiguration on this instance, writes the
        /// repository back and returns 0, as WMI does on success. EnableStatic and SetGateways
        /// change nothing and return WMI's code for an invalid IP address (70), subnet mask (66)
        /// or gateway (71).
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            switch (methodName)
            {
                case "EnableStatic":
                    if (!((string[])args[0]).All(IsAddress))
                        return 70u;
                    if (!((string[])args[1]).All(IsSubnetMask))
                        return 66u;
                    Set("IPAddress", args[0]);
                    Set("IPSubnet", args[1]);
                    Set("DHCPEnabled", "false");
                    break;
                case "SetGateways":
                    if (!((string[])args[0]).All(IsAddress))
                        return 71u;
                    Set("DefaultIPGateway", args[0]);
                    Set("GatewayCostMetric", args[1]);
                    break;
                case "EnableDHCP":
                    Set("DHCPEnabled", "true");
                    break;
                case "SetDNSServerSearchOrder":
                    Set("DNSServerSearchOrder", args == null ? null : args[0]);
                    break;
                case "SetWINSServer":
                    Set("WINSPrimaryServer", args[0]);
                    Set("WINSSecondaryServer", args[1]);
                    break;
                default:
                    throw new ManagementException("Method not found: " + methodName);
            }

            string[] lines = File.ReadAllLines(RepositoryPath);
            lines[lineIndex] = className + string.Concat(properties.Select(p => " " + p.Key + "=" + Format(p.Value)));
            File.WriteAllLines(RepositoryPath, lines);
            return 0u;
        }

        // Arrays are copied, as WMI keeps no reference to the caller's.
        private void Set(string name, object value)
        {
            Array array = value as Array;
            properties[name] = array == null ? value : array.Clone();
        }

        private static bool IsAddress(string text)
        {
            IPAddress address;
            return IPAddress.TryParse(text, out address) && address.AddressFamily == AddressFamily.InterNetwork;
        }

        // A mask is ones then zeros: its complement plus one is a power of two.
        private static bool IsSubnetMask(string text)
        {
            if (!IsAddress(text))
                return false;
            uint inverse = ~(uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(IPAddress.Parse(text).GetAddressBytes(), 0));
            return (inverse & (inverse + 1)) == 0;
        }

        internal static string Format(object value)
        {
            IEnumerable list = value as IEnumerable;
            return value is string || list == null ? (string)value : string.Join(",", list.Cast<object>());
        }
    }
}
