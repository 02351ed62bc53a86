// Stand-in for the measuring device, which is not on this machine. It speaks the device protocol
// (see README) over its end of a virtual serial link, with what a JSON profile holds, and prints
// every frame it receives. A line "baud N" on standard input announces a baud-rate change; the end
// of standard input stops it.
// Usage: mono DeviceStandIn.exe PROFILE DEVICE-END
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal static class DeviceStandIn
{
    private static readonly object WriteLock = new object();
    private static JObject profile;
    private static JArray records;
    private static string language = "CH";
    private static Stream output;

    private static void Main(string[] args)
    {
        profile = JObject.Parse(File.ReadAllText(args[0]));
        records = (JArray)profile["Records"];
        Stream input = new FileStream(args[1], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        output = new FileStream(args[1], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        new System.Threading.Thread(() => Serve(input)) { IsBackground = true }.Start();
        Console.WriteLine("ready " + profile["DevName"]);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 2 && words[0] == "baud" && int.TryParse(words[1], out int baudRate))
            {
                Send(new JObject { ["PkgID"] = 5, ["BaudRate"] = baudRate });
            }
        }
    }

    private static void Serve(Stream input)
    {
        // A frame that does not read is reported, and reading starts again after it.
        while (true)
        {
            JsonTextReader reader = new JsonTextReader(new StreamReader(input, Encoding.UTF8)) { SupportMultipleContent = true };
            try
            {
                while (reader.Read())
                {
                    JObject frame = JObject.Load(reader);
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " received " + frame.ToString(Formatting.None));
                    Answer(frame);
                }
                return;
            }
            catch (JsonReaderException ex)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " unreadable: " + ex.Message);
            }
        }
    }

    private static void Answer(JObject frame)
    {
        switch ((int?)frame["PkgID"])
        {
            case 1:
                Send(new JObject
                {
                    ["PkgID"] = 1,
                    ["DevName"] = profile["DevName"],
                    ["DevVer"] = profile["DevVer"],
                    ["TotalRec"] = profile["TotalRec"],
                    ["Used"] = records.Count,
                    ["Mode"] = 1,
                    ["ChartParam"] = profile["ChartParam"],
                });
                Send(new JObject
                {
                    ["PkgID"] = 7,
                    ["TableHead"] = new JArray(profile["TableHead"].Select(head => new JObject { ["item"] = head["item"], ["name"] = head[language] })),
                });
                break;
            case 2:
                foreach (JObject record in records)
                {
                    JObject packet = new JObject { ["PkgID"] = 2 };
                    packet.Merge(record);
                    Send(packet);
                }
                Send(new JObject { ["PkgID"] = 3, ["Count"] = records.Count });
                break;
            case 4:
                records.Clear();
                Send(new JObject { ["PkgID"] = 4 });
                break;
            case 6:
                language = (string)frame["Lang"] == "EN" ? "EN" : "CH";
                break;
        }
    }

    private static void Send(JObject packet)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(packet.ToString(Formatting.None));
        lock (WriteLock)
        {
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }
    }
}
