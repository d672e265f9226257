/*
 * Example host of the BSL_Tools library. It does the host's part (settings, target, connection
 * mode, baud rate, progress hook, hex file) and then drives BslInterface through connect, erase,
 * download, verify and read out (where the mode offers them), run and disconnect, printing each
 * step's Success and LastErrorCode. It exits 1 when a step fails.
 *
 *   dotnet BslExample.dll firmware.hex Generic32-64K UART
 */
using System;
using System.IO;
using BSL_Tools;
using BSL_Tools.BootstrapLoader;
using BSL_Tools.Settings;

namespace BslExample
{
    static class Program
    {
        static int Main(string[] args)
        {
            ConnectionMode mode;
            if (args.Length != 3 || !Enum.TryParse(args[2], out mode))
            {
                Console.WriteLine("usage: BslExample <hex file> <target name> <NormalLIN|FastLIN|FastLINOnly|UART>");
                return 2;
            }
            string hexFile = Path.GetFullPath(args[0]);

            // the settings are read from the Settings folder beside the program
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            AppComponents.XmlSettings = new XmlSettings(false);
            BslConfiguration config = AppComponents.BslConfiguration;
            config.TargetName = args[1];
            config.ConnectionMode = mode;
            config.Baudrate = mode == ConnectionMode.NormalLIN ? 19200 : 115200;
            AppComponents.SetProgressValue = percent => { };

            HexFile hex = AppComponents.CommonDataViewModel.HexFile;
            hex.Name = hexFile;
            if (!hex.Load())
            {
                Console.WriteLine("cannot load " + hexFile + ": " + hex.LastErrorText);
                return 1;
            }

            BslInterface bsl = AppComponents.BslInterface;
            bool linOnly = mode == ConnectionMode.NormalLIN;
            if (!Step("Connect", () => bsl.Connect(config.Nad, (byte)config.VsFunction)))
                return 1;
            bool ok = Step("Erase", bsl.Erase);
            ok &= Step("Download", bsl.Download);
            if (!linOnly)
            {
                ok &= Step("Verify", bsl.Verify);
                ok &= Step("ReadOut", () => bsl.ReadOut(Path.ChangeExtension(hexFile, ".readout.hex"), hex.LowestAddress, hex.HighestAddress));
            }
            ok &= Step("Run", () => bsl.Run(true));
            bool disconnected = bsl.Disconnect();
            Console.WriteLine("{0,-10} {1}", "Disconnect", disconnected);
            return ok && disconnected ? 0 : 1;
        }

        static bool Step(string name, Action action)
        {
            action();
            BslInterface bsl = AppComponents.BslInterface;
            Console.WriteLine("{0,-10} Success {1}, LastErrorCode 0x{2:X2}", name, bsl.Success, bsl.LastErrorCode);
            return bsl.Success;
        }
    }
}
