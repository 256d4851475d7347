// Stand-in for a robot controller module on a serial port: answers the line protocol of
// shared/DESIGN.md (VER, INFO, INIT, UPG/DAT/END) until stopped.
using System;
using System.IO.Ports;
using System.Linq;

namespace DeviceStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: DeviceStandIn <port> <module> <version>");
                return 2;
            }
            string module = args[1];
            string version = args[2];
            string info = "Module=" + module + ";SerialNumber=00000001";
            string pendingVersion = null;
            int expectedBlocks = 0, receivedBlocks = 0;
            using (SerialPort port = new SerialPort(args[0], 115200) { NewLine = "\n" })
            {
                port.Open();
                Console.WriteLine("DeviceStandIn: " + module + " " + version + " on " + args[0]);
                while (true)
                {
                    string request = port.ReadLine().Trim();
                    string[] parts = request.Split(new[] { ' ' }, 2);
                    string reply;
                    if (request == "VER")
                    {
                        reply = module + "," + version;
                    }
                    else if (request == "INFO")
                    {
                        reply = info;
                    }
                    else if (parts[0] == "INIT" && parts.Length == 2 && parts[1].Split(';').All(p => p.IndexOf('=') > 0))
                    {
                        info = parts[1];
                        reply = "OK";
                    }
                    else if (parts[0] == "UPG" && parts.Length == 2 && parts[1].Split(' ').Length == 3 && int.TryParse(parts[1].Split(' ')[2], out expectedBlocks))
                    {
                        pendingVersion = parts[1].Split(' ')[1];
                        receivedBlocks = 0;
                        reply = "OK";
                    }
                    else if (parts[0] == "DAT" && pendingVersion != null && parts.Length == 2 && IsBase64(parts[1]))
                    {
                        receivedBlocks++;
                        reply = "OK";
                    }
                    else if (request == "END" && pendingVersion != null && receivedBlocks == expectedBlocks)
                    {
                        version = pendingVersion;
                        pendingVersion = null;
                        reply = "OK";
                    }
                    else
                    {
                        reply = "ERR unknown or out of order: " + parts[0];
                    }
                    Console.WriteLine((request.Length > 40 ? request.Substring(0, 40) + "..." : request) + " -> " + reply);
                    port.WriteLine(reply);
                }
            }
        }

        private static bool IsBase64(string text)
        {
            try
            {
                return Convert.FromBase64String(text).Length > 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
