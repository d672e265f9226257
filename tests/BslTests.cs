/*
 * Exercises BslInterface on the device in each connection mode, mostly by filling the NVM over
 * UART with BslHost.Fill, acting in the mode under test and reading the NVM back over UART with
 * BslHost.ReadNvm. The interface, the configuration, the hex file and the message list are shared
 * through AppComponents. Every test therefore reconnects with BslHost.Connect, which disconnects
 * first and turns expert and debug mode off. After each operation the test reads Success and
 * LastErrorCode, expecting 0x55 where the operation succeeds.
 */
using System;
using System.Linq;
using BSL_Tools.BootstrapLoader;
using BSL_Tools.FrameGenerator;
using BSL_Tools.Settings;
using Xunit;

namespace BSL_Tools.Tests
{
    public class BslTests
    {
        const uint Nvm = BslHost.NvmStart;

        /// <summary>
        /// True when every byte is 0xFF, the value the erase tests expect. An empty array also
        /// counts as erased.
        /// </summary>
        static bool Erased(byte[] data) => data.All(b => b == 0xFF);

        /// <summary>Erases with the host's expert settings.</summary>
        static void ExpertErase(BslInterface bsl, EraseMode eraseMode, uint start = 0, uint end = 0)
        {
            // ExpertMode stays on after this call until the next BslHost.Connect turns it off.
            // Start and end keep their default 0 for modes given no range, such as used.
            AppComponents.CommonDataViewModel.ExpertMode = true;
            AppComponents.BslConfiguration.EraseMode = eraseMode;
            AppComponents.BslConfiguration.EraseStart = start;
            AppComponents.BslConfiguration.EraseEnd = end;
            bsl.Erase();
        }

        [Theory]
        [InlineData(ConnectionMode.NormalLIN)]
        [InlineData(ConnectionMode.FastLIN)]
        [InlineData(ConnectionMode.FastLINOnly)]
        [InlineData(ConnectionMode.UART)]
        public void ConnectEntersTheBootloader(ConnectionMode mode)
        {
            // Disconnecting first means IsReady is checked on an idle interface, whatever an
            // earlier test left connected.
            AppComponents.BslInterface.Disconnect();
            Assert.True(AppComponents.BslInterface.IsReady());

            BslInterface bsl = BslHost.Connect(mode);
            Assert.True(bsl.IsConnected);
            Assert.True(bsl.Success);
            // Every mode must report bootloader version 1.4.2 after connecting.
            Assert.Equal((1, 4, 2), (bsl.FwVersion.v_major, bsl.FwVersion.v_minor, bsl.FwVersion.v_sub1));

            Assert.True(bsl.Disconnect());
            Assert.False(bsl.IsConnected);
        }

        [Fact]
        public void UartConnectsAboveTheDefaultBaudrate()
        {
            Assert.True(BslHost.Connect(ConnectionMode.UART, 230400).IsConnected);
        }

        [Fact]
        public void UartAnswersAreCheckedWhereTheFrameAsks()
        {
            var frames = new UartFrameGenerator();
            // A single response frame whose last argument is false, with one answer byte loaded,
            // gives 0x55. Adding a second frame with that argument true, and no answer loaded for
            // it, turns the result to 0xCC.
            frames.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 1, false);
            frames.LoadFrameAnswer(0, new byte[] { 0xF7 });
            Assert.Equal(0x55, frames.CheckSubscribers());

            frames.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 1, true);
            Assert.Equal(0xCC, frames.CheckSubscribers());
        }

        [Theory]
        [InlineData(ConnectionMode.NormalLIN)]
        [InlineData(ConnectionMode.UART)]
        public void FullEraseClearsTheNvm(ConnectionMode mode)
        {
            // Fill writes 0x17FF + 1 = 0x1800 bytes from the NVM start, so the erase has data to
            // clear.
            BslHost.Fill(Nvm, Nvm + 0x17FF, 3);

            BslInterface bsl = BslHost.Connect(mode);
            bsl.Erase();
            Assert.True(bsl.Success);
            Assert.Equal(0x55, bsl.LastErrorCode);
            Assert.True(Erased(BslHost.ReadNvm(Nvm, Nvm + 0x17FF)));
        }

        [Theory]
        [InlineData(ConnectionMode.NormalLIN)]
        [InlineData(ConnectionMode.UART)]
        public void ExpertEraseClearsTheRangeOrTheUsedPagesAndNothingElse(ConnectionMode mode)
        {
            byte[] before = BslHost.Fill(Nvm, Nvm + 0x1FFF, 5);
            BslInterface bsl = BslHost.Connect(mode);
            // A range erase of 0x880..0x9FF comes first, then a used erase driven by a file of
            // 0x100 bytes at 0x1080. LoadHex changes only the loaded file; bsl stays connected in
            // the mode under test.
            ExpertErase(bsl, EraseMode.range, Nvm + 0x880, Nvm + 0x9FF);
            Assert.True(bsl.Success, "range");

            BslHost.LoadHex((Nvm + 0x1080, new byte[0x100]));
            ExpertErase(bsl, EraseMode.used);
            Assert.True(bsl.Success, "used");

            byte[] after = BslHost.ReadNvm(Nvm, Nvm + 0x1FFF);
            for (int i = 0; i < after.Length; i++)
            {
                // Offsets 0x880..0x9FF and 0x1080..0x117F must read 0xFF. Every other byte must
                // still hold the Fill pattern, so neither erase may reach beyond its range or the
                // file's bytes.
                bool erase = (i >= 0x880 && i < 0xA00) || (i >= 0x1080 && i < 0x1180);
                Assert.True(erase ? after[i] == 0xFF : after[i] == before[i], "at 0x" + i.ToString("X"));
            }
        }

        [Fact]
        public void LinDownloadPutsTheFileIntoTheNvm()
        {
            BslInterface bsl = BslHost.Connect(ConnectionMode.NormalLIN);
            bsl.Erase();
            byte[] data = BslHost.Pattern(300, 1);
            // The 300 bytes at 0x200 end at 0x32B. Reading 0x200..0x37F gives 0x180 bytes, and
            // only the first 300 are compared.
            BslHost.LoadHex((Nvm + 0x200, data));

            bsl.Download();
            Assert.True(bsl.Success);
            Assert.Equal(0x55, bsl.LastErrorCode);
            Assert.Equal(data, BslHost.ReadNvm(Nvm + 0x200, Nvm + 0x37F).Take(300));
        }

        [Theory]
        [InlineData(ConnectionMode.NormalLIN)]
        [InlineData(ConnectionMode.UART)]
        public void ProtectionAndRunAreAnswered(ConnectionMode mode)
        {
            BslInterface bsl = BslHost.Connect(mode);
            // The byte cast selects the protection-level overload; the ulong literal selects the
            // password overload.
            bsl.Protection((byte)3);
            Assert.True(bsl.Success, "protection level");
            bsl.Protection(0x7F12345678UL);
            Assert.True(bsl.Success, "password");
            bsl.Run(true);
            Assert.True(bsl.Success, "run");
            Assert.Equal(0x55, bsl.LastErrorCode);
        }

        [Fact]
        public void HexFileOutsideTheNvmIsNotDownloaded()
        {
            BslInterface bsl = BslHost.Connect(ConnectionMode.NormalLIN);
            // LoadHex asserts that the file loads, but the file lies outside the NVM. Download
            // must therefore fail and add a message.
            BslHost.LoadHex((0x18000000, BslHost.Pattern(128, 7)));
            // Counting the messages first limits the search to those this Download adds.
            int messages = AppComponents.CommonDataViewModel.ApplicationMessages.Count;

            bsl.Download();
            Assert.False(bsl.Success);
            Assert.Contains(AppComponents.CommonDataViewModel.ApplicationMessages.Skip(messages), m => m.ToString().Contains("hex file is not located in NVM"));
        }

        [Theory]
        [InlineData(ConnectionMode.NormalLIN)]
        [InlineData(ConnectionMode.UART)]
        public void TargetErrorFailsTheOperationWithItsCode(ConnectionMode mode)
        {
            BslInterface bsl = BslHost.Connect(mode);
            // The range starts one byte past the NVM's last address, Nvm + 0xFFFF. Both modes must
            // fail with LastErrorCode 0xFC.
            ExpertErase(bsl, EraseMode.range, Nvm + 0x10000, Nvm + 0x100FF);
            Assert.False(bsl.Success);
            Assert.Equal(0xFC, bsl.LastErrorCode);
        }
    }
}
