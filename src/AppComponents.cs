namespace BSL_Tools {
  using System;
  using System.Windows.Media;
  using System.Windows;
  using BSL_Tools.ViewModels;
  using BSL_Tools.BootstrapLoader;
  using BSL_Tools.Settings;

  /// <summary>
  /// common components and events of the application
  /// </summary>
  public static class AppComponents {
    /// <summary>
    /// delegate of event
    /// </summary>
    public delegate void ConfigurationChangedDelegate();

    /// <summary>
    /// event for configuration change
    /// </summary>
    public static ConfigurationChangedDelegate ConfigurationChanged;

    /// <summary>
    /// delegate of event
    /// </summary>
    public delegate void ConnectionStateChangedDelegate();

    /// <summary>
    /// event for connection state change
    /// </summary>
    public static ConnectionStateChangedDelegate ConnectionStateChanged;

    /// <summary>
    /// delegate of event
    /// </summary>
    public delegate void HexFileLoadedDelegate();

    /// <summary>
    /// event if hex file was loaded
    /// </summary>
    public static HexFileLoadedDelegate HexFileLoaded;

    /// <summary>
    /// actions for experts configuration
    /// </summary>
    public enum ExpertAction {
      /// <summary>
      /// write NAC and NAD
      /// </summary>
      WriteNacNad,

      /// <summary>
      /// refresh NAC and NAD
      /// </summary>
      RefreshNacNad
    }

    /// <summary>
    /// Delegate to exec expert actions
    /// </summary>
    /// <param name="action"></param>
    public delegate void ExecExpertActionDelegate(ExpertAction action);

    /// <summary>
    /// Delegate to exec expert actions
    /// </summary>
    public static ExecExpertActionDelegate ExecExpertAction;

    /// <summary>
    /// delegate of event
    /// </summary>
    /// <param name="pos"></param>
    public delegate void SetProgressDelegate(int pos);

    /// <summary>
    /// event for progress change
    /// </summary>
    public static SetProgressDelegate SetProgressValue;
    /// <summary>
    /// delegate of event
    /// </summary>
    public delegate void MessageCollectionChangedDelegate();

    /// <summary>
    /// event for message collection change
    /// </summary>
    public static MessageCollectionChangedDelegate MessageCollectionChanged;

    /// <summary>
    /// Gets ViewModel with all common data
    /// </summary>
    public static CommonDataViewModel CommonDataViewModel { get; private set; }

    /// <summary>
    /// color text string
    /// </summary>
    public static Color MessageColorText = Colors.Black;

    /// <summary>
    /// color info string
    /// </summary>
    public static Color MessageColorInfo = Colors.Blue;

    /// <summary>
    /// comment error string
    /// </summary>
    public static Color MessageColorError = Colors.Red;

    /// <summary>
    /// comment color string
    /// </summary>
    public static Color MessageColorComment = Colors.DarkSlateGray;

    /// <summary>
    /// Gets or sets the BSL configuration
    /// </summary>
    public static BslConfiguration BslConfiguration { get; set; }

    /// <summary>
    /// Gets or sets the BSL interface
    /// </summary>
    public static BslInterface BslInterface { get; set; }

    /// <summary>
    /// Settings from XML-file
    /// </summary>
    public static XmlSettings XmlSettings { get; set; }


    /// <summary>
    /// Initializes the <see cref="AppComponents"/> class
    /// </summary>
    static AppComponents() {
      try {
        CommonDataViewModel = new CommonDataViewModel();
        BslInterface = new BslInterface();
        BslInterface.Verbose = false;
        BslConfiguration = new BslConfiguration();
      } catch (Exception e) {
        MessageBox.Show(e.Message, "BSL Tool Critical initialization error\n", MessageBoxButton.OK, MessageBoxImage.Hand);
        throw;
      }
    }
  }
}
