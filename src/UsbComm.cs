/*
 * Wraps the functions of the native UsbComm.dll for one bootloader link and turns their numeric
 * result codes into booleans plus a stored error code. IsReady and Open scan for the device given
 * by VID and PID and open it, Close releases it, and Write and Read exchange fixed 64-byte frames
 * in between. Every native call sits in a try block, so a library that cannot be loaded becomes
 * UC_FATAL_ERROR and a logged message instead of an exception. Each result lands in _lastError,
 * which LastError hands out once and then clears, and traffic is logged through
 * AppComponents.CommonDataViewModel.
 */
using System;
using System.Linq;
using System.Windows;
using System.Runtime.InteropServices;
using System.Threading;

namespace BSL_Tools
{
    /// <summary>
    /// Each instance has its own connection flag, mutex, timeout and error code; only LogMode is
    /// static and shared by all instances.
    /// </summary>
    public class UsbComm
    {
        // constants for Error number ...
        public const uint UC_SUCCESS = 0x00;
        public const uint UC_NODEVICE = 0x01;
        public const uint UC_RD_ERROR = 0x02;
        public const uint UC_WR_ERROR = 0x03;
        public const uint UC_OPEN_ERROR = 0x04;
        /// <summary>
        /// Read's retry signal: this code means no frame has arrived yet, so Read keeps polling
        /// until Timeout runs out.
        /// </summary>
        public const uint UC_EMPTY = 0x11;
        public const uint UC_RD_PART = 0x12;
        public const uint UC_BUSY = 0x21;
        public const uint UC_WRONG_ANSWER = 0x30;
        public const uint UC_NOT_ACK = 0x31;
        public const uint UC_PARAMETER_ERROR = 0x40;
        /// <summary>
        /// Set locally whenever a call into UsbComm.dll throws, for example when the DLL or one of
        /// its entry points cannot be loaded.
        /// </summary>
        public const uint UC_FATAL_ERROR = 0xffff0000;
        private const int MAX_FRAME_DATA_LENGTH = 62;
        /// <summary>
        /// Size of the buffer Read allocates, and the length Write demands.
        /// </summary>
        public const uint UC_MAX_LENGTH = 64;






        /*! @brief Open the next specified USB device  (VID / PID / IF)
        *
        * The device of the USB device, vendor and product ID can be specified too. If
        * more than one device is connected the next will be opened and must be released
        * with function device connected otherwise device can not be opened again.
        * 
        * @return result code (UC_SUCCESS if successful)
        * @param vid vendor ID of the USB device
        * @param pid product ID of the USB device
        * @param ifNumber interface index
        */
        [DllImport("UsbComm.dll", EntryPoint = "UC_Open", CharSet = CharSet.Unicode)]
        public static extern uint UC_Open(ushort vid, ushort pid, ushort ifNumber);


        /*! @brief Close the USB device already opened
        *
        * Close the device and release the communication interface.
        * 
        * @return result code (UC_SUCCESS if successful)
        */
        [DllImport("UsbComm.dll", EntryPoint = "UC_Close", CharSet = CharSet.Unicode)]
        public static extern uint UC_Close();

        /*! @brief Reads a frame from USB device
        *
        * This command reads the next package from the interface and stores the data into the byte array.
        *
        * @return result code (UC_SUCCESS if successful)
        * @param s array of byte to store the received data
        */
        [DllImport("UsbComm.dll", EntryPoint = "UC_Read", CharSet = CharSet.Unicode)]
        public static extern uint UC_Read(byte[] s);

        /*! @brief Writes a frame to USB device
        *
        * This command writes the contents of the byte array to the interface
        *
        * @return result code (UC_SUCCESS if successful)
        * @param s array of byte containing the frame as described in separate protocol spec
        */
        [DllImport("UsbComm.dll", EntryPoint = "UC_Write", CharSet = CharSet.Unicode)]
        public static extern uint UC_Write(byte[] s);

        /*! @brief Sets Flags
        *
        * This command sets several flags.
        *
        * @param flag a bit field
        */
        [DllImport("UsbComm.dll", EntryPoint = "UC_Set", CharSet = CharSet.Unicode)]
        public static extern void UC_Set(uint flag);

        /*! @brief Check number of devices found or scan for next UsbComm device
        * 
        * Scans for devices with same VID and PID as connected to USB. If a UsbComm
        * device was found and this has not been connected to communication port
        * a reading from device will happen with parameter to reset
        *
        * @return TRUE if another device is ready
        * @param vid vendor ID of the USB device
        * @param pid product ID of the USB device
        */
        [DllImport("UsbComm.dll", EntryPoint = "UC_Scan", CharSet = CharSet.Unicode)]
        public static extern uint UC_Scan(ushort vid, ushort pid);




        /// <summary>
        /// Chooses the command-name table CreateLogText uses to label written frames; PekFirmware
        /// and Disabled keep the plain "USB" header.
        /// </summary>
        public enum CommandoLogMode  { Updater, TleFirmware, PekFirmware, Disabled };
        /// <summary>
        /// Static, so one setting applies to every instance; each UsbComm constructor resets it to
        /// Disabled, so set it after creating the object.
        /// </summary>
        public static UsbComm.CommandoLogMode LogMode { get; set; }

        /// <summary>
        /// Defaults come from the constructor; change them before IsReady or Open, since both pass
        /// them straight to the native scan and open calls.
        /// </summary>
        public ushort VID { get; set; }
        public ushort PID { get; set; }
        /// <summary>
        /// When true, Open, Close, Write and Read log their normal steps; Write length errors, Read
        /// errors and caught exceptions are logged whether or not this is set.
        /// </summary>
        public bool EnableLog { get; set; }

        /// <summary>
        /// Milliseconds that Read keeps polling for a frame; the stored double is truncated to int
        /// when read, so the loop compares against whole milliseconds.
        /// </summary>
        public int Timeout { get { return (int)_timeout; } set { _timeout = value; } }
        /// <summary>
        /// Read-and-clear: the first read returns the code of the most recent operation and resets
        /// it to 0, so a second read without another call in between returns 0 (UC_SUCCESS).
        /// </summary>
        public uint LastError
        {
            get
            {
                uint res = _lastError;
                _lastError = 0;
                return res;
            }
        }
        /// <summary>
        /// True only from a successful Open until Close; while it is set, IsReady and Open return
        /// true at once without touching the device.
        /// </summary>
        protected bool _connected = false;
        // mutex signaling USB is in use
        protected Mutex _mtx;
        protected uint _lastError;
        protected double _timeout = 100.0;                                   //!< a timeout which sets in UC_Read (default is 100ms)
        //----------------------------------------------------------------

        // <summary>
        // Creates refernece to USB interface.
        // This function will not open the communication, this should be done by using the function Open for defined communication port.
        // Set the vendor and product ID for the USBComm socket. These items are predefined
        // ready to use in the constructor and may be overwritten by this function.
        // </summary>
        public UsbComm()
        {
            _connected = false;
            // Unnamed and not initially owned, so it only serializes calls made through this same
            // instance; a Mutex must be released by the thread that acquired it.
            _mtx = new Mutex();

            VID = XmcCommander.EvtelorVid;
            PID = 129;

            _lastError = 0;

            EnableLog = false;
            _timeout = 100;
            UsbComm.LogMode = CommandoLogMode.Disabled;
        }


        /// <summary>
        /// True at once when already connected; otherwise a native scan run under the mutex decides
        /// whether a matching device is present.
        /// </summary>
        public  bool IsReady()
        {
            uint cnt = 0;
            if (_connected)
            {
                return true;
            }

            // Gives up after 100 ms if another call holds the mutex, reporting not ready rather
            // than blocking.
            if (!_mtx.WaitOne(100))
            {
                return false;
            }
            try
            {
                cnt = UC_Scan(VID, PID);
                // Released right after the scan, so the catch below releases it only when UC_Scan
                // itself threw.
                _mtx.ReleaseMutex();
            }
            catch (Exception e)
            {
                // The handler treats any exception as a failure to load the native library, as its
                // message box says; the mutex is released before the blocking box is shown so
                // other callers are not held up behind it.
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", e.Message, AppComponents.MessageColorError);
                _mtx.ReleaseMutex();
                MessageBox.Show("ERROR: cannot load the communication DLL \"UsbComm.dll\"!\n"+e.Message+"\nPlease check your environment!");
                return false;
            }
            // Only the low byte of the scan result counts: 0x0102 gives true, 0x0100 gives false.
            return ((cnt & 0xFF) != 0);
        }

        // ---------------------------------------------------------
        /// <summary>
        /// This function opens the communication with MCU. 
        /// </summary>
        /// <param name="ifNr">interface number</param>
        /// <returns>'true' if successfully else 'false'</returns>
        public bool Open(ushort ifNr)
        {

            // Already open: success is reported without reopening, so a different ifNr has no
            // effect until Close is called.
            if (_connected)
            {
                return true;
            }

            if (EnableLog) AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Open", AppComponents.MessageColorComment);

            // Waits at most 100 ms for the mutex; on failure it returns false and leaves
            // _lastError unchanged.
            if (!_mtx.WaitOne(100))
            {
                if (EnableLog) AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Open - NO MUTEX", AppComponents.MessageColorError);
                return false;
            }

            try
            {
                UC_Set(0); // loop oneshot 
                _lastError = UC_Open(VID, PID, ifNr);
                
                _mtx.ReleaseMutex();

            }
            catch (Exception e)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", e.Message, AppComponents.MessageColorError);
                _mtx.ReleaseMutex();
                MessageBox.Show("ERROR: cannot load the communication DLL \"UsbComm.dll\"!\n" + e.Message + "\nPlease check your environment!"); 
                // Forces a non-zero code so the connection check below fails after a load error.
                _lastError = UC_FATAL_ERROR;
              
            }
            // Connected only when the native open returned exactly UC_SUCCESS (0); any other code,
            // such as UC_OPEN_ERROR or UC_NODEVICE, leaves the object closed.
            _connected = (UC_SUCCESS == _lastError);
            // The code is logged in hex without a prefix, e.g. "4" for UC_OPEN_ERROR.
            if (EnableLog) AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Open result " + _lastError.ToString("X"), AppComponents.MessageColorComment);
            return _connected;
        }


        // ---------------------------------------------------------
        /// <summary>
        /// This function closes the communication with MCU. 
        /// </summary>
        /// <returns>'true' if successfully else 'false'</returns>
        public bool Close( )
        {

            // Returns true in every case except when the mutex cannot be taken while connected;
            // the native close result is only visible through LastError.
            if (EnableLog) AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Close", AppComponents.MessageColorComment);
            // Cleared first so that closing a link that is not open reports 0 without calling the
            // library.
            _lastError = 0;
            if (_connected)
            {
                if (!_mtx.WaitOne(100))
                {
                    if (EnableLog) AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Close - NO MUTEX", AppComponents.MessageColorError);
                    return false;
                }

                try
                {
                    _lastError = UC_Close();
                }
                catch (Exception e)
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage("USB", e.Message, AppComponents.MessageColorError);
                    _lastError = UC_FATAL_ERROR;
                }

                // Marked closed even when UC_Close fails or throws, so a later Open will call the
                // native open again.
                _connected = false;
                // Released after the connection flag changes, on the same thread that took it in
                // this method.
                _mtx.ReleaseMutex();

            }
            if (EnableLog) AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Close result " + _lastError.ToString("X"), AppComponents.MessageColorComment);
            return true;
        }

        // ---------------------------------------------------------
        protected string CreateLogText(byte[] data)
        {
            // The generic "USB" header is returned unchanged for unknown groups, for the
            // PekFirmware and Disabled modes, and for TleFirmware group 0x02.
            string s = "USB";
            // data[0] selects the command group and data[1] the command within it, so the array
            // needs at least two bytes whenever a group that inspects data[1] is hit; Write always
            // passes 64.
            switch (LogMode)
            {
                case CommandoLogMode.Updater:
                    // Example: a frame starting 0x02 0x03 is labelled "Program data 4", and any
                    // frame starting 0x03 is "Program page" whatever its second byte.
                    switch (data[0])
                    {
                        case 0x01:
                            switch (data[1])
                            {
                                case 0x01: s = "Erase sector"; break;
                                case 0x02: s = "Program data 1"; break;
                                case 0x03: s = "Program CRC"; break;
                                case 0x10: s+="Get Version"; break;
                                case 0x20: s+="Exec flash"; break;
                                case 0x21: s+="Exec iCache"; break;
                                case 0x22: s+="Clear update"; break;
                                case 0x40: s+="Reset"; break;
                                case 0x50: s = "Erase entire"; break;
                                default: break;
                            }
                            break;
                        case 0x02:
                            switch (data[1])
                            {
                                case 0x01: s = "Program data 2"; break;
                                case 0x02: s = "Program data 3"; break;
                                case 0x03: s = "Program data 4"; break;
                                case 0x04: s = "Program data 5"; break;
                                default: break;
                            }
                            break;
                        case 0x03:
                            s = "Program page"; break;
                        default: break;
                    }
                    break;

                case CommandoLogMode.TleFirmware:
                    // Group 0x01 starts with "SYS " and adds the command name, e.g. 0x01 0x99
                    // gives "SYS Start updater"; an unknown command leaves just "SYS ".
                    switch (data[0])
                    {
                        case 0x01:
                            s = "SYS ";                                 // System handling commands
                            switch (data[1])
                            {
                                case 0x02: s += "Set Mode"; break;
                                case 0x10: s += "Get Version"; break;
                                case 0x99: s += "Start updater"; break;
                                default: break;
                            }
                            break;

                        case 0x02:                                      // not relevant for PC application
                            break;

                        case 0x03: 
                            // In group 0x03 an unrecognised command replaces the header with "
                            // ..", e.g. 0x03 0x40 is logged as " ..".
                            switch (data[1])
                            {
                                case 0x10: s = "Lin Init Sch"; break;          // LIN handling commands
                                case 0x12: s = "Lin Set Data"; break;         
                                case 0x13: s = "Lin Get Data"; break;
                                case 0x14: s = "Lin Start Sch"; break;
                                case 0x15: s = "Lin Stop Sch"; break;
                                case 0x16: 
                                case 0x17:
                                case 0x18: s = "Lin .."; break;
                           
                                case 0x20: s = "Uart Init Sch"; break;           // UART handling commands
                                case 0x21: s = "Uart Add Frame"; break;
                                case 0x22: s = "Uart Set Data"; break;
                                case 0x23: s = "Uart Get Data"; break;
                                case 0x24: s = "Uart Start Sch"; break;
                                case 0x25: s = "Uart Stop Sch"; break;
                                case 0x26: s = "Uart Set Long"; break;
                                case 0x27: s = "Uart Get Long"; break;
                                case 0x28: s = "Uart .."; break;
                          
                                case 0x30: s = "Get Sch State"; break;           // common handling commands

                                default: s = " .."; break;
                            }
                            break;
                        default: break;
                    }
                    break;

                case CommandoLogMode.PekFirmware:
                    break;
                case CommandoLogMode.Disabled:
                default:
                    break;
            }
            return s;
        }

        // ---------------------------------------------------------
        // Sends data via USB to the device.
        public bool Write(byte[] data)
        {
            // Frames must be exactly 64 bytes; any other length is rejected with UC_WR_ERROR
            // before the native call, so callers pad their frames to this size.
            if (data.Length != UC_MAX_LENGTH)
            {
                _lastError = UC_WR_ERROR;
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Write - wrong length " + data.Length, AppComponents.MessageColorError);
                return false;
            }
            try
            {
                _lastError = UC_Write(data);
                if (_lastError == UC_SUCCESS)
                {
                    if (EnableLog)
                    {
                        // Logged only after a successful write; the hex dump lists all 64 bytes
                        // including padding, and the header from CreateLogText shows the command
                        // name.
                        string s = data.Aggregate("Write - ", (current, b) => current + " " + b.ToString("X2"));
                        string t = CreateLogText(data);
                        AppComponents.CommonDataViewModel.AddApplicationMessage(t, s, AppComponents.MessageColorComment);

                    }
                }
            }
            catch (Exception e)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Write - " + e.Message, AppComponents.MessageColorError);
                _lastError = UC_FATAL_ERROR;
            }
            return (_lastError == UC_SUCCESS);
        }

        // ---------------------------------------------------------
        public bool Read( out byte[] data)
        {
            // A fresh 64-byte buffer is handed back on every call, even when the read fails, so
            // callers must check the return value before using it.
            data = new byte[UC_MAX_LENGTH];

            try
            {
                DateTime time1 = DateTime.Now;
                double delta = 0;

                // Polls the native read until a frame arrives, a real error occurs or Timeout
                // milliseconds pass; with the default of 100 it retries on UC_EMPTY for about 100
                // ms, with no pause between attempts.
                while (delta < Timeout)
                {
                    _lastError = UC_Read(data);
                    if (_lastError == UC_SUCCESS)
                    {
                        if (EnableLog)
                        {
                            string s = data.Aggregate("Read  - ", (current, b) => current + " " + b.ToString("X2"));
                            AppComponents.CommonDataViewModel.AddApplicationMessage("USB", s, AppComponents.MessageColorComment);
                        }
                        break;
                    }
                    // Any other failure, such as UC_RD_ERROR or UC_NOT_ACK, ends polling at once
                    // and is reported below.
                    if (_lastError != UC_EMPTY)
                    {
                        break;
                    }

                    // Elapsed time is measured from before the first attempt, so time spent inside
                    // UC_Read also counts toward the timeout.
                    delta = DateTime.Now.Subtract(time1).TotalMilliseconds;
                }
                // After a timeout _lastError still holds UC_EMPTY, so the log shows "error 0x11".
                if (_lastError != UC_SUCCESS)
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Read  - error 0x" + _lastError.ToString("X"), AppComponents.MessageColorError);
                }
            }
            catch (Exception e)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Read  - " + e.Message, AppComponents.MessageColorError);
                _lastError = UC_FATAL_ERROR;
            }
            return (_lastError == UC_SUCCESS);
        }
    }
}
