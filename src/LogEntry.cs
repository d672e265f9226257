/*
 * Holds one log line as a header part and a body part, each with its own string and WPF brush
 * colour.
 */
namespace BSL_Tools
{
  using System.Windows;
  using System.Windows.Media;

  public class LogEntry
  {
    public class MyText
    {
      public string Content { get; set; }

      public SolidColorBrush Foreground { get; set; }
    }

    public MyText header { get; set; } = new MyText();

    public MyText text { get; set; } = new MyText();
  }
}
