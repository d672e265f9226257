/*
 * Adds one plain and one coloured message to the shared list, saves the log file, and checks that
 * each header appears followed by spaces and its text.
 */
using System.IO;
using System.Windows.Media;
using BSL_Tools.ViewModels;
using Xunit;

namespace BSL_Tools.Tests
{
    public class LogFileTests
    {
        /// <summary>A view that adds coloured entries to the shared message list.</summary>
        class MessageView : CommonDataViewModel
        {
            public void Add(string header, string text)
            {
                // AddMessage is called through a MessageView instance but writes into the
                // AppComponents message list. Both entries therefore end up in the one saved log.
                AddMessage(AppComponents.CommonDataViewModel.ApplicationMessages, header, text, Colors.Red);
            }
        }

        [Fact]
        public void LogFileHoldsPlainAndColouredMessages()
        {
            string name = Path.Combine(Directory.CreateTempSubdirectory().FullName, "status.log");
            AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Open");
            new MessageView().Add("BSL", "coloured");

            AppComponents.CommonDataViewModel.SaveLogFile(name);
            string log = File.ReadAllText(name);
            Assert.Contains("USB             Open", log);
            Assert.Contains("BSL             coloured", log);
        }
    }
}
