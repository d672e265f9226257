using System.Diagnostics;
using System.IO;
using Xunit;

namespace BSL_Tools.Tests
{
    /// <summary>Runs the built XMCLoader the way a user starts it.</summary>
    public static class LoaderRunner
    {
        public static int Run(string workDir, out string output, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "XMCLoader.dll"));
            foreach (string a in args) psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi))
            {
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
}
