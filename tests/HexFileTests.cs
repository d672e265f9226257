/*
 * Checks how HexFile places a loaded file in the NVM image and refuses addresses outside RAM and
 * NVM, and that NvmContent reads across sectors. Load saves the data with one HexFile and loads it
 * into another with placeholder 0xFF. It leaves the Load result unasserted, so that refused files
 * can be checked.
 */
using System.IO;
using Xunit;

namespace BSL_Tools.Tests
{
    public class HexFileTests
    {
        static HexFile Load(uint address, byte[] data)
        {
            BslHost.SelectTarget();
            var hex = new HexFile { Name = Path.Combine(Directory.CreateTempSubdirectory().FullName, "f.hex"), PlaceHolder = 0xFF };
            Assert.True(new HexFile { Name = hex.Name }.Save(address, data));
            hex.Load();
            return hex;
        }

        [Fact]
        public void NvmImageReachesTheNvmEndWithNacAndNad()
        {
            HexFile hex = Load(BslHost.NvmStart + 0x110, new byte[] { 1, 2, 3 });

            Assert.True(hex.IsLoaded);
            // The lowest address is rounded down from 0x110 to 0x100. The image runs to the NVM
            // end at 0xFFFF, with 0xFF in the gaps.
            Assert.Equal(BslHost.NvmStart + 0x100, hex.LowestAddress);
            Assert.Equal(BslHost.NvmStart + 0xFFFF, hex.HighestAddress);
            Assert.Equal(new byte[] { 0xFF, 1, 2, 3, 0xFF }, hex.GetData(BslHost.NvmStart + 0x10F, 5));
            // The last four bytes hold 0x7F and its complement 0x80 twice, though the file
            // contained none of them.
            Assert.Equal(new byte[] { 0x7F, 0x80, 0x7F, 0x80 }, hex.GetData(BslHost.NvmStart + 0xFFFC, 4));
            Assert.Equal(NvmContent.NvmState.Used, hex.GetPageState(BslHost.NvmStart + 0x100));
            Assert.Equal(NvmContent.NvmState.Unused, hex.GetPageState(BslHost.NvmStart + 0x8000));

            hex.Type = HexFile.ContentType.NvmContent;
            Assert.False(hex.IsLoaded);
            Assert.Null(hex.GetData(BslHost.NvmStart + 0x110, 3));
        }

        [Fact]
        public void NvmImageReadsAcrossSectorsLargerThanOneChunk()
        {
            var nvm = new NvmContent();
            // 2 × 256 × 128 = 0x10000, the length that is written and read in one call.
            nvm.Allocate(0x10000000, 2, 256, 128, 0xFF);
            byte[] data = BslHost.Pattern(0x10000, 5);
            Assert.True(nvm.Write(0x10000000, data));
            Assert.Equal(data, nvm.Read(0x10000000, 0x10000));
        }

        [Fact]
        public void FileOutsideRamAndNvmIsRefused()
        {
            HexFile hex = Load(0x20000000, new byte[16]);

            Assert.False(hex.IsLoaded);
            Assert.Equal("invalid address range (outside of RAM and NVM)", hex.LastErrorText);
        }
    }
}
