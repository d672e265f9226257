/*
 * Runs bsl.Run on a worker thread with DebugMode on and steps it by setting StartNextCommand,
 * expecting the library to clear the flag as it takes each command. Six steps are expected. After
 * reconnecting, which turns DebugMode off, Run finishes without stepping.
 */
using System.Threading;
using BSL_Tools.BootstrapLoader;
using BSL_Tools.Settings;
using Xunit;

namespace BSL_Tools.Tests
{
    public class DebugModeTests
    {
        [Fact]
        public void DebugModeHoldsEachStickCommandUntilTheHostStartsIt()
        {
            ViewModels.CommonDataViewModel host = AppComponents.CommonDataViewModel;
            BslInterface bsl = BslHost.Connect(ConnectionMode.UART);
            host.DebugMode = true;
            host.StartNextCommand = false;

            var run = new Thread(() => bsl.Run(true));
            run.Start();
            int steps = 0;
            try
            {
                // If the thread has not finished after 300 ms, it is waiting before its first
                // command.
                Assert.False(run.Join(300), "ran past its first command");
                while (run.IsAlive && steps < 20)
                {
                    host.StartNextCommand = true;
                    steps++;
                    SpinWait.SpinUntil(() => !host.StartNextCommand, 2000);
                    Assert.False(host.StartNextCommand, "step " + steps + " was not taken");
                    run.Join(200);
                }
            }
            finally
            {
                // Turning DebugMode off lets the thread finish even after a failed step, and keeps
                // later tests from being held.
                host.DebugMode = false;
                run.Join(5000);
            }
            Assert.False(run.IsAlive);
            Assert.True(bsl.Success);
            // init, descriptors, data, start, schedule state and answers
            Assert.Equal(6, steps);

            bsl = BslHost.Connect(ConnectionMode.UART);
            Assert.False(host.DebugMode);
            bsl.Run(true);
            Assert.True(bsl.Success);
        }
    }
}
