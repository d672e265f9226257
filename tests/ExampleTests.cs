/*
 * Runs BslExample in its own dotnet process for each mode, on a file of 0x400 bytes at Nvm +
 * 0xF000, expecting exit code 0 and successful Download and Run lines.
 */
using System.IO;
using BSL_Tools.Settings;
using Xunit;

namespace BSL_Tools.Tests
{
    public class ExampleTests
    {
        [Theory]
        [InlineData(ConnectionMode.NormalLIN)]
        [InlineData(ConnectionMode.FastLIN)]
        [InlineData(ConnectionMode.FastLINOnly)]
        [InlineData(ConnectionMode.UART)]
        public void ExampleRunsEveryStepOfTheMode(ConnectionMode mode)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            Assert.True(new HexFile { Name = Path.Combine(dir, "app.hex") }.Save(BslHost.NvmStart + 0xF000, BslHost.Pattern(0x400, 3)));

            string output;
            Assert.Equal(0, LoaderRunner.RunProgram("BslExample.dll", dir, out output, "app.hex", BslHost.Target, mode.ToString()));
            Assert.Contains("Download   Success True, LastErrorCode 0x55", output);
            Assert.Contains("Run        Success True, LastErrorCode 0x55", output);
            // The program skips Verify and ReadOut in NormalLIN, so app.readout.hex must exist
            // only in the other modes.
            Assert.Equal(mode != ConnectionMode.NormalLIN, File.Exists(Path.Combine(dir, "app.readout.hex")));
        }
    }
}
