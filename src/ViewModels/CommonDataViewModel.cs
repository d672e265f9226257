/*
 * Holds the settings shared through AppComponents.CommonDataViewModel, such as expert and debug
 * mode, the connection and execution flags, the output voltage, the NAD byte and the working
 * directory, together with the hex file being worked on. Log output from other classes arrives
 * through AddApplicationMessage, which writes it to the trace listeners, the message list and the
 * console.
 * AddMessage builds coloured LogEntry controls for a collection and fires the shared
 * MessageCollectionChanged hook. The OnPropertyChanged and SetField helpers give derived classes
 * INotifyPropertyChanged support, and SaveLogFile dumps the shared message list to a text file.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.IO;
using BSL_Tools.Settings;


namespace BSL_Tools.ViewModels
{
    public class CommonDataViewModel : INotifyPropertyChanged
    {
        private bool _expertMode = false;
        private byte _nad;
        public CommonDataViewModel()
        {
            // Created before anything can log; the setter is private, so the list exists for the
            // object's whole lifetime.
            ApplicationMessages = new ObservableCollection<Object>();
            HexFile = new HexFile();
            HexFile.Alignment = 128;
            HexFile.PlaceHolder = 255;
        }

        // ------------------------------------------------
        // Hex File Handling ...
        public HexFile HexFile { get; set; }

        public bool DebugMode { get; set; }

        public bool StartNextCommand { get; set; }

        private BslConfiguration.OutputVoltageType _voltage = BslConfiguration.OutputVoltageType.V50;
        public BslConfiguration.OutputVoltageType VoltageType
        {
            get
            {
                return _voltage;
            }

            set
            {
                _voltage = value;
            }
        }
        private bool _connected;
        public bool IsConnected
        {
            get
            {
                return _connected;
            }

            set
            {
                _connected = value;
               
            }
        }

        public byte NAD
        {
            get
            {
                return _nad;
            }
            set
            {
                _nad = value;
            }
        }

        private bool _executing;
        public bool IsExecuting
        {
            get
            {
                return _executing;
            }

            set
            {
                _executing = value;
            }
        }
        /// <summary>
        /// Creates or overwrites the file and writes a banner with the current local date and time,
        /// then one line per message. The messages come from the shared
        /// AppComponents.CommonDataViewModel instance, which need not be this object.
        /// </summary>
        public void SaveLogFile(string filename)
        {
            using StreamWriter sw = new StreamWriter(filename);
            sw.WriteLine("================================================================================");
            sw.WriteLine("Log file created on " + DateTime.Now.ToShortDateString() + " / " + DateTime.Now.ToShortTimeString());
            sw.WriteLine("================================================================================");

            foreach (Object s in AppComponents.CommonDataViewModel.ApplicationMessages)
            {
                sw.WriteLine(s is LogEntry l ? string.Format("{0,-16}{1}", l.header.Content, l.text.Content) : s);
            }
            sw.Close();

        }

        private string _workingDirectory = "";
        public string WorkingDirectory
        {
            get
            {
                return _workingDirectory;
            }
            set
            {
                _workingDirectory = value;
            }

        }
       
        private bool _refreshWindows;
        public bool RefreshWindows
        {
            get
            {
                return _refreshWindows;
            }

            set
            {
                _refreshWindows = value;
            }
        }

        public bool ExpertMode
        {
            get
            {
                return _expertMode;
            }
            set
            {
                _expertMode = value;
                // Each assignment is traced as YES or NO, even when the value does not change.
                System.Diagnostics.Trace.WriteLine("EXPERT " + (_expertMode ? "YES" : "NO"));

            }
        }
        public void Progress(int v)
        {
        }





        // <summary>
        // message collection for GUI
        // </summary>
        public ObservableCollection<Object> ApplicationMessages { get; private set; }
        // ------------------------------------------------
        // adds message to a message collection on screen
        protected void AddMessage(ObservableCollection<Object> collection, string header, string text, Color col)
        {
            // Header and text get brushes of the same colour; the trace copy left-aligns the
            // header in 16 columns, so "USB" is followed by 13 spaces before the text.
            LogEntry l = new LogEntry();

            l.header.Content = header;
            l.header.Foreground = new SolidColorBrush(col);
            l.text.Content = text;
            l.text.Foreground = new SolidColorBrush(col);

            string traceMessage = string.Format("{0,-16}{1}",header,text);
            System.Diagnostics.Trace.WriteLine(traceMessage);

            collection.Add(l);
            // Only the main message list fires the MessageCollectionChanged hook, compared by
            // reference, and only when a handler is attached.
            if (collection.Equals(ApplicationMessages) && AppComponents.MessageCollectionChanged != null)
            {
                AppComponents.MessageCollectionChanged();
            }


        }

        /// <summary>
        /// Writes to the trace listeners and the message list with a 16-column header and to the
        /// console as header, padded to 15 columns, then ": " and the text, e.g. "USB" then 12
        /// spaces then ": Open"; nothing is written before the message list exists.
        /// </summary>
        public void AddApplicationMessage(string header, string text, Color col)
        {
            if (ApplicationMessages != null)
            {

                string traceMessage = string.Format("{0,-16}{1}", header, text);
                System.Diagnostics.Trace.WriteLine(traceMessage);
                ApplicationMessages.Add(traceMessage);
                Console.WriteLine(string.Format("{0,-15}: {1}",header,text));
            }
        }

        /// <summary>
        /// In debug mode each command to the stick waits until the host sets StartNextCommand (or
        /// leaves debug mode), and takes the flag back so that the next command waits again;
        /// outside debug mode it returns at once.
        /// </summary>
        public void WaitForNextCommand()
        {
            while (DebugMode && !StartNextCommand)
            {
                System.Threading.Thread.Sleep(10);
            }
            StartNextCommand = false;
        }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed on another thread
        /// between the check and the call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Turns a lambda such as () =&gt; IsConnected into the name "IsConnected"; a body that is
        /// not a plain member access, e.g. () =&gt; IsConnected.ToString(), throws
        /// ArgumentException.
        /// </summary>
        protected virtual void OnPropertyChanged<T>(Expression<Func<T>> selectorExpression)
        {
            if (selectorExpression == null)
            {
                throw new ArgumentNullException("SelectorExpression");
            }
            MemberExpression body = selectorExpression.Body as MemberExpression;
            if (body == null)
            {
                throw new ArgumentException("The body must be a member expression");
            }
            OnPropertyChanged(body.Member.Name);
        }

        /// <summary>
        /// Assigns and raises PropertyChanged only when the value differs under the default
        /// equality comparer, returning whether it did; setting 5 over 5 returns false and raises
        /// nothing.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, Expression<Func<T>> selectorExpression)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) { return false; }
            field = value;
            OnPropertyChanged(selectorExpression);
            return true;
        }

        // ------------------------------------------------


        public void AddApplicationMessage(string header, string text)
        {
            // Callers that pick no colour get the plain text colour.
            AddApplicationMessage(header, text, AppComponents.MessageColorText);
        }
    }
}
