// Stand-in for System.Management on a machine without WMI: only the members ConnectForm uses.
// A query answers no objects, so the port list comes from SerialPort.GetPortNames alone.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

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
        // No object is ever found, so none has a property to give.
        public object this[string propertyName] => null;
    }

    public class ManagementException : SystemException
    {
    }
}
