/*
 * Builds a map from each USB device instance's LocationInformation to its PortName. It walks
 * HKLM\SYSTEM\CurrentControlSet\Enum\USB from device key to instance key to that instance's
 * "Device Parameters" subkey.
 */
using Microsoft.Win32;
using System.Collections.Generic;

namespace Bots.Terminal.App.Helper
{
    public static class USBHelper
    {
        /// <summary>
        /// Location → COM port name of the machine's USB serial devices, from the registry.
        /// </summary>
        public static Dictionary<string, string> GatherUsbInformation()
        {
            Dictionary<string, string> ports = new Dictionary<string, string>();
            using (RegistryKey usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
            {
                // A missing USB key yields an empty map rather than a null reference.
                foreach (string device in usb?.GetSubKeyNames() ?? new string[0])
                {
                    using (RegistryKey deviceKey = usb.OpenSubKey(device))
                    {
                        foreach (string instance in deviceKey.GetSubKeyNames())
                        {
                            using (RegistryKey instanceKey = deviceKey.OpenSubKey(instance))
                            using (RegistryKey parameters = instanceKey.OpenSubKey("Device Parameters"))
                            {
                                string location = instanceKey.GetValue("LocationInformation") as string;
                                string port = parameters?.GetValue("PortName") as string;
                                // Instances without a location or without a port name are skipped.
                                if (location != null && port != null)
                                {
                                    // Indexer assignment is used instead of Add, so when two
                                    // instances report one location the later one in enumeration
                                    // order wins rather than throwing.
                                    ports[location] = port;
                                }
                            }
                        }
                    }
                }
            }
            // For example, a location "Port_#0002.Hub_#0001" whose PortName is "COM5" ends up as
            // ports["Port_#0002.Hub_#0001"] = "COM5".
            return ports;
        }
    }
}
