using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSL_Tools.BootstrapLoader;
using BSL_Tools.Settings;
using Xunit;

namespace BSL_Tools.Tests
{
    /// <summary>
    /// Does the host program's part for BslInterface: settings, target, connection mode and baud
    /// rate, the progress hook and the hex file.
    /// </summary>
    public static class BslHost
    {
        public const string Target = "Generic32-64K";
        public const uint NvmStart = 0x11000000;
        const string EndOfFile = ":00000001FF";

        static BslHost()
        {
            SettingsTests.Printed(AppContext.BaseDirectory, () => AppComponents.XmlSettings = new XmlSettings(false));
            AppComponents.SetProgressValue = p => { };
        }

        public static void SelectTarget()
        {
            AppComponents.BslConfiguration.TargetName = Target;
        }

        /// <summary>Connects in mode at baudrate, by default the host's rate for the mode.</summary>
        public static BslInterface Connect(ConnectionMode mode, int? baudrate = null)
        {
            BslInterface bsl = AppComponents.BslInterface;
            bsl.Disconnect();
            AppComponents.CommonDataViewModel.ExpertMode = false;
            AppComponents.CommonDataViewModel.DebugMode = false;
            SelectTarget();
            AppComponents.BslConfiguration.ConnectionMode = mode;
            AppComponents.BslConfiguration.Baudrate = baudrate ?? (mode == ConnectionMode.NormalLIN ? 19200 : 115200);
            Assert.True(bsl.Connect(0x7F, 0), "connect in " + mode);
            return bsl;
        }

        /// <summary>Writes the parts to one hex file and loads it as the host does.</summary>
        public static HexFile LoadHex(params (uint Address, byte[] Data)[] parts)
        {
            SelectTarget();
            HexFile hex = AppComponents.CommonDataViewModel.HexFile;
            hex.Name = Path.Combine(Directory.CreateTempSubdirectory().FullName, "target.hex");
            var records = new List<string>();
            foreach (var part in parts)
            {
                Assert.True(new HexFile { Name = hex.Name }.Save(part.Address, part.Data));
                records.AddRange(File.ReadAllLines(hex.Name).Where(line => line != EndOfFile));
            }
            File.WriteAllLines(hex.Name, records.Append(EndOfFile));
            Assert.True(hex.Load(), hex.LastErrorText);
            return hex;
        }

        /// <summary>What the target's NVM holds, read out over UART.</summary>
        public static byte[] ReadNvm(uint start, uint end)
        {
            BslInterface bsl = Connect(ConnectionMode.UART);
            byte[] data;
            bsl.ReadOut(start, end, out data);
            Assert.True(bsl.Success, "read out");
            return data;
        }

        /// <summary>Downloads a pattern over UART so that the NVM holds data from start to end.</summary>
        public static byte[] Fill(uint start, uint end, int seed)
        {
            byte[] data = Pattern((int)(end - start + 1), seed);
            LoadHex((start, data));
            BslInterface bsl = Connect(ConnectionMode.UART);
            bsl.Download();
            Assert.True(bsl.Success, "fill");
            return data;
        }

        public static byte[] Pattern(int length, int seed)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = (byte)(i * 13 + seed);
            return data;
        }
    }
}
