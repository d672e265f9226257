/*
 * Covers the data paths of BslInterface: download across gaps, verify against the loaded file,
 * read out to an array or a hex file, block write, TP100 pages, and NAC/NAD programming through
 * BslUart on a directly opened XmcCommander. Results are read back over UART with BslHost.ReadNvm.
 * The hex file, the messages and the connection are shared through AppComponents, so each test
 * sets up its own state.
 */
using System;
using System.IO;
using System.Linq;
using BSL_Tools.BootstrapLoader;
using BSL_Tools.Settings;
using Xunit;

namespace BSL_Tools.Tests
{
    public class BslTransferTests
    {
        const uint Nvm = BslHost.NvmStart;

        [Theory]
        [InlineData(ConnectionMode.UART)]
        [InlineData(ConnectionMode.FastLIN)]
        [InlineData(ConnectionMode.FastLINOnly)]
        public void UartDownloadStreamsBlocksAcrossGaps(ConnectionMode mode)
        {
            BslInterface bsl = BslHost.Connect(mode);
            bsl.Erase();
            // 30 pages in a row (a block of 28 and its continuation), a gap, then 2 pages
            byte[] image = BslHost.Pattern(0x1400, 9);
            // The expected image is set to 0xFF over 0xF00..0x12FF, which the erased gap keeps.
            // The file holds 0xF00 bytes at the NVM start and 0x100 bytes from 0x1300, which are
            // 30 and 2 pages of 0x80 bytes.
            for (int i = 0xF00; i < 0x1300; i++)
                image[i] = 0xFF;
            BslHost.LoadHex((Nvm, image.Take(0xF00).ToArray()), (Nvm + 0x1300, image.Skip(0x1300).ToArray()));

            bsl.Download();
            Assert.True(bsl.Success);
            Assert.Equal(0x55, bsl.LastErrorCode);
            Assert.Equal(image, BslHost.ReadNvm(Nvm, Nvm + 0x13FF));
        }

        [Fact]
        public void VerifyComparesTheNvmWithTheHexFile()
        {
            // Fill leaves its own file loaded, so the first Verify compares matching data.
            BslHost.Fill(Nvm + 0x800, Nvm + 0x8FF, 11);
            BslInterface bsl = BslHost.Connect(ConnectionMode.UART);
            bsl.Verify();
            Assert.True(bsl.Success);

            byte[] other = BslHost.Pattern(0x100, 11);
            // Flipping one bit at offset 0x85 puts the mismatch at 0x11000800 + 0x85 = 0x11000885.
            // The message must name that address, and the code must be 0xC0.
            other[0x85] ^= 0x01;
            BslHost.LoadHex((Nvm + 0x800, other));
            int messages = AppComponents.CommonDataViewModel.ApplicationMessages.Count;
            bsl.Verify();
            Assert.False(bsl.Success);
            Assert.Equal(0xC0, bsl.LastErrorCode);
            Assert.Contains(AppComponents.CommonDataViewModel.ApplicationMessages.Skip(messages), m => m.ToString().Contains("verify error at 0x11000885"));
        }

        [Fact]
        public void VerifyWithoutALoadedHexFileFails()
        {
            BslInterface bsl = BslHost.Connect(ConnectionMode.UART);
            HexFile loaded = AppComponents.CommonDataViewModel.HexFile;
            try
            {
                // A null file and a never-loaded file must each fail Verify and leave IsExecuting
                // false. The finally block restores the earlier file for the tests that follow.
                foreach (HexFile none in new[] { null, new HexFile() })
                {
                    AppComponents.CommonDataViewModel.HexFile = none;
                    bsl.Verify();
                    Assert.False(bsl.Success);
                    Assert.False(bsl.IsExecuting);
                }
            }
            finally
            {
                AppComponents.CommonDataViewModel.HexFile = loaded;
            }
        }

        [Fact]
        public void ReadOutHandsBackOrSavesTheNvm()
        {
            byte[] data = BslHost.Fill(Nvm + 0x1000, Nvm + 0x157F, 13);
            BslInterface bsl = BslHost.Connect(ConnectionMode.UART);

            byte[] read;
            bsl.ReadOut(Nvm + 0x1000, Nvm + 0x157F, out read);
            Assert.True(bsl.Success);
            Assert.Equal(data, read);
            // The end address need not close a page: 0x1000..0x10C7 returns exactly 0xC8 = 200
            // bytes.
            bsl.ReadOut(Nvm + 0x1000, Nvm + 0x10C7, out read);
            Assert.Equal(data.Take(0xC8), read);

            string name = Path.Combine(Directory.CreateTempSubdirectory().FullName, "readout.hex");
            bsl.ReadOut(name, Nvm + 0x1000, Nvm + 0x157F);
            Assert.True(bsl.Success);
            // Loading the saved file as NvmContent with placeholder 0xFF must give back the 0x580
            // bytes, starting at its lowest address.
            var saved = new HexFile { Name = name, Type = HexFile.ContentType.NvmContent, PlaceHolder = 0xFF };
            Assert.True(saved.Load(), saved.LastErrorText);
            Assert.Equal(Nvm + 0x1000, saved.LowestAddress);
            Assert.Equal(data, saved.GetData(Nvm + 0x1000, 0x580));

            // The "missing" directory is never created, so saving there must fail.
            bsl.ReadOut(Path.Combine(Path.GetDirectoryName(name), "missing", "readout.hex"), Nvm + 0x1000, Nvm + 0x107F);
            Assert.False(bsl.Success);
        }

        [Fact]
        public void ReadOutRefusesRangesOutsideTheNvmOrUnaligned()
        {
            BslInterface bsl = BslHost.Connect(ConnectionMode.UART);
            byte[] read = new byte[0];
            // Nvm + 0xFF80..0x1007F runs past the NVM end. read starts as an empty array, so the
            // null check shows that the method cleared it.
            string printed = SettingsTests.Printed(AppContext.BaseDirectory, () => bsl.ReadOut(Nvm + 0xFF80, Nvm + 0x1007F, out read));
            Assert.Contains("Invalid range", printed);
            Assert.Null(read);
            Assert.False(bsl.Success);

            // This range is 0x80 bytes long but starts at 0x40, which is not on a 0x80 boundary.
            printed = SettingsTests.Printed(AppContext.BaseDirectory, () => bsl.ReadOut(Nvm + 0x40, Nvm + 0xBF, out read));
            Assert.Contains("Invalid range", printed);
            Assert.False(bsl.Success);
        }

        [Theory]
        [InlineData(ConnectionMode.NormalLIN)]
        [InlineData(ConnectionMode.UART)]
        public void WriteProgramsEachBlockOfTheRange(ConnectionMode mode)
        {
            // The seed follows the mode, so the two runs write different bytes at the same address
            // and neither can pass on the other's data.
            byte[] blocks = BslHost.Pattern(256, (int)mode + 20);
            BslInterface bsl = BslHost.Connect(mode);
            bsl.Write(Nvm + 0x3000, Nvm + 0x30FF, blocks);
            Assert.True(bsl.Success);
            Assert.Equal(blocks, BslHost.ReadNvm(Nvm + 0x3000, Nvm + 0x30FF));
        }

        [Fact]
        public void WriteThatFailsReleasesTheInterface()
        {
            BslInterface bsl = BslHost.Connect(ConnectionMode.NormalLIN);
            // The 128 bytes from 0x3040 start off a 0x80 boundary. The write must fail and still
            // clear IsExecuting.
            bsl.Write(Nvm + 0x3040, Nvm + 0x30BF, BslHost.Pattern(128, 1));
            Assert.False(bsl.Success);
            Assert.False(bsl.IsExecuting);
        }

        [Fact]
        public void Tp100PageReadsBackWhatWasWritten()
        {
            byte[] page = BslHost.Pattern(100, 17);
            BslInterface bsl = BslHost.Connect(ConnectionMode.UART);
            bsl.WriteTp100Page(3, page);
            Assert.True(bsl.Success, "write");

            byte[] read;
            bsl.ReadTp100Page(3, out read);
            Assert.True(bsl.Success, "read");
            // Only the first 100 bytes are compared, because read may be longer.
            Assert.Equal(page, read.Take(100));
        }

        [Fact]
        public void ProgramNacNadWritesTheLastFourBytesOfTheNvm()
        {
            BslHost.Connect(ConnectionMode.UART);
            var xc = new XmcCommander { PID = XmcCommander.BslStickPid };
            // The stick is opened directly and closed again before ReadNvm connects through
            // BslInterface.
            Assert.True(xc.Open(1));
            Assert.True(new BslUart(xc).ProgramNacNad(0x12, 0x34));
            xc.Close();

            byte[] last = BslHost.ReadNvm(Nvm + 0xFF80, Nvm + 0xFFFF);
            // Skip(124) keeps the last four of the 128 bytes. Each value is followed by its
            // complement: 0x12 with 0xED, and 0x34 with 0xCB.
            Assert.Equal(new byte[] { 0x12, 0xED, 0x34, 0xCB }, last.Skip(124));
        }
    }
}
