using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELRELIX.Protocol
{
    /// <summary>
    /// The frames the program sends to the device: one JSON object each, in UTF-8.
    /// </summary>
    internal static class DeviceProtocolService
    {
        public static byte[] BuildHeartBeat()
        {
            return Build(new JObject { ["PkgID"] = 0 });
        }

        public static byte[] BuildGetDeviceInfo(string version)
        {
            return Build(new JObject { ["PkgID"] = 1, ["Ver"] = version });
        }

        public static byte[] BuildGetAllRecords()
        {
            return Build(new JObject { ["PkgID"] = 2 });
        }

        public static byte[] BuildClearAllRecords()
        {
            return Build(new JObject { ["PkgID"] = 4 });
        }

        /// <summary>
        /// The device takes "CH" or "EN".
        /// </summary>
        public static byte[] BuildSetLanguage(string language)
        {
            return Build(new JObject { ["PkgID"] = 6, ["Lang"] = language });
        }

        private static byte[] Build(JObject frame)
        {
            return Encoding.UTF8.GetBytes(frame.ToString(Formatting.None));
        }
    }

    /// <summary>
    /// The device-info answer (PkgID 1).
    /// </summary>
    internal sealed class DeviceInfoPacket
    {
        public string ChartParam { get; set; }
    }
}
