using System;
using System.IO;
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

        static BslHost()
        {
            SettingsTests.Printed(AppContext.BaseDirectory, () => AppComponents.XmlSettings = new XmlSettings(false));
            AppComponents.SetProgressValue = p => Assert.InRange(p, 0, 100);
        }

        public static BslInterface Connect(ConnectionMode mode)
        {
            BslInterface bsl = AppComponents.BslInterface;
            bsl.Disconnect();
            AppComponents.CommonDataViewModel.ExpertMode = false;
            AppComponents.CommonDataViewModel.DebugMode = false;
            AppComponents.BslConfiguration.TargetName = Target;
            AppComponents.BslConfiguration.ConnectionMode = mode;
            AppComponents.BslConfiguration.Baudrate = mode == ConnectionMode.NormalLIN ? 19200 : 115200;
            Assert.True(bsl.Connect(0x7F, 0), "connect in " + mode);
            return bsl;
        }

        /// <summary>Writes data at address to a hex file and loads it as the host does.</summary>
        public static HexFile LoadHex(uint address, byte[] data)
        {
            HexFile hex = AppComponents.CommonDataViewModel.HexFile;
            hex.Name = Path.Combine(Directory.CreateTempSubdirectory().FullName, "target.hex");
            Assert.True(new HexFile { Name = hex.Name }.Save(address, data));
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
            LoadHex(start, data);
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
