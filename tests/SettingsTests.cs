/*
 * Tests the settings layer: loading the shipped XML settings, refusing a copy that breaks its
 * schema, choosing a target by name in BslConfiguration, round-tripping configuration files and
 * parsing version XML. Printed switches the current folder and captures console output, so code
 * that reads the Settings folder relative to that folder and reports by printing can be run and
 * checked. The target-selection and round-trip tests share AppComponents.BslConfiguration, and the
 * first of them also replaces AppComponents.XmlSettings, so their state carries from one to the
 * other.
 */
using System;
using System.IO;
using System.Linq;
using BSL_Tools.Settings;
using Xunit;

namespace BSL_Tools.Tests
{
    public class SettingsTests
    {
        /// <summary>Runs action with the current folder at dir and returns what it printed.</summary>
        internal static string Printed(string dir, Action action)
        {
            // The working folder and Console.Out belong to the whole process, so both are saved
            // first and restored in the finally block even if action throws; otherwise later tests
            // would run in the wrong folder or print into this test's writer.
            string cwd = Directory.GetCurrentDirectory();
            TextWriter stdout = Console.Out;
            var sw = new StringWriter();
            // The tests pass the folder that holds the Settings subfolder, so it has to be current
            // while action runs.
            Directory.SetCurrentDirectory(dir);
            Console.SetOut(sw);
            try { action(); }
            finally
            {
                Console.SetOut(stdout);
                Directory.SetCurrentDirectory(cwd);
            }
            // The captured text is read only after the originals are restored.
            return sw.ToString();
        }

        [Fact]
        public void ShippedSettingsLoadLinksTargetsAndProtocols()
        {
            XmlSettings settings = null;
            // Running inside Printed keeps the constructor's console messages out of the test
            // output; the lambda stores the new instance in the captured variable.
            Printed(AppContext.BaseDirectory, () => settings = new XmlSettings(false));

            Assert.Single(settings.WebLinks);
            Assert.Contains(settings.Targets, t => t.Name == "Generic32-64K" && t.NVM == "0x10000" && !t.Is8Bit);
            Assert.Contains(settings.Targets, t => t.Is8Bit);
            // Protocols keep their listed order, so index 3 is the UART entry whose bauds are
            // checked next.
            Assert.Equal(new[] { "NormalLIN", "FastLIN", "FastLINOnly", "UART" }, settings.Protocols.Select(p => p.Typ));
            Assert.Equal(new[] { "9600", "19200", "115200" }, settings.Protocols[3].Bauds.Select(b => b.val));
        }

        [Fact]
        public void SettingsThatBreakTheSchemaAreRefused()
        {
            // A fresh temp folder gets a Settings subfolder holding the shipped schema and a copy
            // of the shipped XML in which every MC8BIT="1" becomes "yes", a value the schema is
            // expected to reject.
            string dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "Settings"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Settings", "TargetConfiguration.xsd"), Path.Combine(dir, "Settings", "TargetConfiguration.xsd"));
            string xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Settings", "TargetConfiguration.xml"));
            File.WriteAllText(Path.Combine(dir, "Settings", "TargetConfiguration.xml"), xml.Replace("MC8BIT=\"1\"", "MC8BIT=\"yes\""));

            XmlSettings settings = null;
            string printed = Printed(dir, () => settings = new XmlSettings(false));

            Assert.Contains("XML validation failed", printed);
            Assert.Contains("MC8BIT", printed);
            // The constructor doesn't throw on a validation failure; Targets and Protocols are
            // expected to stay null instead of holding partly loaded data.
            Assert.Null(settings.Targets);
            Assert.Null(settings.Protocols);
        }

        [Fact]
        public void TargetNameSelectsTheTargetOrFallsBackToTheFirst()
        {
            // Replaces the shared settings so BslConfiguration looks targets up in the shipped
            // file.
            Printed(AppContext.BaseDirectory, () => AppComponents.XmlSettings = new XmlSettings(false));
            BslConfiguration config = AppComponents.BslConfiguration;

            // Setting a known name pulls every target value with it: sizes, 8-bit flag, protocol
            // V1, protection and passphrase, with both start addresses 0 for this target.
            config.TargetName = "Generic8-16K";
            Assert.Equal("Generic8-16K", config.TargetName);
            Assert.Equal(0x4000u, config.NvmSize);
            Assert.Equal(0x400u, config.RamSize);
            Assert.True(config.Is8Bit);
            Assert.False(config.IsFast);
            Assert.Equal(BslProtocol.V1, config.Protocol);
            Assert.Equal(1u, config.Protection);
            Assert.Equal("0x42", config.Passphrase);
            Assert.Equal(0u, config.NvmStart);
            Assert.Equal(0u, config.RamStart);

            // An unknown name doesn't keep the previous target; it falls back to the first listed
            // one, Generic32-64K, whose NVM starts at 0x11000000.
            config.TargetName = "no such target";
            Assert.Equal("Generic32-64K", config.TargetName);
            Assert.Equal(0x10000u, config.NvmSize);
            Assert.False(config.Is8Bit);
            Assert.True(config.IsFast);
            Assert.Equal(BslProtocol.V2, config.Protocol);
            Assert.Equal(0x11000000u, config.NvmStart);
            Assert.Equal(0x18000000u, config.RamStart);
            // The end address is inclusive: 0x11000000 + 0x10000 - 1 = 0x1100FFFF is the last NVM
            // byte, while 0x11010000 is one byte past it.
            Assert.True(config.IsInNvm(0x11000000, 0x1100FFFF));
            Assert.False(config.IsInNvm(0x11000000, 0x11010000));
        }

        [Fact]
        public void ConfigurationFilesRoundTrip()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string first = Path.Combine(dir, "first.xml"), second = Path.Combine(dir, "second.xml"), third = Path.Combine(dir, "third.xml");
            // VS_Pin="2" is expected to read back as PnVsFunction.Reset, and Expert="True" as
            // ExpertMode.
            File.WriteAllText(first, "<?xml version=\"1.0\"?><BslConfiguration>" +
                "<Connection Mode=\"UART\" Baudrate=\"115200\" Voltage=\"3.3V\" VS_Pin=\"2\" />" +
                "<Target Name=\"Generic32-32K\" NVMSize=\"0x08000\" RAMSize=\"0x00800\" />" +
                "<Configuration Expert=\"True\" /></BslConfiguration>");
            BslConfiguration config = AppComponents.BslConfiguration;

            config.ReadConfiguration(first);
            // Opening with FileShare.None succeeds only if ReadConfiguration has released the
            // file.
            File.Open(first, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            Assert.Equal(ConnectionMode.UART, config.ConnectionMode);
            Assert.Equal(115200, config.Baudrate);
            Assert.Equal(PnVsFunction.Reset, config.VsFunction);
            Assert.Equal("Generic32-32K", config.TargetName);
            Assert.Equal(0x8000u, config.NvmSize);
            Assert.Equal(0x800u, config.RamSize);
            Assert.True(config.ExpertMode);

            // Write, overwrite the checked fields with other values, read back and write again:
            // second and third match only if the written form restores the same state, and the
            // Voltage attribute from the first file has to be written out as well.
            config.WriteConfiguration(second);
            config.ConnectionMode = ConnectionMode.NormalLIN;
            config.Baudrate = 9600;
            config.VsFunction = PnVsFunction.Off;
            config.NvmSize = config.RamSize = 0;
            config.ExpertMode = false;
            config.ReadConfiguration(second);
            config.WriteConfiguration(third);

            Assert.Contains("Voltage=\"3.3V\"", File.ReadAllText(second));
            Assert.Equal(File.ReadAllText(second), File.ReadAllText(third));
            Assert.Equal(ConnectionMode.UART, config.ConnectionMode);
            Assert.Equal(PnVsFunction.Reset, config.VsFunction);
            Assert.Equal(0x8000u, config.NvmSize);
            Assert.True(config.ExpertMode);
        }

        [Fact]
        public void VersionInfoParsesParameters()
        {
            var info = new VersionInfo();
            string xml = "<?xml version=\"1.0\"?><Versions>" +
                "<Parameter ID=\"Tool\" Name=\"BSL Tool\" Version=\"1.02 build 345.6\" Date=\"2015-01-23\" />" +
                "<Parameter ID=\"Firmware\" Name=\"Stick\" Version=\"2.1\" Date=\"not a date\" /></Versions>";

            // Load takes the XML text and a WPF Window and returns whether it succeeded.
            Assert.True(info.Load(xml, new System.Windows.Window()));
            VersionEntry tool = info.Versions[0];
            Assert.Equal(("Tool", "BSL Tool", 1, 2, 345, 6), (tool.id, tool.name, tool.v_major, tool.v_minor, tool.v_sub1, tool.v_sub2));
            // "1.02 build 345.6" splits into 1, 2, 345 and 6; the build text pads the minor and
            // the last part to two digits, so 6 becomes "06".
            Assert.Equal("1.02 build 345.06", tool.vtextBuild);
            Assert.Equal(new DateTime(2015, 1, 23), tool.date);
            // "2.1" gives minor 1 shown as "01" and no build numbers, hence "2.01 build 0"; the
            // unparsable Date leaves DateTime.MinValue without failing the load.
            Assert.Equal("2.01 build 0", info.Versions[1].vtextBuild);
            Assert.Equal(DateTime.MinValue, info.Versions[1].date);
        }

        [Theory]
        [InlineData("<Versions><Parameter ID=\"a\" Name=\"b\" Version=\"1.0\" Date=\"\" /></Versions>")]
        [InlineData("<?xml version=\"1.0\"?><html><body>not found</body></html>")]
        public void VersionInfoRefusesContentThatIsNoVersionXml(string content)
        {
            bool loaded = true;
            string printed = Printed(AppContext.BaseDirectory, () => loaded = new VersionInfo().Load(content, new System.Windows.Window()));

            Assert.False(loaded);
            Assert.Contains("contains no valid version information", printed);
        }
    }
}
