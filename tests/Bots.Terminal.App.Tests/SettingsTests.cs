/*
 * Checks the settings behind the device scan against the files shipped beside the test program:
 * the communication settings XML and the one UpgradeSetting file in FirmwareProgram. Module
 * settings are loaded from a temp copy of that file, and what the tests save or copy in is placed
 * under the folder of the setting's own path. The tests cover XML round trips, how one
 * communication setting becomes one config per port, which port configs a module setting accepts,
 * how a VER reply maps to a module name, and how a clone and a switch to remote files behave.
 */
using Bots.Terminal.App.Helper;
using Bots.Terminal.App.Models;
using Bots.TestBench.Device.Base.Comm;
using Bots.TestBench.Device.Upgrade;
using Bots.TestBench.Util;
using Bots.TestBench.Util.IO;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace Bots.Terminal.App.Tests
{
    /// <summary>
    /// The rules the scan and settings jobs rest on, through the classes AppManager joins, with
    /// the settings files shipped beside the program.
    /// </summary>
    public class SettingsTests
    {
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Reads with Encoding.Unicode, the same encoding the first test writes with, so a list it
        /// saves reads back with a matching encoding.
        /// </summary>
        private static ObservableCollection<CommunicationSetting> LoadCommunicationSettings(string path)
        {
            return XmlSerializeUtil.XmlDeserializeFromFile<ObservableCollection<CommunicationSetting>>(path, Encoding.Unicode);
        }

        /// <summary>
        /// The shipped ConST602 setting, loaded from a copy of FirmwareProgram/ as AppManager loads it.
        /// </summary>
        private static ModuleUpgradeSetting LoadModuleSettingCopy()
        {
            // A new GUID-named temp folder per call keeps each test's copy, and what is saved next
            // to it, apart from the shipped files and from other tests.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // Single fails the test unless FirmwareProgram holds exactly one UpgradeSetting*.xml.
            string path = FileHelper.GetFiles(Path.Combine(Root, "FirmwareProgram"), "UpgradeSetting*.xml").Single();
            File.Copy(path, Path.Combine(dir, Path.GetFileName(path)));
            return UpgradeSetting.Load<ModuleUpgradeSetting>(FileHelper.GetFiles(dir, "UpgradeSetting*.xml").Single());
        }

        /// <summary>
        /// Shipped values load as expected, a changed Priority survives Save and Load, and a
        /// communication list with an added USB entry is written and read back.
        /// </summary>
        [Fact]
        public void ShippedSettingsLoadAndWhatIsSavedLoadsBack()
        {
            ObservableCollection<CommunicationSetting> comms = LoadCommunicationSettings(Path.Combine(Root, "Settings/CommunicationSettings.xml"));
            CommunicationSetting serial = comms.Single();
            Assert.Equal(CommunicationType.SerialPort, serial.CommType);
            // With no PortNames a setting yields one config per port from SerialPort.GetPortNames
            // (see ToCommConfigsGivesOneConfigPerPort), so the shipped file scans every port.
            Assert.True(string.IsNullOrEmpty(serial.PortNames));

            ModuleUpgradeSetting module = LoadModuleSettingCopy();
            Assert.Equal("ConST602", module.Name);
            Assert.True(module.IsLocal);
            Assert.Equal("ConST602_V1.2.0.bin", module.UpgradeFiles.Single(f => f.IsMain).Name);
            // The module's serial config must carry the shipped setting's baud rate; the scan test
            // shows that a different rate (9600 there) is rejected.
            Assert.Equal(serial.BaudRate, ((SerialPortConfig)module.CommConfigs.Single()).BaudRate);

            // The shipped Priority is 0 (checked in the clone test), so reading back 3 shows that
            // Save wrote the file.
            module.Priority = 3;
            module.Save();
            ModuleUpgradeSetting reloaded = UpgradeSetting.Load<ModuleUpgradeSetting>(module.SettingPath);
            Assert.Equal(3, reloaded.Priority);
            Assert.Equal(module.UpgradeFiles.Single().Name, reloaded.UpgradeFiles.Single().Name);
            Assert.IsType<SerialPortConfig>(reloaded.CommConfigs.Single());

            // Written under the folder of the module's SettingPath, not over the file read at the
            // top of the test.
            string commsPath = Path.Combine(Path.GetDirectoryName(module.SettingPath), "Settings", "CommunicationSettings.xml");
            comms.Add(new CommunicationSetting { Priority = 1, CommType = CommunicationType.USB, BaudRate = 9600, PortNames = "COM5", Vid = "1A86", Pid = "7523" });
            XmlSerializeUtil.XmlSerializeToFile(comms, commsPath, Encoding.Unicode);
            CommunicationSetting usb = LoadCommunicationSettings(commsPath)[1];
            // Comparing two object arrays checks all five fields in one assertion; boxed values
            // compare by Equals, so 9600 matches the int BaudRate.
            Assert.Equal(new object[] { CommunicationType.USB, 9600, "COM5", "1A86", "7523" }, new object[] { usb.CommType, usb.BaudRate, usb.PortNames, usb.Vid, usb.Pid });
        }

        /// <summary>
        /// A comma list of port names gives one config per name, keyed by that name; a USB setting
        /// keeps its Vid and Pid, and the key ignores the type.
        /// </summary>
        [Fact]
        public void ToCommConfigsGivesOneConfigPerPort()
        {
            CommunicationSetting serial = new CommunicationSetting { BaudRate = 9600, PortNames = "COM3,COM4" };
            Assert.Equal(new[] { "COM3", "COM4" }, serial.ToCommConfigs().Select(c => c.ToCommConfigKey()));
            Assert.All(serial.ToCommConfigs(), c => Assert.IsType<SerialPortConfig>(c));

            USBConfig usb = (USBConfig)new CommunicationSetting { CommType = CommunicationType.USB, BaudRate = 9600, PortNames = "COM4", Vid = "1A86", Pid = "7523" }.ToCommConfigs().Single();
            Assert.Equal(new[] { "1A86", "7523" }, new[] { usb.Vid, usb.Pid });
            // Two settings naming one port give one key, so the scan keeps the first.
            Assert.Equal(serial.ToCommConfigs()[1].ToCommConfigKey(), usb.ToCommConfigKey());

            // No PortNames gives one config per port the machine reports, in the same order; with
            // no ports both sides are empty and the test still passes.
            CommunicationSetting every = new CommunicationSetting { BaudRate = 9600 };
            Assert.Equal(SerialPort.GetPortNames(), every.ToCommConfigs().Select(c => c.ToCommConfigKey()));
        }

        /// <summary>
        /// Repeats the scan's join: DeviceAssembly and DeviceName give the device type, CommConfigs
        /// decide which communication settings the module accepts, and the VER reply gives the
        /// module name.
        /// </summary>
        [Fact]
        public void ScanJoinsTheModuleSettingToAPortAndItsVerReply()
        {
            ModuleUpgradeSetting module = LoadModuleSettingCopy();
            // FirstOrDefault gives null when no type has that name, and CreateInstance then
            // throws, failing the test.
            Type type = Assembly.Load(module.DeviceAssembly).GetTypes().Where((t) => t.Name == module.DeviceName).FirstOrDefault();
            Assert.IsType<UpgradeDevice>(Activator.CreateInstance(type));

            int baudRate = LoadCommunicationSettings(Path.Combine(Root, "Settings/CommunicationSettings.xml")).Single().BaudRate;
            // The lambda reads module.CommConfigs on each call, so the edits below change later
            // results; a setting is accepted when any of the module's configs matches its single
            // port config.
            Func<CommunicationSetting, bool> accepted = (comm) => module.CommConfigs.Any((c) => c.IsMatch(comm.ToCommConfigs().Single()));
            Assert.True(accepted(new CommunicationSetting { BaudRate = baudRate, PortNames = "COM7" }));
            // A USB setting on the same rate passes the shipped serial config; the reverse,
            // further down, does not.
            Assert.True(accepted(new CommunicationSetting { CommType = CommunicationType.USB, BaudRate = baudRate, PortNames = "COM7" }));
            Assert.False(accepted(new CommunicationSetting { BaudRate = 9600, PortNames = "COM7" }));
            ((SerialPortConfig)module.CommConfigs[0]).SPName = "COM8";
            // Once the module's config names COM8, a setting on COM7 no longer matches.
            Assert.False(accepted(new CommunicationSetting { BaudRate = baudRate, PortNames = "COM7" }));
            // A setting's USB config does not accept a plain serial port.
            module.CommConfigs[0] = new USBConfig { BaudRate = baudRate };
            Assert.False(accepted(new CommunicationSetting { BaudRate = baudRate, PortNames = "COM7" }));

            // Parse keeps the module part before the comma of a "module,version" VER reply; an
            // empty reply or an ERR line gives an empty string.
            Assert.Equal(module.Name, DeviceVerTypeToModule.Parse("ConST602,1.0.0"));
            Assert.Equal(string.Empty, DeviceVerTypeToModule.Parse(string.Empty));
            Assert.Equal(string.Empty, DeviceVerTypeToModule.Parse("ERR unknown"));
        }

        /// <summary>
        /// Clone must copy deeply: changing the clone's Priority or a file name leaves the original
        /// as loaded, while SettingPath is carried over.
        /// </summary>
        [Fact]
        public void CloneIsIndependentAndRemoteFilesAreCopiedIn()
        {
            ModuleUpgradeSetting original = LoadModuleSettingCopy();
            ModuleUpgradeSetting clone = Assert.IsType<ModuleUpgradeSetting>(original.Clone());
            clone.Priority = 7;
            clone.UpgradeFiles[0].Name = "ConST602_V2.0.0.bin";
            Assert.Equal(0, original.Priority);
            Assert.Equal("ConST602_V1.2.0.bin", original.UpgradeFiles[0].Name);
            Assert.Equal(original.SettingPath, clone.SettingPath);

            string remote = Path.Combine(Path.GetDirectoryName(original.SettingPath), "remote");
            Directory.CreateDirectory(remote);
            File.WriteAllText(Path.Combine(remote, "ConST602_V1.2.0.bin"), "firmware");
            // After switching to remote files, InitUpgradeFile copies the named file from
            // RemotePath into the setting's folder and points FilePath there, which the two
            // asserts below check by path and by content.
            original.IsLocal = false;
            original.RemotePath = remote;
            original.SetRemoteServiceEnable(!original.IsLocal);
            original.InitUpgradeFile();
            string filePath = original.UpgradeFiles[0].FilePath;
            Assert.Equal(Path.Combine(Path.GetDirectoryName(original.SettingPath), "ConST602_V1.2.0.bin"), filePath);
            Assert.Equal("firmware", File.ReadAllText(filePath));
        }
    }
}
