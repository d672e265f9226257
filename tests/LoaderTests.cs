/*
 * Runs built programs as separate dotnet processes and checks their output, exit codes and log.
 * LoaderRunner starts a .dll from the test output folder in a given working directory and returns
 * the exit code, with standard output followed by standard error. LoaderArgumentTests covers help
 * and argument errors. LoaderUpdateTests builds a firmware package or hex file in its own
 * directory, then checks the update's output and the status.log written there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace BSL_Tools.Tests
{
    /// <summary>Runs a built program (XMCLoader unless named) the way a user starts it.</summary>
    public static class LoaderRunner
    {
        public static int Run(string workDir, out string output, params string[] args)
        {
            return RunProgram("XMCLoader.dll", workDir, out output, args);
        }

        public static int RunProgram(string program, string workDir, out string output, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, program));
            foreach (string a in args) psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi))
            {
                // Standard error is read asynchronously while standard output is read, so a full
                // pipe on either stream cannot stall the child.
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }

    public class LoaderArgumentTests
    {
        [Fact]
        public void HelpAndArgumentErrorsEndWithTheirExitCodes()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string output;

            // No arguments gives the usage text and exit code 2. The other expected codes are 1
            // for -?, 2 for an unknown option, 10 for a missing firmware file, 11 for -POS, and 13
            // for -Q with -NOZIP but no -FW.
            Assert.Equal(2, LoaderRunner.Run(dir, out output));
            Assert.Contains("Firmware Update Tool", output);
            Assert.Contains("Valid commands line arguments:", output);

            Assert.Equal(1, LoaderRunner.Run(dir, out output, "-?"));
            Assert.Equal(2, LoaderRunner.Run(dir, out output, "-BOGUS"));
            Assert.Contains("unknown option '-BOGUS'", output);
            Assert.Equal(10, LoaderRunner.Run(dir, out output, "-FW=" + Path.Combine(dir, "missing.dzp")));
            Assert.Equal(11, LoaderRunner.Run(dir, out output, "-POS"));
            Assert.Equal(13, LoaderRunner.Run(dir, out output, "-Q", "-NOZIP"));
            Assert.Contains("missing firmware file name", output);
        }
    }

    /// <summary>Firmware updates of the stick stand-in, each run in a process of its own.</summary>
    public class LoaderUpdateTests
    {
        /// <summary>
        /// Each byte is i × 7 + 3 truncated to a byte; for example, i = 40 gives 283, stored as 27.
        /// </summary>
        static readonly byte[] Firmware = Enumerable.Range(0, 600).Select(i => (byte)(i * 7 + 3)).ToArray();

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own directory, which
        /// also serves as the program's working directory.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        string Dzp(uint start)
        {
            string path = Path.Combine(_dir, "fw.dzp");
            using (var gz = new GZipStream(File.Create(path), CompressionLevel.Optimal))
            {
                // Five header words, each 4 bytes in the machine's byte order, precede the
                // firmware in the gzip stream. The last word is the start address.
                foreach (uint word in new uint[] { 1, 2, 3, 4, start })
                    gz.Write(BitConverter.GetBytes(word));
                gz.Write(Firmware);
            }
            return path;
        }

        string Hex(uint start)
        {
            var hf = new HexFile { Name = Path.Combine(_dir, "fw.hex") };
            Assert.True(hf.Save(start, Firmware));
            return hf.Name;
        }

        [Fact]
        public void DzpPackageIsProgrammedAndChecked()
        {
            string output;
            // With these header words the output must report version 2.3.4, and status.log must
            // record the sector erase and the programming steps.
            Assert.Equal(0, LoaderRunner.Run(_dir, out output, "-FW=" + Dzp(0x0C004000)));
            Assert.Contains("Version is                       2.3.4", output);
            Assert.DoesNotContain("ERROR", output);
            Assert.EndsWith("SUCCESS!", output.TrimEnd());
            string log = File.ReadAllText(Path.Combine(_dir, "status.log"));
            Assert.Contains("Erase sector    Write -  01 01 0C 00 40 00 00 00 40 00", log);
            Assert.Contains("Program data 5", log);
        }

        [Fact]
        public void HexFileIsProgrammedAndChecked()
        {
            string output;
            Assert.Equal(0, LoaderRunner.Run(_dir, out output, "-NOZIP", "-FW=" + Hex(0x0C004000)));
            Assert.Contains("The lowest address is            0x0C004000", output);
            Assert.DoesNotContain("ERROR", output);
            Assert.EndsWith("SUCCESS!", output.TrimEnd());
        }

        [Fact]
        public void QuietModeLeavesOutSuccess()
        {
            string output;
            Assert.Equal(0, LoaderRunner.Run(_dir, out output, "-Q", "-FW=" + Dzp(0x0C004000)));
            Assert.DoesNotContain("SUCCESS!", output);
        }

        [Fact]
        public void UpdaterIdsThatNoDeviceAnswersFail()
        {
            string output;
            // An unknown VID fails to connect and an unknown PID times out; both end with exit
            // code 20.
            Assert.Equal(20, LoaderRunner.Run(_dir, out output, "-VID=0x1234", "-FW=" + Dzp(0x0C004000)));
            Assert.Contains("ERROR: cannot connect to device", output);
            Assert.Equal(20, LoaderRunner.Run(_dir, out output, "-PID=0x1234", "-FW=" + Dzp(0x0C004000)));
            Assert.Contains("TIMEOUT: The bootloader is not available.", output);
            Assert.DoesNotContain("SUCCESS!", output);
        }

        [Fact]
        public void FirmwareOutsideTheApplicationFlashIsRefused()
        {
            string output;
            // A start of 0x0C000000 fails at erase, and a hex file at 0x0B000000 is refused. Each
            // ends with exit code 20 and no SUCCESS.
            Assert.Equal(20, LoaderRunner.Run(_dir, out output, "-FW=" + Dzp(0x0C000000)));
            Assert.Contains("ERROR: erasing error at 0x0C000000", output);
            Assert.DoesNotContain("SUCCESS!", output);

            Assert.Equal(20, LoaderRunner.Run(_dir, out output, "-NOZIP", "-FW=" + Hex(0x0B000000)));
            Assert.Contains("ERROR: wrong hex file", output);
            Assert.DoesNotContain("SUCCESS!", output);
        }
    }
}
