/*
 * Tests XmcCommander against an attached BSL stick. Each test first disconnects the shared
 * BslInterface so the stick is free to open. The programming test starts the bootloader, reopens
 * the device under the updater PID, erases and writes two pages, and compares their CRCs with the
 * erased CRC.
 */
using System.Linq;
using Xunit;

namespace BSL_Tools.Tests
{
    public class XmcCommanderTests
    {
        const uint Start = XmcCommander.FLASH_START;
        const ushort UpdaterPid = 0x0081;

        [Fact]
        public void ProgramWritesEachPageAtItsAddress()
        {
            AppComponents.BslInterface.Disconnect();
            var xc = new XmcCommander { PID = XmcCommander.BslStickPid };
            Assert.True(xc.Open(1));
            Assert.True(xc.StartBootloader());
            xc.Close();
            // After StartBootloader the device is expected to answer under the updater PID, so it
            // is closed and reopened with that ID.
            xc.PID = UpdaterPid;
            Assert.True(xc.Open(0));
            try
            {
                uint erased, first, second;
                Assert.True(xc.Erase(Start, 0x4000));
                Assert.True(xc.ProgramCrc(Start, Start + 0xFF, out erased));
                // The first page is written as zeros and the second with a pattern; the first
                // page's CRC is expected to equal the erased one, while the second must differ.
                Assert.True(xc.Program(Start, new byte[256].Concat(BslHost.Pattern(256, 1)).ToArray()));
                Assert.True(xc.ProgramCrc(Start, Start + 0xFF, out first));
                Assert.True(xc.ProgramCrc(Start + 0x100, Start + 0x1FF, out second));
                Assert.Equal(erased, first);
                Assert.NotEqual(erased, second);
            }
            finally
            {
                // Resetting in finally takes the device out of the bootloader even when an
                // assertion fails.
                xc.ExecuteReset();
                xc.Close();
            }
        }

        [Fact]
        public void UartScheduleIsFinishedAfterItsFramesAreAdded()
        {
            AppComponents.BslInterface.Disconnect();
            var xc = new XmcCommander { PID = XmcCommander.BslStickPid };
            Assert.True(xc.Open(1));
            Assert.True(xc.InitUartSchedule(2));
            Assert.True(xc.AddUartFrames(0, new byte[6]));
            // A schedule is set up with InitUartSchedule, filled by AddUartFrames and closed by
            // FinishUartSchedule before the device is closed.
            xc.FinishUartSchedule();
            Assert.True(xc.Close());
        }
    }
}
