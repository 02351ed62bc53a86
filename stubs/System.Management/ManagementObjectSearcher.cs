// Stand-in for System.Management on a machine without WMI: only the members ConnectForm uses.
// A query answers no objects, so the port list comes from SerialPort.GetPortNames alone.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }

        public IEnumerable<ManagementObject> Get()
        {
            return new ManagementObject[0];
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get { return properties.TryGetValue(propertyName, out object value) ? value : null; }
            set { properties[propertyName] = value; }
        }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
