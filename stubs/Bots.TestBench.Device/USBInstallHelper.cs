// Stand-in for the maker's USB driver service (Bots.TestBench.Util.USBInstall): checks a USB-serial
// adapter's driver through WMI and installs the drivers under Driver/ with pnputil.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace Bots.TestBench.Util.USBInstall
{
    public static class USBInstallHelper
    {
        /// <summary>
        /// A present device with this VID and PID has a working driver.
        /// </summary>
        public static Task<bool> CheckStateAsync(string vid, string pid)
        {
            return Task.Run(() =>
            {
                string query = "SELECT ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID LIKE '%VID_" + vid + "&PID_" + pid + "%'";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    return searcher.Get().Cast<ManagementObject>().Any(o => Convert.ToUInt32(o["ConfigManagerErrorCode"]) == 0);
                }
            });
        }

        /// <summary>
        /// Installs each .inf under Driver/ beside the program.
        /// </summary>
        public static Task SetupAsync()
        {
            return Task.Run(() =>
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Driver");
                foreach (string inf in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.inf", SearchOption.AllDirectories) : new string[0])
                {
                    using (Process process = Process.Start(new ProcessStartInfo("pnputil", "/add-driver \"" + inf + "\" /install") { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        process.WaitForExit();
                    }
                }
            });
        }
    }
}
