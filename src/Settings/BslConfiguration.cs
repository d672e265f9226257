/*
 * Holds the current bootloader session settings (serial connection, target memory layout and erase
 * options) and writes a subset of them to an XML file and reads it back. Target-specific values
 * (sizes, 8-bit flag, speed, protocol, protection, passphrase) are copied from the shared target
 * list in AppComponents.XmlSettings when TargetName is set. ReadConfiguration instead fills the
 * connection fields, the target name and the sizes directly from a saved file. Memory start
 * addresses are not stored but chosen from Is8Bit, so IsInRam and IsInNvm depend on the flag and
 * sizes set by target selection or file reading. The constructor applies defaults, and
 * ReadConfiguration re-applies them before reading.
 */
using System;
using System.Linq;
using System.Xml;

namespace BSL_Tools.Settings
{
    public class BslConfiguration
    {
        public enum OutputVoltageType
        {
            V33,
            V50
        };

        public const uint Tp100PageCount = 8;

        /// <summary>
        /// Start addresses for the 32-bit targets; NvmStart and RamStart return these when Is8Bit
        /// is false.
        /// </summary>
        private const uint NvmBaseArm = 0x11000000; // arm is only 32 bit -> can only be used with 32bit
        private const uint RamBaseArm = 0x18000000; // arm is only 32 bit -> can only be used with 32bit

        /// <summary>
        /// Both regions of an 8-bit target start at zero, so for these targets the region size
        /// alone bounds IsInRam and IsInNvm.
        /// </summary>
        private const uint NvmBase51 = 0x00000; // all can be used with 16bit and 32bit
        private const uint RamBase51 = 0x00000;

        // --- serial ports ---
        private ConnectionMode _connectionMode = ConnectionMode.NormalLIN;

        // --- target Memory ---
        private string _targetName = "";
        /// <summary>
        /// Region sizes in bytes; they are zero after an unsuccessful target lookup, which makes
        /// IsInRam and IsInNvm false for every range whose end is not below its start.
        /// </summary>
        private uint _nvmSize = 0;
        private uint _ramSize = 0;

        // --- Advanced Settings ---
        
        private bool _expert = false;

        /// <summary>
        /// Erase settings are not part of the XML file, but reading a file resets EraseMode to full
        /// through SetDefaultConfiguration; the erase range is left as it is.
        /// </summary>
        private EraseMode _eraseMode = EraseMode.full;
        private uint _eraseStart = 0;
        private uint _eraseEnd = 0;

        /// <summary>
        /// Private and read only by WriteConfiguration, which writes it as "3.3V" or "5V".
        /// </summary>
        private OutputVoltageType _voltage = OutputVoltageType.V50;
        private bool _is8Bit = false;
        private bool _isFast = false;

        public PnVsFunction VsFunction { get; set; }

        public byte Nac { get; set; }
        public byte Nad { get; set; }

        public BslProtocol Protocol { get; set; }
        public uint Protection { get; set; }
        public string Passphrase { get; set; }

        public int Baudrate
        {
            get { return _baudrate; }
            set { _baudrate = value; }
        }
        /// <summary>
        /// The initial 19200 is replaced by 9600 when the constructor calls
        /// SetDefaultConfiguration, so a new instance starts at 9600.
        /// </summary>
        private int _baudrate = 19200;



        public ConnectionMode ConnectionMode
        {
            get
            {
                return _connectionMode;
            }
            set
            {
                _connectionMode = value;
            }
        }

       
        public EraseMode EraseMode
        {
            get { return _eraseMode; }
            set { _eraseMode = value; }
        }

        public uint EraseStart
        {
            get { return _eraseStart; }
            set { _eraseStart = value; }
        }

        public uint EraseEnd
        {
            get { return _eraseEnd; }
            set { _eraseEnd = value; }
        }

        public string TargetName
        {
            get { return _targetName; }
            set
            {
                // The setter never stores the given string directly: SelectTarget copies a
                // matching entry's settings, and when no name matches, the first entry in the
                // target list is selected instead. With an empty target list ElementAt(0) throws
                // ArgumentOutOfRangeException.
                if (SelectTarget(value) == false)
                    SelectTarget(AppComponents.XmlSettings.Targets.ElementAt(0).Name);
            }
        }

        public uint NvmSize
        {
            get { return _nvmSize; }
            set { _nvmSize = value; }
        }

        /// <summary>
        /// Chosen from Is8Bit: zero for 8-bit targets, 0x11000000 otherwise; RamStart follows the
        /// same rule.
        /// </summary>
        public uint NvmStart
        {
            get
            {
                if (Is8Bit)
                    return NvmBase51;

                return NvmBaseArm;
            }
        }

        public uint RamSize
        {
            get { return _ramSize; }
            set { _ramSize = value; }
        }

        public uint RamStart
        {
            get
            {
                if (Is8Bit)
                    return RamBase51;

                return RamBaseArm;
            }
        }

        public bool ExpertMode
        {
            get { return _expert; }
            set { _expert = value; }
        }

        public bool Is8Bit
        {
            get
            {
                return _is8Bit;
            }
            set
            {
                _is8Bit = value;
            }
        }

        public bool IsFast
        {
            get
            {
                return _isFast;
            }
            set
            {
                _isFast = value;
            }
        }
        

        /// <summary>
        /// Nac and Nad are fixed here; target selection and the XML file methods never change them.
        /// </summary>
        public BslConfiguration()
        {
            Nac = 0x01;
            Nad = 0x00;

            // default configuration for out communication
            SetDefaultConfiguration();
        }

        /// <summary>
        /// Requires start at or above the region base and end below base plus size, so end is the
        /// last used address, inclusive. Example for an 8-bit target with RamSize 0x800: start 0
        /// with end 0x7FF passes, but end 0x800 fails.
        /// </summary>
        public bool IsInRam(uint start, uint end)
        {
            return (start >= RamStart) && (end < RamStart + RamSize);
        }

        /// <summary>
        /// Same check against the NVM region; with NvmSize 0, no range whose end is at or above its
        /// start passes.
        /// </summary>
        public bool IsInNvm(uint start, uint end)
        {
            return (start >= NvmStart) && (end < NvmStart + NvmSize);
        }

        /// <summary>
        /// First sets name, sizes and the 8-bit flag to their not-found values, then scans the
        /// target list for the first exact, case-sensitive name match. On a match it copies that
        /// entry's sizes (hex text converted by Utils.ConvertHex), flags, protocol, protection and
        /// passphrase. IsFast, Protocol, Protection and Passphrase are assigned only on a match, so
        /// after a failed lookup they keep their earlier values.
        /// </summary>
        private bool SelectTarget(string targetName)
        {
            _targetName = "unknown";
            NvmSize = 0;
            RamSize = 0;
            Is8Bit = false;

            foreach (TargetConfig t in AppComponents.XmlSettings.Targets)
            {
                if (t.Name == targetName)
                {
                    _targetName = targetName;
                    NvmSize = Utils.ConvertHex(t.NVM);
                    RamSize = Utils.ConvertHex(t.RAM);
                    Is8Bit = t.Is8Bit;
                    IsFast = t.IsFast;
                    this.Protocol = t.BslProtocol;
                    Protection = t.Protection;
                    Passphrase = t.Passphrase;

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resets only connection fields, the 8-bit and fast flags and EraseMode; Nac, Nad, target
        /// name, sizes, erase range, expert flag and VsFunction are not touched. Called by the
        /// constructor and at the start of every ReadConfiguration.
        /// </summary>
        private void SetDefaultConfiguration()
        {
            _voltage = OutputVoltageType.V50;
            _is8Bit = false;
            _isFast = false;

            _connectionMode = ConnectionMode.NormalLIN;
            _baudrate = 9600;

            _eraseMode = EraseMode.full;
        }

        /// <summary>
        /// Writes a BslConfiguration root with Connection, Target and Configuration elements
        /// holding their values as attributes, which is the layout ReadConfiguration parses. An
        /// existing file is overwritten. VS_Pin comes from the application-wide
        /// AppComponents.BslConfiguration instance rather than this object and is written as the
        /// enum's integer value.
        /// </summary>
        public void WriteConfiguration(string fileName)
        {
            XmlWriter xmlWriter = XmlWriter.Create(fileName);

            xmlWriter.WriteStartDocument();

            // write root node "BSL_config"
            xmlWriter.WriteStartElement("BslConfiguration");
            
            // write connect node
            xmlWriter.WriteStartElement("Connection");
            

            // set connect attributes
            //set connection mode
            xmlWriter.WriteAttributeString("Mode", _connectionMode.ToString());

            // set baudrate
            xmlWriter.WriteAttributeString("Baudrate", _baudrate.ToString());

            // set voltage
            xmlWriter.WriteAttributeString("Voltage", _voltage == OutputVoltageType.V33 ? "3.3V" : "5V");

            // set Vs_Pin
            xmlWriter.WriteAttributeString("VS_Pin", ((int)AppComponents.BslConfiguration.VsFunction).ToString());
            xmlWriter.WriteEndElement();
            

            // write target node
            xmlWriter.WriteStartElement("Target");
            

            // set target attributes
            // set name
            xmlWriter.WriteAttributeString("Name", _targetName);

            // set NVM size
            xmlWriter.WriteAttributeString("NVMSize", "0x"+(_nvmSize).ToString("X5" ));

            // set RAM size
            xmlWriter.WriteAttributeString("RAMSize", "0x"+(_ramSize).ToString("X5"));
            // NVMSize and RAMSize above are written as "0x" plus at least five uppercase hex
            // digits, so 0x8000 becomes "0x08000" and 0x20000 becomes "0x20000".
            xmlWriter.WriteEndElement();

            // bool.ToString writes "True" or "False", which matches the exact "True" comparison in
            // ReadConfiguration.
            xmlWriter.WriteStartElement("Configuration");
            xmlWriter.WriteAttributeString("Expert", _expert.ToString());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Close();
        }

        /// <summary>
        /// Restores defaults, then streams through the file and handles each element that has
        /// attributes by its name; unknown elements and attributes are ignored. Where an attribute
        /// is absent, the field keeps its default or, for target name, sizes and expert flag, its
        /// previous value. The reader is disposed when the method returns; a missing or malformed
        /// file throws from Create or Read.
        /// </summary>
        public void ReadConfiguration(string fileName)
        {
            XmlReaderSettings xmlSettings = new XmlReaderSettings();
            xmlSettings.IgnoreWhitespace = true;
            xmlSettings.IgnoreComments = true;

            using XmlReader xmlReader = XmlReader.Create(fileName, xmlSettings);
            
            SetDefaultConfiguration();

            while (xmlReader.Read())
            {
                    // only works if the xml is 100% correct !!!
                    if ((xmlReader.NodeType == XmlNodeType.Element) && xmlReader.HasAttributes)
                    {
                        switch (xmlReader.Name)
                        {
                            case "Connection":
                                // MoveToNextAttribute walks the element's attributes in document
                                // order; the next outer Read then moves on from the attribute to
                                // the following node.
                                while (xmlReader.MoveToNextAttribute())
                                {
                                    switch (xmlReader.Name)
                                    {
                                        case "Mode":
                                            switch (xmlReader.Value)
                                            {
                                                case "NormalLIN":
                                                    _connectionMode = BSL_Tools.Settings.ConnectionMode.NormalLIN;
                                                    break;
                                                case "FastLIN":
                                                    _connectionMode = BSL_Tools.Settings.ConnectionMode.FastLIN;
                                                    break;
                                                case "FastLINOnly":
                                                    _connectionMode = BSL_Tools.Settings.ConnectionMode.FastLINOnly;
                                                    break;
                                                case "UART":
                                                    _connectionMode = BSL_Tools.Settings.ConnectionMode.UART;
                                                    break;
                                                default:
                                                    Int32.TryParse(xmlReader.Value, out _baudrate);
                                                    break;
                                            }
                                            break;
                                        case "Baudrate":
                                            // Int32.TryParse writes 0 into _baudrate when the text
                                            // is not a number, so an invalid Baudrate attribute
                                            // yields 0 rather than the 9600 default.
                                            Int32.TryParse(xmlReader.Value, out _baudrate);
                                            break;
                                        case "Voltage":
                                            // Only the exact text "3.3V" selects 3.3 V; any other
                                            // value, including "5V", selects 5 V.
                                            switch (xmlReader.Value)
                                            {
                                                case "3.3V":
                                                    _voltage = OutputVoltageType.V33;
                                                    break;

                                                default:
                                                    _voltage = OutputVoltageType.V50;
                                                    break;
                                            }
                                            break;
                                        case "VS_Pin":
                                            // Sets the shared AppComponents.BslConfiguration
                                            // instance, not this object, mapping "1" to On, "2" to
                                            // Reset and anything else to Off.
                                            switch (xmlReader.Value)
                                            {
                                                case "1":
                                                    AppComponents.BslConfiguration.VsFunction = PnVsFunction.On;
                                                    break;
                                                case "2":
                                                    AppComponents.BslConfiguration.VsFunction = PnVsFunction.Reset;
                                                    break;
                                                default:
                                                    AppComponents.BslConfiguration.VsFunction = PnVsFunction.Off;
                                                    break;
                                            }
                                            break;
                                    }
                                }
                                break;

                            case "Target":
                                while (xmlReader.MoveToNextAttribute())
                                {
                                    switch (xmlReader.Name)
                                    {
                                        case "Name":
                                            // Stored as is without SelectTarget, so Is8Bit,
                                            // IsFast, Protocol, Protection and Passphrase are not
                                            // refreshed from the target list; the sizes come from
                                            // NVMSize and RAMSize instead.
                                            _targetName = xmlReader.Value;
                                            break;

                                        case "NVMSize":
                                            // Converted with Utils.ConvertHex, the same helper
                                            // SelectTarget uses for the target list sizes.
                                            _nvmSize = Utils.ConvertHex(xmlReader.Value);
                                            break;

                                        case "RAMSize":
                                            _ramSize = Utils.ConvertHex(xmlReader.Value);
                                            break;

                                    }
                                }
                                break;

                            case "Configuration":
                                while (xmlReader.MoveToNextAttribute())
                                {
                                    switch (xmlReader.Name)
                                    {
                                        case "Expert":
                                            // Case-sensitive: only "True" turns expert mode on, so
                                            // "true" reads as false.
                                            _expert = xmlReader.Value == "True";
                                            break;
                                    }
                                }
                                break;
                                
                        }
                       
                    }
            }
        }
    }
}
