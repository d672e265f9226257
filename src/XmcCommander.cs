using System;
using System.Text;
using System.Threading;
using System.Diagnostics;

using static BSL_Tools.AppComponents;
using static BSL_Tools.UsbComm;
using BSL_Tools.Settings;

namespace BSL_Tools
{
    /// <summary>
    /// The bus interface to a connected device.
    /// </summary>
    public class XmcCommander
    {
        #region Private helper classes

        #region UART constants

        /// <summary>
        /// Possible states of a schedule.
        /// </summary>
        public enum ScheduleState
        {
            not_started = 0,    // The schedule has not yet been started at all.
            executing = 1,      // The schedule is being executed.
            successful = 2,     // The last execution of the schedule was successful.
            erroneus = 3,       // There were CRC or length errors.
            timeout = 4         // A time elapsed during schedule execution
        };

        /// <summary>
        /// Classes of the available frame schedule types.
        /// </summary>
        public enum ScheduleType
        {
            LIN = 0,        // One of the various in LIN defined variations
            FASTLIN = 1,    // Binary coded short LIN frames with 9600 Baud
            UART = 2,       // Frames with start, D0...D7, Parity bit, J bit
            None = 3        // none of the above
        }

        #endregion       // UART constants

        #endregion      // Private helper classes

        #region USB constants

        /// <summary>
        /// Raw USB constants
        /// </summary>
        public const UInt32 FLASH_START = 0x0C004000;
        public const UInt32 FLASH_END = 0x0C03FFFF;
        public const UInt32 FLASH_PAGE_SIZE = 0x80;
        public const UInt32 XMC_FLASH_PAGE_SIZE = 0x100;
        public const UInt32 XMC_FLASH_SECTOR_SIZE = 0x4000;
        public const UInt32 FLASH_PAGE_MASK = 0x007F;
        public const UInt32 FLASH_SECTOR_SIZE = 0x1000;
        public const UInt32 FLASH_SECTOR_MASK = 0x0FFF;
        public const UInt16 BslTestStickPid = 0x0A06;
        public const UInt16 BslStickPid = 0x0A10;
        public const UInt16 PekStickPid = 0x0A09;
        public const UInt16 EvtelorVid = 0x0640;

        #endregion

        #region Private constants

        private const int MaxLinFrames = 60;
        private const int MaxUartFrames = 128;
        public const int MaxFrameDataCount = 7;
        public const int MaxUartFrameCount = 20;

        #endregion

        #region Private data

        private bool _connected;
        private Mutex _mtx;
        private UInt32 _lastError;

        internal UsbComm _uc;

        private int _linFrameCount;
        private int _uartFrameCount;
        private bool _mutexChecked;

        #endregion

        #region Construction

        /// <summary>
        /// Create an instance of the XMC communication object.
        /// </summary>
        public XmcCommander()
        {
            _connected = false;
            _mtx = new Mutex(true);
            VID = EvtelorVid;
            PID = 129;
            _lastError = 0;
            EnableLog = false;
            Timeout = 100;
            _uc = new UsbComm { EnableLog = false };

            _linFrameCount = 0;
            _uartFrameCount = 0;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set the VID of the device to be used.
        /// </summary>
        public ushort VID { get; set; }

        /// <summary>
        /// Set the PID of the device to be used.
        /// </summary>
        public ushort PID { get; set; }

        /// <summary>
        /// Get or set flag, showing that the tool should report major errors and warnings.
        /// </summary>
        public bool EnableLog { get; set; }

        /// <summary>
        /// Set the default timeout period in milliseconds.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Error code of the last operation, which is reset after getting it.
        /// </summary>
        public UInt32 LastError
        {
            get
            {
                UInt32 result = _lastError;
                _lastError = 0;
                return result;
            }
        } // LastError()

        #endregion

        #region Public Methods

        /// <summary>
        /// Check whether a compatible device is available.
        /// </summary>
        /// <returns>True, if one has been detected.</returns>
        public bool IsReady()
        {
            if (_connected) return true;
            _uc.VID = VID;
            _uc.PID = PID;
            return _uc.IsReady();
        } // IsReady()

        /// <summary>
        /// Open the USB device.
        /// </summary>
        /// <param name="ifNr">Interface number to be used (must be 0).</param>
        /// <returns>True on success. See LastError on failure.</returns>
        public bool Open(UInt16 ifNr)
        {
            if (_connected) return true;

            _mtx.Dispose();
            _mtx = new Mutex(false, "XmcCommander");
            if (!ReserveMutex(100))
            {
                if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Open - NO MUTEX", MessageColorError);
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            try
            {
                _uc.EnableLog = EnableLog;
                _uc.Timeout = Timeout;
                if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Open", MessageColorComment);
                _lastError = 0;

                _uc.VID = VID;
                _uc.PID = PID;
                if (!_uc.Open(0)) _lastError = _uc.LastError;
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", ex.Message, MessageColorError);
                _lastError = UC_FATAL_ERROR;
            }
            _mtx.ReleaseMutex();
            if (ReserveMutex(100)) _mtx.ReleaseMutex();

            _connected = _lastError == 0;
            if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Open result " + _lastError.ToString("X"), MessageColorComment);
            return _connected;
        } // Open()

        /// <summary>
        /// Close an open device
        /// </summary>
        /// <returns>True on success. See LastError on failure.</returns>
        public bool Close()
        {
            if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Close", MessageColorComment);

            if (_connected)
            {
                if (!ReserveMutex(100))
                {
                    if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Close - NO MUTEX", MessageColorError);
                    _lastError = UC_PARAMETER_ERROR;
                    return false;
                }

                try
                {
                    if (!_uc.Close()) _lastError = _uc.LastError;
                }
                catch (Exception ex)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", ex.Message, MessageColorError);
                    _lastError = UC_FATAL_ERROR;
                }
                _mtx.ReleaseMutex();
            }

            _connected = false;
            if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Close result " + _lastError.ToString("X"), MessageColorComment);
            return true;
        } // Close()

        /// <summary>
        /// Get the device's SW version as string.
        /// </summary>
        /// <param name="v">The version string on success.</param>
        /// <returns>True, if a version was determined.</returns>
        public bool GetVersion(out string v)
        {
            v = "0.0.0.0";
            byte[] ver = GetVersionBytes();
            if (null == ver) return false;
            v = string.Format("{0}.{1}.{2}.{3}", ver[0], ver[1], ver[2], ver[3]);
            if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Firmware version    - " + v, MessageColorError);
            return v != "0.0.0.0";
        } // GetVersion()

        /// <summary>
        /// Get the device's SW version as 32 bit integer.
        /// </summary>
        /// <returns>The version or 0 on error.</returns>
        public UInt32 GetVersion()
        {
            byte[] ver = GetVersionBytes();
            return BytesToUint32(ver, 0);
        } // GetVersion()

        /// <summary>
        /// Retrieve firmware version details.
        /// </summary>
        /// <returns>The version entry with the details.</returns>
        public VersionEntry GetVersionInfo()
        {
            VersionEntry v = new VersionEntry
            {
                name = "XMC Firmware",
                v_major = 0,
                v_minor = 0,
                v_sub1 = 0,
                v_sub2 = 0,
                vtext = "(not yet connected)",
                id = "Firmware"
            };

            // No version retrieval without device being connected.
            if (!_connected) return v;
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Get Version - NO MUTEX", MessageColorError);
                }
                _lastError = UC_FATAL_ERROR;
                return v;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x01;
            buf[1] = 0x10;
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(buf))
                {
                    if (_uc.Read(out buf))
                    {
                        if (buf[0] != 0x11 || buf[1] != 0x55) _lastError = UC_WRONG_ANSWER;
                    }
                    else _lastError = UC_RD_ERROR;
                }
                else _lastError = UC_RD_ERROR;
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get Version - " + ex.Message, MessageColorError);
                _lastError = UC_FATAL_ERROR;
            }
            _mtx.ReleaseMutex();

            // Retrieve version and build data on success.
            if (0 == _lastError)
            {
                v.v_major = buf[2];
                v.v_minor = buf[3];
                v.v_sub1 = (buf[4] * 256) + buf[5];
                v.v_sub2 = 0;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 58; i++)
                {
                    if (buf[6 + i] == 0) break;
                    sb.Append((char)buf[6 + i]);
                }
                if (!DateTime.TryParse(sb.ToString(), out v.date)) v.date = DateTime.MinValue;
            }
            return v;
        } // GetVersionInfo()

        /// <summary>
        /// Get memory layout information of the application.
        /// </summary>
        /// <returns></returns>
        public MemoryInfo GetMemorySettings()
        {
            MemoryInfo info = new MemoryInfo();

            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Get Memory Settings - NO MUTEX", MessageColorError);
                }
                _lastError = UC_PARAMETER_ERROR;
                return info;
            }

            // Send "get memory settings" request.
            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x01;
            buf[1] = 0x11;
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(buf))
                {
                    if (_uc.Read(out buf))
                    {
                        if (buf[0] != 0x11) _lastError = UC_WRONG_ANSWER;
                    }
                    else _lastError = UC_RD_ERROR;
                }
                else _lastError = UC_RD_ERROR;
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get Memory Settings - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            _mtx.ReleaseMutex();

            // Retrieve version and build data on success.
            if (0 == _lastError)
            {
                info.FlashStartAddress = BytesToUint32(buf, 1);
                info.ApplicationStartAddress = BytesToUint32(buf, 5);
                info.FlashEndAddress = BytesToUint32(buf, 9);
                info.FlashCrcAddress = BytesToUint32(buf, 13);
                info.ReferenceCrc = BytesToUint32(buf, 17);
                info.InternalCrc = BytesToUint32(buf, 21);
            }
            return info;
        } // GetMemorySettings()

        /// <summary>
        /// Initialize the Firmware Update in the XMCs Bootloader
        /// </summary>
        /// <returns></returns>
        public bool StartBootloader()
        {
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Start bootloader - NO MUTEX", MessageColorError);
                }
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            // Send "StartBootloader" request.
            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x01;
            buf[1] = 0x99;
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(buf))
                {
                    if (_uc.Read(out buf)) CheckAnswer(buf);
                    else _lastError = UC_RD_ERROR;
                }
                else _lastError = UC_RD_ERROR;
            }
            catch (Exception ex)
            {
                // This exception has to be false because no answer will be accept by the stick
                CommonDataViewModel.AddApplicationMessage("XMC", "Start bootloader - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            _mtx.ReleaseMutex();
            return 0 == _lastError;
        } // StartBootloader()

        /// <summary>
        /// Clear the Update Flag for the case of RAM Code Crash 
        /// </summary>
        /// <returns></returns>
        public bool ClearUpdateFlag()
        {
            if (!ReserveMutex(100))
            {
                if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Clear the Update Flag - NO MUTEX", MessageColorError);
                _lastError = UC_PARAMETER_ERROR; 
                return false;
            }

            // Send "ClearUpdateFlag" request.
            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x01;
            buf[1] = 0x22;
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(buf))
                {
                    if (_uc.Read(out buf)) CheckAnswer(buf);
                    else _lastError = UC_RD_ERROR;
                }
                else _lastError = UC_RD_ERROR;
            }
            catch (Exception ex)
            {
                // This exception has to be false because no answer will be accept by the stick
                CommonDataViewModel.AddApplicationMessage("XMC", "Clear the Update Flag - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            _mtx.ReleaseMutex();
            return 0 == _lastError;
        }// ClearUpdateFlag()

        /// <summary>
        /// Execute a system reset after allowing the device to acknowledge.
        /// </summary>
        /// <returns>True on success. See LastError on failure.</returns>
        public bool ExecuteReset()
        {
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Execute Reset - NO MUTEX", MessageColorError);
                }
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            // Send "ExecuteReset" request.
            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x01;
            buf[1] = 0x40;
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(buf))
                {
                    if (_uc.Read(out buf)) CheckAnswer(buf);
                    else _lastError = UC_RD_ERROR;
                }
                else _lastError = UC_RD_ERROR;
            }
            catch (Exception ex)
            {
                // This exception has to be false because no answer will be accept by the stick
                CommonDataViewModel.AddApplicationMessage("XMC", "Execute Reset - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            _mtx.ReleaseMutex();
            return 0 == _lastError;
        } // ExecuteReset()

        /// <summary>
        /// Erase the part of the flash memory.
        /// </summary>
        /// <param name="start">Start address. Must fit in the flash area and be a multiple of 256.</param>
        /// <param name="length">Amount of bytes to erase. Must be a multiple of 256.</param>
        /// <returns>True on success. See LastError on failure.</returns>
        public bool Erase(uint start, uint length)
        {
            if (start < FLASH_START || 0 != (start % XMC_FLASH_PAGE_SIZE) ||
                0 != (length % XMC_FLASH_PAGE_SIZE) ||
                (start + length) > (FLASH_END + 1) || 0 == length)
            {
                _lastError = UC_PARAMETER_ERROR;
            }
            else
            {
                if (!ReserveMutex(100))
                {
                    if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Erase - NO MUTEX", MessageColorError);
                    _lastError = UC_PARAMETER_ERROR;
                    return false;
                }
                _mutexChecked = true;

                byte[] buf = new byte[UC_MAX_LENGTH];
                buf[0] = 0x01;
                buf[1] = 0x01;
                Uint32ToBytes(start, buf, 2);
                Uint32ToBytes(length, buf, 6);

                _lastError = 0;
                int to = _uc.Timeout;
                _uc.Timeout = 200 + 50 * (int)(length / XMC_FLASH_PAGE_SIZE);
                try
                {
                    if (_uc.Write(buf))
                    {
                        if (_uc.Read(out buf)) CheckAnswer(buf);
                        else _lastError = UC_RD_ERROR;
                    }
                    else _lastError = UC_RD_ERROR;
                }
                catch (Exception ex)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Erase - " + ex.Message, MessageColorError);
                    SetFatalError();
                }
                _uc.Timeout = to;
                _mutexChecked = false;
                _mtx.ReleaseMutex();
            }

            if (EnableLog)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Erase result " + _lastError.ToString("X"), MessageColorComment);
            }
            return 0 == _lastError;
        } // Erase()

        /// <summary>
        /// Program data to the flash memory.
        /// </summary>
        /// <param name="start">Start address. Must fit in the flash area and be a multiple of 256.</param>
        /// <param name="binary">Binary data to write. Must be a multiple of 256
        /// Must be fully contained by the flash area.</param>
        /// <returns></returns>
        public bool Program(uint start, byte[] binary)
        {
            int length = binary.Length;
            if (start < FLASH_START || 0 != (start % XMC_FLASH_PAGE_SIZE) ||
                0 != (length % XMC_FLASH_PAGE_SIZE) ||
                (start + length) > (FLASH_END + 1) || 0 == length)
            {
                _lastError = UC_PARAMETER_ERROR;
            }
            else
            {
                if (!ReserveMutex(100))
                {
                    if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Program - NO MUTEX", MessageColorError);
                    _lastError = UC_PARAMETER_ERROR;
                    return false;
                }
                _mutexChecked = true;

                // Program page by page with 256 bytes each
                for (int i = 0; i < length; i += (int)XMC_FLASH_PAGE_SIZE)
                {
                    // Skip program empty page
                    bool isEmptyPage = true;
                    for(int j = 0; j < XMC_FLASH_PAGE_SIZE; j++)
                    {
                        if(binary[i+j] != 0x00)
                        {
                            isEmptyPage = false;
                            break;
                        }
                    }
                    
                    if (isEmptyPage is false)
                    {
                        // Send first page program command
                        if (!ProgramBlock1(start + (uint)i)) break;

                        // Send 4 packets with 62 byte
                        if (!ProgramBlock2(binary, i)) break;

                        // Send last packet with 8 byte 
                        if (!ProgramBlock3(binary, i)) break;
                    }
                }
                _mtx.ReleaseMutex();
                _mutexChecked = false;
            }

            if (EnableLog)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Program result " + _lastError.ToString("X"), MessageColorComment);
            }
            return 0 == _lastError;
        } // Program()

        /// <summary>
        /// The device will perform a CRC computation on the given flash memory and return the result.
        /// </summary>
        /// <param name="startAddress">Start address. Must fit in the flash area.</param>
        /// <param name="endAddress">End address. Must fit in the flash area.</param>
        /// <param name="crc">Returned CRC value.</param>
        /// <returns>True on success. See LastError on failure.</returns>
        public bool ProgramCrc(uint startAddress, uint endAddress, out uint crc)
        {
            crc = 0;

            if (startAddress < FLASH_START || endAddress > FLASH_END)
            {
                _lastError = UC_PARAMETER_ERROR;
            }
            else
            {
                if (!ReserveMutex(100))
                {
                    if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Program CRC - NO MUTEX", MessageColorError);
                    _lastError = UC_PARAMETER_ERROR;
                    return false;
                }
                _mutexChecked = true;

                // Create and send command.
                byte[] buf = new byte[UC_MAX_LENGTH];
                buf[0] = 0x01;
                buf[1] = 0x03;
                Uint32ToBytes(startAddress, buf, 2);
                Uint32ToBytes(endAddress, buf, 6);

                _lastError = 0;
                int to = _uc.Timeout;
                _uc.Timeout = 500;
                try
                {
                    if (_uc.Write(buf))
                    {
                        if (_uc.Read(out buf))
                        {
                            if (buf[0] == 0x03)
                            {
                                crc = BytesToUint32(buf, 1);
                                crc = Utils.Reverse(crc);
                            }
                            else _lastError = UC_RD_ERROR;
                        }
                        else _lastError = UC_RD_ERROR;
                    }
                    else _lastError = UC_RD_ERROR;
                }
                catch (Exception ex)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Program CRC - " + ex.Message, MessageColorError);
                    SetFatalError();
                }
                _uc.Timeout = to;
                _mtx.ReleaseMutex();
                _mutexChecked = false;
            }

            if (EnableLog)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Program CRC result " + _lastError.ToString("X"), MessageColorComment);
            }
            return 0 == _lastError;
        } // ProgramCrc()

        #endregion

        #region Public Methods for LIN/UART Handling

        /// <summary>
        /// Send the communication configuration data to the device.
        /// </summary>
        /// <param name="nad">Bus address.</param>
        /// <param name="powerOff">Set to 1 if communication shall be shut down after switching of power and on again.</param>
        /// <returns>True on success. See LastError on failure.</returns>
        public bool Configure(byte nad, byte powerOff)
        {
            if (!ReserveMutex(100))
            {
                if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Configure   - NO MUTEX", MessageColorError);
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x01;
            buf[1] = 0x02;
            buf[2] = nad;
            Uint32ToBytes((uint)AppComponents.BslConfiguration.Baudrate, buf, 4);
            buf[9] = 1;     // BSL_ApplyBaudrate
            switch (AppComponents.BslConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN:
                    buf[3] = 1;     // BSL_LIN_PROTOCOL
                    break;
                case ConnectionMode.FastLIN:
                    buf[3] = 1;     // BSL_LIN_PROTOCOL
                    if (AppComponents.BslConfiguration.Is8Bit)
                        Uint32ToBytes(9600, buf, 4);
                    break;
                case ConnectionMode.FastLINOnly:
                    buf[3] = 2;     // BSL_SHORT_LIN
                    break;
                case ConnectionMode.UART:
                    buf[9] = 0;     // No tick supported in UART mode
                    buf[3] = 3;     // BSL_UART_PROTOCOL
                    break;
            }

            buf[8] = 3;

            // Retrieve the powerOff paramter and add to parameters
            buf[9] = powerOff;

            // Send configuration string
            _uc.Timeout = 100;
            try
            {
                if (SendData(buf))
                {
                    _mtx.ReleaseMutex();
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Configure   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            _mtx.ReleaseMutex();
            return false;
        } // Configure()

        /// <summary>
        /// Set the delay table for all slave answers.
        /// </summary>
        /// <param name="table">Array with the times in ms.</param>
        /// <returns>True on success. See LastError on failure.</returns>
        public bool SetDelayTable(byte[] table)
        {
            if (table.Length != 8) return false;

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x01;
            buf[1] = 0x03;
            table.CopyTo(buf, 2);

            if (!ReserveMutex(100))
            {
                if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Set Delay Table - NO MUTEX", MessageColorError);
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            // Send configuration string
            _uc.Timeout = 100;
            try
            {
                if (SendData(buf))
                {
                    _mtx.ReleaseMutex();
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Configure   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            _mtx.ReleaseMutex();
            return false;
        } // SetDelayTable()

        #endregion

        #region Public methods for Schedule functionality

        /// <summary>
        /// Get the current state of the currently defined schedule.
        /// </summary>
        /// <param name="type">Type of schedule type.</param>
        /// <returns>Schedule state.</returns>
        public ScheduleState GetScheduleState(ScheduleType type)
        {
            // Prepare for error case.
            ScheduleState state = ScheduleState.erroneus;

            // Do not send while another transfer is still executing.
            if (!ReserveMutex(100))
            {
                if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Get Schedule State - NO MUTEX", MessageColorError);
                _lastError = UC_PARAMETER_ERROR;
                return ScheduleState.erroneus;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x30;
            buf[2] = (byte)(type == ScheduleType.LIN ? 1 : 2);

            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(buf))
                {
                    if (_uc.Read(out buf))
                    {
                        if(CheckAnswer(buf))
                        {
                            switch (buf[2])
                            {
                                case 0:
                                    state = ScheduleState.not_started;
                                    break;
                                case 1:
                                    state = ScheduleState.executing;
                                    break;
                                case 2:
                                    state = ScheduleState.successful;
                                    break;
                                case 247:
                                    state = ScheduleState.timeout;
                                    break;
                                default:
                                    Trace.WriteLine("Unknown scheduler state 0x" + buf[2].ToString("X2"));
                                    state = ScheduleState.executing;
                                    break;
                            }
                        }
                        else state = ScheduleState.executing;                      
                    }
                    else _lastError = UC_RD_ERROR;
                }
                else _lastError = UC_WR_ERROR;
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get Schedule State - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            _mtx.ReleaseMutex();
            return state;
        } // GetScheduleStates()

        /// <summary>
        /// Destroy the current schedule of the device.
        /// </summary>
        /// <param name="type">Type to destroy.</param>
        public void DestroySchedule(ScheduleType type)
        {
            switch (type)
            {
                case ScheduleType.LIN:
                    _linFrameCount = 0;
                    break;
                case ScheduleType.FASTLIN:
                    break;
                case ScheduleType.UART:
                    _uartFrameCount = 0;
                    break;
            }
        } // DestroySchedule()

        #endregion

        #region Public methods for LIN schedule handling

        /// <summary>
        /// Send the LIN initialization data to the device.
        /// </summary>
        /// <param name="frameSpec">0, bus ID, resp. length, 1...5, data, 6, CRC.</param>
        /// <returns>True on success. See LastError on failure.</returns>
        public bool InitLinSchedule(byte[] frameSpec)
        {
            _linFrameCount = 0;
            if (frameSpec.Length > MaxLinFrames)
            {
                if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Init LIN    - too much frame specifications", MessageColorError);
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }
            if (!ReserveMutex(100))
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Init LIN    - NO MUTEX", MessageColorError);
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x10;
            buf[2] = (byte)(frameSpec.Length);
            frameSpec.CopyTo(buf, 3);

            _uc.Timeout = 300;
            try
            {
                if (SendData(buf))
                {
                    _linFrameCount = frameSpec.Length;
                    _mtx.ReleaseMutex();
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Init LIN    - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            _mtx.ReleaseMutex();
            return false;
        } // InitLinSchedule()

        /// <summary>
        /// Upload LIN frame data.
        /// </summary>
        /// <param name="start">Index of the first frame to upload.</param>
        /// <param name="frames">Frame specification, index 0 = ID, 1...6 = data, 7 = ID...</param>
        /// <returns></returns>
        public bool SendLinFrames(int start, byte[] frames)
        {
            if (start >= _linFrameCount || frames.Length > 49 ||
                (start + frames.Length / MaxFrameDataCount > _linFrameCount))
            {
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }
            if (!ReserveMutex(100))
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Send LIN    - NO MUTEX", MessageColorError);
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x12;
            buf[2] = (byte)(frames.Length / MaxFrameDataCount);
            buf[3] = (byte)start;
            frames.CopyTo(buf, 4);
            try
            {
                if (SendData(buf))
                {
                    _mtx.ReleaseMutex();
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Send LIN    - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            _mtx.ReleaseMutex();
            return false;
        } // SendLinFrames()

        /// <summary>
        /// Start the continuous execution of the LIN slave answers.
        /// </summary>
        /// <param name="repCount">0 = infinite, >0 number of repetitions.</param>
        /// <returns></returns>
        public bool StartLinSchedule(int repCount)
        {
            if (repCount > 255)
            {
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }
            if (!ReserveMutex(100))
            {
                if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Start LIN   - NO MUTEX", MessageColorError);
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x14;
            buf[2] = (byte)repCount;
            try
            {
                if (SendData(buf))
                {
                    _mtx.ReleaseMutex();
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Start LIN   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            _mtx.ReleaseMutex();
            return false;
        } // StartLinSchedule()

        /// <summary>
        /// Stop a schedule execution that had been started with repetitions = 0.
        /// </summary>
        /// <returns></returns>
        public bool StopLinSchedule()
        {
            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x15;
            try
            {
                if (SendData(buf))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Stop LIN    - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return false;
        } // StopLinSchedule()

        /// <summary>
        /// Download LIN frame data from the device.
        /// </summary>
        /// <param name="frameIx">Frame indices to download, max 10.</param>
        /// <param name="frames">Only on success: IDs, data and checksums.</param>
        /// <returns></returns>
        public bool GetLinFrames(byte[] frameIx, out byte[] frames)
        {
            frames = null;
            if (_linFrameCount == 0 || frameIx.Length > 10)
            {
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x13;
            buf[2] = (byte)(frameIx.Length);
            frameIx.CopyTo(buf, 3);
            try
            {
                if (_uc.Write(buf))
                {
                    if (_uc.Read(out buf) && CheckAnswer(buf))
                    {
                        if (buf[2] == 0)
                        {
                            if (EnableLog) CommonDataViewModel.AddApplicationMessage("Get LIN frames", "- missing slave answer", MessageColorError);
                        }
                        else
                        {
                            frames = new byte[7 * buf[2]];
                            for (int i = 0; i < frames.Length; i++)
                            {
                                frames[i] = buf[3 + i];
                            }
                            _lastError = 0;
                            return true;
                        }
                    }
                    _lastError = UC_RD_ERROR;
                }
                else _lastError = UC_WR_ERROR;
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get LIN     - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return false;
        } // GetLinFrames()

        /// <summary>
        /// Execute only a single LIN frame address by its index.
        /// </summary>
        /// <param name="index">Index of frame.</param>
        /// <returns></returns>
        public bool SingleLinFrame(int index)
        {
            if (index >= _linFrameCount)
            {
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Exec LIN    - NO MUTEX", MessageColorError);
                }
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x16;
            buf[2] = (byte)index;
            try
            {
                if (SendData(buf))
                {
                    _mtx.ReleaseMutex();
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Exec LIN    - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            _mtx.ReleaseMutex();
            return false;
        } // SingleLinFrame()

        #endregion

        #region Public methods for Universal UART schedule handling

        /// <summary>
        /// Send the UART initialization data to the device.
        /// </summary>
        /// <param name="count">Number of frame specification frames to add.</param>
        /// <returns>True on success. See LastError on failure.</returns>
        public bool InitUartSchedule(int count)
        {
            _uartFrameCount = 0;
            if (count > MaxUartFrames)
            {
                if (EnableLog) CommonDataViewModel.AddApplicationMessage("XMC", "Init UART   - too much frame specifications", MessageColorError);
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }
            if (!ReserveMutex(100))
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Init LIN    - NO MUTEX", MessageColorError);
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x20;
            buf[2] = (byte)count;

            _uc.Timeout = 100;
            try
            {
                if (SendData(buf))
                {
                    _uartFrameCount = count;
                    _mtx.ReleaseMutex();
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Init UART   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            _mtx.ReleaseMutex();
            return false;
        } // InitUartSchedule()

        /// <summary>
        /// Add UART frame data.
        /// </summary>
        /// <param name="start">Index of the first frame to upload.</param>
        /// <param name="frames">Frame specifications built from 0, header, 1...m, data, m+1, status</param>
        /// <returns></returns>
        public bool AddUartFrames(int start, byte[] frames)
        {
            if (start >= _uartFrameCount || frames.Length > MaxLinFrames ||
                start + frames.Length / (MaxFrameDataCount / 2) > _uartFrameCount)
            {
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x21;
            buf[2] = (byte)(start);
            buf[3] = (byte)(frames.Length / 3);
            frames.CopyTo(buf, 4);
            try
            {
                if (SendData(buf))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Add UART    - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return false;
        } // AddUartFrames()

        /// <summary>
        /// Wait until no transfer holds the mutex that blocks simultaneous transfers;
        /// InitUartSchedule has released it already.
        /// </summary>
        public void FinishUartSchedule()
        {
            if (ReserveMutex(100)) _mtx.ReleaseMutex();
        } // FinishUartSchedule()

        /// <summary>
        /// Upload UART frame data.
        /// </summary>
        /// <param name="start">Index of the first frame to upload.</param>
        /// <param name="count">Number of frames to set.</param>
        /// <param name="frames">Frame specification.</param>
        /// <returns></returns>
        public bool SendUartFrames(int start, int count, byte[] frames)
        {
            if (start >= _uartFrameCount || count > MaxFrameDataCount ||
                (start + count) > _uartFrameCount)
            {
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x22;
            buf[2] = (byte)(count);
            buf[3] = (byte)(start);
            frames.CopyTo(buf, 4);
            try
            {
                if (SendData(buf))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Send UART   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return false;
        } // SendUartFrames()

        /// <summary>
        /// Download UART frame data from the device.
        /// </summary>
        /// <param name="frameIx">Frame indices to download, max 10.</param>
        /// <param name="frames">Only on success: received data.</param>
        /// <returns></returns>
        public bool GetUartFrames(byte[] frameIx, out byte[] frames)
        {
            frames = null;

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x23;
            buf[2] = (byte)(frameIx.Length);
            frameIx.CopyTo(buf, 3);
            try
            {
                if (_uc.Write(buf))
                {
                    if (_uc.Read(out buf) && CheckAnswer(buf))
                    {
                        if (buf[2] != 0)
                        {
                            frames = new byte[buf[2]];
                            for (int i = 0; i < buf[2]; i++)
                            {
                                frames[i] = buf[3 + i];
                            }
                            _lastError = 0;
                            return true;
                        }
                    }
                    _lastError = UC_RD_ERROR;
                }
                else _lastError = UC_WR_ERROR;
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get UART    - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return false;
        } // GetUartFrames()

        /// <summary>
        /// Start a UART schedule execution.
        /// </summary>
        /// <param name="repCount">0 = infinite, >0 number of repetitions.</param>
        /// <returns></returns>
        public bool StartUartSchedule(int repCount)
        {
            Trace.WriteLine("+StartUartSchedule");
            if (repCount > 255)
            {
                _lastError = UC_PARAMETER_ERROR;
                return false;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x24;
            buf[2] = (byte)repCount;
            try
            {
                if (SendData(buf))
                {
                    Trace.WriteLine("-StartUartSchedule");
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Start UART  - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return false;
        } // StartUartSchedule()

        /// <summary>
        /// Stop a schedule execution that had been started with repetitions = 0.
        /// </summary>
        /// <returns></returns>
        public bool StopUartSchedule()
        {
            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x25;
            try
            {
                if (SendData(buf))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Stop UART   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return false;
        } // StopUartSchedule()

        /// <summary>
        /// Send frame data exceeding the HW buffer length.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="frameData"></param>
        /// <returns></returns>
        public bool SendUartLongFrame(int index, byte[] frameData)
        {
            // Maximum number of frame data bytes per packet
            const UInt32 MaxLenFrameData = 59;

            byte[] buf = new byte[UC_MAX_LENGTH];
            bool result = false;
            try
            {
                // Fragment the frame data above 59 byte into multiple packets
                for (int i = 0; i < frameData.Length; i+=(int)MaxLenFrameData)
                {
                    // Specify start command
                    buf[0] = 0x03;
                    buf[1] = 0x26;
                    buf[2] = (byte)(index);
                    buf[3] = (byte)(i);

                    // Binary fill frame data
                    int length = 0;
                    for (; length < MaxLenFrameData; length++)
                    {
                        if (i + length >= frameData.Length) break;
                        buf[5 + length] = frameData[i + length];
                    }
                    buf[4] = (byte)length;

                    // Send packed
                    result = SendData(buf);
                    if (!result) break;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Send long UART - " + ex.Message, MessageColorError);
                SetFatalError();
                result = false;
            }
            return result;
        } // SendUartLongFrame()

        /// <summary>
        /// Receive frame data exceeding the HW buffer length.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="length"></param>
        /// <param name="frameData"></param>
        /// <returns></returns>
        public bool GetUartLongFrame(int index, int length, out byte[] frameData)
        {
            frameData = null;

            byte[] buf = new byte[UC_MAX_LENGTH];
            int readBytes = 0;
            bool result = false;
            try
            {
                // Create request packet
                buf[0] = 0x03;
                buf[1] = 0x27;
                buf[2] = (byte)(index);
                result = SendData(buf);
                if (result)
                {
                    frameData = new byte[length];

                    // Get the first 64 bytes since it contains a packet header
                    while (readBytes < MaxLinFrames)
                    {
                        frameData[readBytes] = buf[2 + readBytes];
                        readBytes++;
                        if (readBytes >= frameData.Length) break;
                    }

                    // Create request packet
                    if (readBytes < length)
                    {
                        buf[0] = 0x27;
                        buf[1] = 0x01;
                        buf[2] = (byte)(index);
                        result = SendData(buf);
                        if (result)
                        {
                            while (readBytes < (MaxLinFrames * 2))
                            {
                                frameData[readBytes] = buf[2 + (readBytes - MaxLinFrames)];
                                readBytes++;
                                if (readBytes >= frameData.Length) break;
                            }
                        }
                    }

                    // Create request packet
                    if (result && readBytes < frameData.Length )
                    {
                        buf[0] = 0x27;
                        buf[1] = 0x02;
                        buf[2] = (byte)(index);
                        result = SendData(buf);
                        if (result)
                        {
                            while (readBytes < ((MaxLinFrames * 2) + 9))
                            {
                                frameData[readBytes] = buf[2 + (readBytes - 120)];
                                readBytes++;
                                if (readBytes >= frameData.Length) break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This exception has to be false because no answer will be accept by the stick
                CommonDataViewModel.AddApplicationMessage("XMC", "Get long UART  - " + ex.Message, MessageColorError);
                SetFatalError();
                result = false;
            }
            return result;
        } // GetUartLongFrame()

        #endregion

        #region Private Methods to support the public functionality

        /// <summary>
        /// Shut down the device on error occurrence after USB HW error.
        /// </summary>
        private void SetFatalError()
        {
            try
            {
                if (!_uc.Close()) _lastError = _uc.LastError;
            }
            catch (Exception)
            { }
            _connected = false;
            _lastError = UC_FATAL_ERROR;
        } // SetFatalError();

        /// <summary>
        /// Send a command to the device and wait for the response.
        /// </summary>
        /// <param name="data">Command to send and response to be received.</param>
        /// <returns>True on success. See LastError on failure.</returns>
        private bool SendData(byte[] data)
        {
            _lastError = UC_WR_ERROR;
            if (_uc.Write(data))
            {
                byte[] response;
                if (_uc.Read(out response))
                {
                    response.CopyTo(data, 0);
                    if (CheckAnswer(response))
                    {
                        _lastError = 0;
                        return true;
                    }
                    _lastError = UC_NOT_ACK + ((UInt32)data[1] << 8);
                }
                else _lastError = UC_RD_ERROR;
            }
            return false;
        } // SendData()

        /// <summary>
        /// Get the device's SW version.
        /// </summary>
        /// <returns>Array with major, minor and 16 bit build counter.</returns>
        private byte[] GetVersionBytes()
        {
            byte[] v = new byte[4];     // The version and build counter.

            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Get Version - NO MUTEX", MessageColorError);
                }
                _lastError = UC_FATAL_ERROR;
                return v;
            }

            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x01;
            buf[1] = 0x10;
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(buf))
                {
                    if (_uc.Read(out buf))
                    {
                        if (buf[0] != 0x11 || buf[1] != 0x55) _lastError = UC_WRONG_ANSWER;
                    }
                    else _lastError = UC_RD_ERROR;
                }
                else _lastError = UC_RD_ERROR;
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get Version - " + ex.Message, MessageColorError);
                _lastError = UC_FATAL_ERROR;
            }
            _mtx.ReleaseMutex();

            // Retrieve version and build data on success.
            if (0 == _lastError) for (int i = 0; i < 4; i++) v[i] = buf[i + 2];
            return v;
        } // GetVersionBytes()

        /// <summary>
        /// Helper function to send the first block of a block program operation.
        /// </summary>
        /// <param name="start">Address to program.</param>
        /// <returns>True on success. See LastError on failure.</returns>
        private bool ProgramBlock1(uint start)
        {
            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x01;
            buf[1] = 0x02;
            Uint32ToBytes(start, buf, 2);
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(buf))
                {
                    if (_uc.Read(out buf)) CheckAnswer(buf);
                    else _lastError = UC_RD_ERROR;
                }
                else _lastError = UC_RD_ERROR;
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "ProgramBlock1 - " + ex.Message, MessageColorError);
                _lastError = UC_FATAL_ERROR;
            }

            return 0 == _lastError;
        } // ProgramBlock1()

        /// <summary>
        /// Helper function to send the seconds block of a block program operation.
        /// </summary>
        /// <param name="binary">Data to write to flash.</param>
        /// <param name="index">Index from which to take 4 * 62 data bytes.</param>
        /// <returns></returns>
        private bool ProgramBlock2(byte[] binary, int index)
        {
            // Send four blocks with 62 bytes.
            for (byte pktNr = 0; pktNr < 4; pktNr++)
            {
                byte[] buf = new byte[UC_MAX_LENGTH];
                buf[0] = 0x02;
                buf[1] = (byte)(pktNr + 1);
                for (int i = 0; i < 62; i++)
                {
                    buf[2 + i] = binary[index + (pktNr * 62) + i];
                }

                _lastError = 0;
                _uc.Timeout = 100;
                try
                {
                    if (_uc.Write(buf))
                    {
                        if (_uc.Read(out buf)) CheckAnswer(buf);
                        else _lastError = UC_RD_ERROR;
                    }
                    else _lastError = UC_RD_ERROR;
                }
                catch (Exception ex)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "ProgramBlock2 - " + ex.Message, MessageColorError);
                    _lastError = UC_FATAL_ERROR;
                }
                if (_lastError != 0) break;
            }
            return 0 == _lastError;
        } // ProgramBlock2()

        /// <summary>
        /// Helper function to send the third block of a block program operation.
        /// </summary>
        /// <param name="binary">8 bytes of data to write to flash.</param>
        /// <param name="index">Index by which to offset the last 8 data bytes.</param>
        /// <returns></returns>
        private bool ProgramBlock3(byte[] binary, int index)
        {
            byte[] buf = new byte[UC_MAX_LENGTH];
            buf[0] = 0x03;
            buf[1] = 0x01;
            for (int i = 0; i < 8; i++)
            {
                buf[2 + i] = binary[index + (4 * 62) + i];
            }
            _lastError = 0;
            _uc.Timeout = 500;
            try
            {
                if (_uc.Write(buf))
                {
                    Thread.Sleep(100);
                    if (_uc.Read(out buf)) CheckAnswer(buf);
                    else _lastError = UC_RD_ERROR;
                }
                else _lastError = UC_RD_ERROR;
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "ProgramBlock3 - " + ex.Message, MessageColorError);
                _lastError = UC_FATAL_ERROR;
            }

            return 0 == _lastError;
        } // ProgramBlock3()

        /// <summary>
        /// Try to reserve the communication mutex.
        /// </summary>
        /// <param name="ms">Timeout in milliseconds.</param>
        /// <returns>True on success.</returns>
        private bool ReserveMutex(int ms)
        {
            return _mtx.WaitOne(ms);
        } // ReserveMutex()

        #endregion

        #region Conversions
        ///
        /// Convert in and out format.
        ///
        /// Convert BigEndinan MSB first format to internal XMC C Unit8
        /// representation DataFlash IFX.
        /// GetVersion, GetMemorySetting, ProgramCRC(valid only GET), SendData with answer
        /// 
        public uint BytesToUint32(byte[] ba, int index)
        {
            uint result = (uint)ba[index++] << 24;
            result += (uint)ba[index++] << 16;
            result += (uint)ba[index++] << 8;
            result += ba[index];

            return result;
        } // BytesToUint32()

        /// <summary>
        /// Convert internal representation to MSB first transmission format.
        /// </summary>
        /// <param name="v"></param>
        /// <param name="ba"></param>
        /// <param name="index"></param>
        public void Uint32ToBytes(uint v, byte[] ba, int index)
        {
            if (this.PID == 129)
            {
                ba[index++] = (byte)((v >> 24) & 0x0FF);
                ba[index++] = (byte)((v >> 16) & 0x0FF);
                ba[index++] = (byte)((v >> 8) & 0x0FF);
                ba[index] = (byte)(v & 0x0FF);
            }
            else
            {
                ba[index++] = (byte)((v) & 0x0FF);
                ba[index++] = (byte)((v >> 8) & 0x0FF);
                ba[index++] = (byte)((v >> 16) & 0x0FF);
                ba[index] = (byte)((v >> 24) & 0x0FF);
            }
        } // Uint32ToBytes()

        public void Uint16ToBytes(uint v, byte[] ba, int index)
        {
            if (PID == 129)
            {
                ba[index++] = (byte)((v) & 0x0FF);
                ba[index] = (byte)((v >> 8) & 0x0FF);
            }
            else
            {
                ba[index++] = (byte)((v >> 8) & 0x0FF);
                ba[index] = (byte)((v) & 0x0FF);
            }
        }

        private bool CheckAnswer(byte [] data)
        {
            if (data[0] != 0x11 || data[1] != 0x55) 
            { 
                _lastError = UC_WRONG_ANSWER; 
                return false; 
            }

            return true;
        }
        #endregion
        #region Public helper classes

        /// <summary>
        /// Representation of memory layout information of the integrated flash.
        /// </summary>
        public class MemoryInfo
        {
            public UInt32 FlashStartAddress { get; set; }
            public UInt32 FlashEndAddress { get; set; }
            public UInt32 ApplicationStartAddress { get; set; }
            public UInt32 FlashCrcAddress { get; set; }
            public UInt32 ReferenceCrc { get; set; }
            public UInt32 InternalCrc { get; set; }

            public MemoryInfo()
            {
                FlashStartAddress = FLASH_START;
                FlashEndAddress = FLASH_END;
                ApplicationStartAddress = FLASH_START;
                FlashCrcAddress = FlashStartAddress + 0x1c;
                ReferenceCrc = 0;
                InternalCrc = 0;
            } // MemoryInfo()
        } // MemoryInfo()

        #endregion
    }
}
