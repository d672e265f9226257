/*
 * Drives a bootstrap loader on a target node through one USB stick, wrapped by an XmcCommander.
 * Connect opens the stick, configures the node address and supply pin, loads a delay table chosen
 * by baud rate and enters the bootloader. Most public NVM operations follow the same pattern:
 * reset LastErrorCode, the success flag and the progress bar; spin on Reserve until the mutex is
 * held; create a BslNormalLin, BslFastLin or BslUart object on the shared commander for the
 * configured connection mode; send the command and wait for its schedule; then finish with
 * CheckError and Release. Results are reported through Success, LastErrorCode and progress rather
 * than return values. Configuration and hex-file data come from the shared AppComponents state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using BSL_Tools.Settings;
using BSL_Tools.FrameGenerator;

namespace BSL_Tools.BootstrapLoader
{
    /// <summary>
    /// This class provides all functions to handle NVM access.
    /// </summary>
    public class BslInterface
    {
        #region members

        /// <summary>
        /// Guards exclusive use of the commander. Reserve takes it and Release frees it. A Mutex
        /// belongs to the thread that acquired it, so Release must run on the same thread as the
        /// matching Reserve.
        /// </summary>
        private Mutex _mutex;
        /// <summary>
        /// Flag that the execution of a request (NVM access) is running
        /// </summary>
        public bool IsExecuting { get; set; }

        /// <summary>
        /// Flag to allow device events
        /// </summary>
        public bool GuiMode { get; set; }

        /// <summary>
        /// Flag to activate verbose logging
        /// </summary>
        public bool Verbose { get; set; }

        /// <summary>
        /// Flag if device is connected
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// If a command was successfully this flag will be true
        /// </summary>
        private bool _lastCommandSuccess;
        /// <summary>
        /// Return of the last executed command
        /// </summary>
        public bool Success 
        { 
            get
            {
                return _lastCommandSuccess;
            } 
        }

        /// <summary>
        /// The last occurred LIN error will be stored, if any
        /// </summary>
        public byte LastErrorCode { get; private set; }

        /// <summary>
        /// The one commander that every Bsl object created in this class sends its frames through.
        /// Connect opens it, Disconnect and failed connects close it, and CheckError reads its
        /// LastError.
        /// </summary>
        private XmcCommander _xc;
        /// <summary>
        /// node address of the acc
        /// </summary>
        private byte _nad;

        #endregion

        #region properties

        /// <summary>
        /// Getter/Setter for the firmware version
        /// </summary>
        public VersionEntry FwVersion { get; set; }

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public BslInterface()
        {
            // The mutex is created without an initial owner, so the first Reserve gets it
            // immediately.
            _mutex = new Mutex();
            // Placeholder shown until Connect replaces it with the version reported by the device
            // through GetVersionInfo.
            FwVersion = new VersionEntry() { name = "XMC Firmware", v_major = 0, v_minor = 0, v_sub1 = 0, v_sub2 = 0, 
                vtext = "(not yet connected)", id = "Firmware"} ;
            IsExecuting = false;
            GuiMode = true;
            Verbose = false;
            IsConnected = false;
            _xc = new XmcCommander();
            LastErrorCode = 0;
            // LogMode is a static member of UsbComm, so this setting applies to every UsbComm user
            // in the process, not only to this instance.
            UsbComm.LogMode = UsbComm.CommandoLogMode.TleFirmware;
        }

        /// <summary>
        /// This function connects the BSL to the acc system
        /// </summary>
        /// <param name="nad">Node address of the ACC</param>
        /// <param name="vsPin">Pin number for voltage supply</param>
        /// <returns></returns>
        public bool Connect(byte nad, byte vsPin)
        {
            // Cleared first so that an error from an earlier attempt is not reported again. A call
            // made while already connected skips the whole block and just returns true.
            LastErrorCode = BasicFrame.LinAck;
            if (IsConnected == false)
            {
                // The stick's product ID must be selected before Open so that the commander opens
                // the right device.
                _xc.PID = XmcCommander.BslStickPid;
                _xc.EnableLog = Verbose;
                // From here on IsConnected tracks each step. Any step that fails sets it false,
                // and the stick is closed further down.
                IsConnected = _xc.Open(1);
                if (IsConnected == true)
                {
                    _nad = nad;
                    bool success = false;
                    // Up to three Configure attempts, with a 100 ms pause after each failure. For
                    // example, two failures followed by a success cost about 200 ms of sleep
                    // before the version query runs.
                    for (int i = 0; i < 3; i++)
                    {
                        success = _xc.Configure(_nad, vsPin);
                        if (success == true)
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }
                    if (success == true)
                    {
                        // Replaces the placeholder version with the one read from the device.
                        FwVersion = _xc.GetVersionInfo();
                        if (IsConnected == true)
                        {
                            // The delay table depends only on the configured baud rate: below
                            // 38400 the first table is sent, and at 38400 or above the second.
                            // SetDelayTable's result becomes the connection state.
                            if (AppComponents.BslConfiguration.Baudrate < 38400)
                            {
                                IsConnected = _xc.SetDelayTable(new byte[] { 0x00, 0x03, 0x05, 0x0A, 0x14, 0x1E, 0x78, 0xC8 });
                            }
                            else
                            {
                                IsConnected = _xc.SetDelayTable(new byte[] { 0x00, 0x01, 0x03, 0x05, 0x0A, 0x14, 0x50, 0x78 });
                            }
                        }
                        if (IsConnected == true)
                        {
                            // The bootloader entry handshake is the last step. Its result decides
                            // whether the connection counts as established.
                            IsConnected = EnterBootLoader();
                        }
                        // A failed delay table or bootloader entry closes the stick, so the next
                        // Connect starts again from Open.
                        if (IsConnected == false)
                        {
                            _xc.Close();
                        }
                    }
                    else
                    {
                        // All three Configure attempts failed, so the stick is closed and the
                        // instance is left disconnected.
                        _xc.Close();
                        IsConnected = false;
                    }
                }
            }
            // True either when this call connected successfully or when the instance was already
            // connected on entry.
            return IsConnected;
        }

        /// <summary>
        /// Function check voltage supply is connected and communication channels are ready for
        /// use.
        /// </summary>
        /// <returns></returns>
        public bool IsReady()
        {
            // The product ID is set on every call because IsReady may run before any Connect. An
            // already connected instance reports ready without asking the stick.
            _xc.PID = XmcCommander.BslStickPid;
            if (IsConnected == true)
            {
                return true;
            }
            return _xc.IsReady();
        }

        /// <summary>
        /// This function disconnects the BSL from the acc system.
        /// </summary>
        public bool Disconnect()
        {
            // The state is cleared before Close. The result is whatever the commander's Close
            // returns, even when nothing was open.
            LastErrorCode = BasicFrame.LinAck;
            IsConnected = false;
            return _xc.Close();
        }

        #region bsl commands

        /// <summary>
        /// This function executes the initialisation of the bootloader
        /// </summary>
        private bool EnterBootLoader()
        {
            // Only a successful mode branch sets this true. A null configuration or a mode not
            // listed in the switch leaves it false without sending anything.
            _lastCommandSuccess = false;
            AppComponents.SetProgressValue(0);
            if (AppComponents.BslConfiguration != null)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("BSL", "starting bootloader...",AppComponents.MessageColorInfo);
                // Each mode gets its own short-lived BSL object bound to the shared commander.
                // FastLIN and FastLINOnly share the fast-LIN handshake.
                switch (AppComponents.BslConfiguration.ConnectionMode)
                {
                    case ConnectionMode.NormalLIN:
                        {
                            BslNormalLin bsl = new BslNormalLin(_xc);
                            if ( bsl.EnterBootLoader() == true )
                            {
                                _lastCommandSuccess = true;
                            }
                            else
                            {
                                // The device's answer is kept so the caller can show why entry
                                // failed. On success LastErrorCode keeps the value Connect set.
                                LastErrorCode = bsl.LinAnswer;
                            }
                            break;
                        }
                    case ConnectionMode.FastLIN:
                    case ConnectionMode.FastLINOnly:
                        {
                            BslFastLin bsl = new BslFastLin(_xc);
                            if ( bsl.EnterBootLoader() == true )
                            {
                                _lastCommandSuccess = true;
                            }
                            else
                            {
                                LastErrorCode = bsl.LinAnswer;
                            }
                            break;
                        }
                    case ConnectionMode.UART:
                        {
                            BslUart bsl = new BslUart(_xc);
                            if ( bsl.EnterBootLoader() == true )
                            {
                                _lastCommandSuccess = true;
                            }
                            else
                            {
                                LastErrorCode = bsl.LinAnswer;
                            }
                            break;
                        }
                }
            }
            // An error message is only posted when a mode branch stored a non-ack answer. It goes
            // straight to the message list and does not pass through LogMessage.
            if ( LastErrorCode != BasicFrame.LinAck)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("BSL", "cannot connect: " + 
                    BasicFrame.GetAnswer(LastErrorCode), AppComponents.MessageColorError);
            }            
            // CheckError may clear IsConnected if the stick reported a fatal error. Connect then
            // overwrites IsConnected with this method's return value.
            CheckError();
            return _lastCommandSuccess;
        }
        
        /// <summary>
        /// This function erases NVM
        /// </summary>
        public void Erase()
        {
            // Starts as a generic error. Each erase path below overwrites LastErrorCode with its
            // own result code.
            LastErrorCode = BasicFrame.LinGenericError;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;
            // wait for exclusive access until timeout
            while (Reserve() == false)
            {
                // waiting ...
            }

            // Range and used-page erase are only offered in expert mode. Outside expert mode a
            // full-chip erase runs whatever EraseMode holds.
            if (AppComponents.CommonDataViewModel.ExpertMode && AppComponents.BslConfiguration.EraseMode == EraseMode.range)
            {
                LogMessage("BSL erase", string.Format("range 0x{0:X8}-0x{1:X8}", AppComponents.BslConfiguration.EraseStart, 
                    AppComponents.BslConfiguration.EraseEnd), AppComponents.MessageColorInfo);
                // EraseRange splits the configured range into up to three passes around 4 kB
                // boundaries.
                _lastCommandSuccess = EraseRange(AppComponents.BslConfiguration.EraseStart, AppComponents.BslConfiguration.EraseEnd);
            }
            else if (AppComponents.CommonDataViewModel.ExpertMode && AppComponents.BslConfiguration.EraseMode == EraseMode.used)
            {
                // The logged addresses are the configured ones before EraseUsed replaces them with
                // the hex file's page-aligned span.
                LogMessage("BSL erase", string.Format("used pages 0x{0:X8}-0x{1:X8}", 
                    AppComponents.BslConfiguration.EraseStart, AppComponents.BslConfiguration.EraseEnd), AppComponents.MessageColorInfo);
                _lastCommandSuccess = EraseUsed();
            }
            else
            {
                LogMessage("BSL erase", "full chip", AppComponents.MessageColorInfo);
                _lastCommandSuccess = EraseFull();
            }
            // Runs before Release so that a lost stick is noticed while the mutex is still held.
            CheckError();
            Release();
        }

        /// <summary>
        /// Only the commander's fatal error code marks the device as disconnected. Other errors
        /// leave IsConnected unchanged. Every operation calls this at its end so the connection
        /// flag follows the stick.
        /// </summary>
        private void CheckError()
        {
            if (_xc.LastError == UsbComm.UC_FATAL_ERROR)
            {
                // Device is disconnected
                IsConnected = false;
            }
        }

        /// <summary>
        /// This function download data to acc flash memory
        /// </summary>
        /// <param name="start">Start address</param>
        /// <param name="end">End address</param>
        /// <param name="data">Data to write</param>
        public void Write(uint start, uint end, byte[] data)
        {
            // Write moves data in 128-byte blocks. NVM blocks are programmed one by one, and each
            // waits for its schedule before the next is sent.
            LastErrorCode = BasicFrame.LinAck;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;
            // Default schedule timeout. Only NormalLIN changes it below.
            uint waitTimeout = 500;
            bool firstBlock = true;
            // wait for exclusive access until timeout
            while (Reserve() == false)
            {
                // waiting ...
            }

            // Declared as BslNormalLin because BslFastLin and BslUart are assigned to the same
            // variable. Any mode other than the LIN ones uses the UART object.
            BslNormalLin bsl;
            switch (AppComponents.BslConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN:
                    bsl = new BslNormalLin(_xc);
                    // NormalLIN at 9600 baud waits up to 3000 ms per block. Any other NormalLIN
                    // baud rate waits 1500 ms.
                    waitTimeout = AppComponents.BslConfiguration.Baudrate == 9600 ? 3000u : 1500u;
                    break;
                case ConnectionMode.FastLIN:
                case ConnectionMode.FastLINOnly:
                    bsl = new BslFastLin(_xc);
                    break;
                default:
                    bsl = new BslUart(_xc);
                    break;
            }

            // The total length is fixed here and is used both for progress and to find each
            // block's offset into data. For start 0x1000 and end 0x1100 it is 256. After one block
            // start is 0x1080, so the offset is 256 - (0x1100 - 0x1080) = 128.
            uint bytesToWrite = end - start;
            while (start < end)
            {
                // Progress is measured from the loaded hex file's lowest address, not from the
                // start argument.
                AppComponents.SetProgressValue((int)(100 * (start - AppComponents.CommonDataViewModel.HexFile.LowestAddress) / bytesToWrite));
                // IsInNvm is checked for the whole remaining range from start to end, not just for
                // the current block.
                if (AppComponents.BslConfiguration.IsInNvm(start, end))
                {
                    // Skip jumps past the bytes already sent, and Take(128) gives the next block,
                    // which is shorter when fewer bytes remain. The third argument is true for
                    // every block after the first; the fourth is always true.
                    if (bsl.ProgramNvm(start, data.Skip((int)(bytesToWrite - (end - start))).Take(128).ToArray(), firstBlock == false, true) == false)
                    {
                        LogMessage("Download", "NVM programming error at 0x" + start.ToString("X"), AppComponents.MessageColorError);
                        break;
                    }
                }
                else
                {
                    // The RAM branch sends the whole data array in one WriteRam call. Either
                    // result ends the loop, and only a failure is logged.
                    if (bsl.WriteRam(start, data, firstBlock == false) == true)
                    {
                        break;
                    }
                    else
                    {
                        LogMessage("Download", "RAM write error at 0x" + start.ToString("X"), AppComponents.MessageColorError);
                        break;
                    }
                }
                // wait for schedule completion
                _lastCommandSuccess = bsl.WaitForSchedule(waitTimeout);
                if (_lastCommandSuccess == false)
                {
                    break;
                }
                // The download check is overwritten by each block, so Success reflects the latest
                // block.
                _lastCommandSuccess = bsl.IsDownloadSuccess();

                firstBlock = false;
                // Blocks are always 128 bytes apart, so start may step past end on the last
                // partial block, which ends the loop.
                start += 128;
            }
            CheckError();
            Release();
        }

        /// <summary>
        /// This function downloads hex file data to acc flash memory
        /// </summary>
        public void Download()
        {
            LastErrorCode = BasicFrame.LinAck;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;
            LogMessage("BSL download", "hex file", AppComponents.MessageColorInfo);
            // Nothing is reserved yet, so these early returns need no Release.
            if (AppComponents.CommonDataViewModel.HexFile == null || AppComponents.CommonDataViewModel.HexFile.IsLoaded == false)
            {
                LogMessage("BSL download", "no hex file loaded", AppComponents.MessageColorError);
                return;
            }

            // Outside expert mode, both the lowest and highest hex addresses must lie in
            // [NvmStart, NvmStart + NvmSize). For example, with NvmStart 0x1000 and size 0x800,
            // any address from 0x1000 to 0x17FF is accepted and 0x1800 is rejected.
            if(AppComponents.CommonDataViewModel.ExpertMode == false)
            {
                if (AppComponents.CommonDataViewModel.HexFile.LowestAddress < AppComponents.BslConfiguration.NvmStart ||
                    AppComponents.CommonDataViewModel.HexFile.HighestAddress < AppComponents.BslConfiguration.NvmStart ||
                    AppComponents.CommonDataViewModel.HexFile.LowestAddress >= (AppComponents.BslConfiguration.NvmStart +
                    AppComponents.BslConfiguration.NvmSize) ||
                    AppComponents.CommonDataViewModel.HexFile.HighestAddress >= (AppComponents.BslConfiguration.NvmStart +
                    AppComponents.BslConfiguration.NvmSize))
                {
                    LogMessage("BSL download", "hex file is not located in NVM", AppComponents.MessageColorError);
                    return;
                }
            }
            if (AppComponents.BslConfiguration == null)
            {
                LogMessage("BSL download", "invalid configuration", AppComponents.MessageColorError);
                return;
            }

            // wait for exclusive access until timeout
            while (Reserve() == false)
            {
                // waiting ...
            }

            // NormalLIN downloads one 128-byte page per command. Every other mode goes through
            // DownloadUart, which sends runs of up to 28 consecutive used pages per command.
            if (AppComponents.BslConfiguration.ConnectionMode == ConnectionMode.NormalLIN)
            {
                _lastCommandSuccess = DownloadLin();
            }
            else
            {
                _lastCommandSuccess = DownloadUart();
            }
            CheckError();
            Release();
        }

        /// <summary>
        /// Writes one 100TP page through the UART BSL object. The same mode rule applies as for
        /// reading: anything except NormalLIN is accepted.
        /// </summary>
        public void WriteTp100Page(byte page, byte[] data)
        {
            LastErrorCode = BasicFrame.LinAck;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;
            LogMessage("BSL write TP100", "page " + page, AppComponents.MessageColorInfo);

            // wait for exclusive access until timeout
            while (Reserve() == false)
            {
                // waiting ...
            }

            if (AppComponents.BslConfiguration != null)
            {
                // Every mode except NormalLIN, FastLIN included, uses the UART object for 100TP
                // access.
                if (AppComponents.BslConfiguration.ConnectionMode != ConnectionMode.NormalLIN)
                {
                    BslUart bsl = new BslUart(_xc);
                    _lastCommandSuccess = bsl.Program100Tp(page, data);
                    if (_lastCommandSuccess == true)
                    {
                        // wait for schedule completion
                        _lastCommandSuccess = bsl.WaitForSchedule(500);
                        if (_lastCommandSuccess == true)
                        {
                            byte[] frames;
                            byte[] request = { 0x01, 0x05 };
                            // After the schedule finishes, the stick's stored frames are fetched
                            // with this fixed request. The first byte is the header answer and the
                            // second the EOT answer; both must equal the ack code for the write to
                            // count as successful.
                            _lastCommandSuccess = _xc.GetUartFrames(request, out frames);
                            if ((_lastCommandSuccess == true) && (frames != null))
                            {
                                if (frames[0] == BasicFrame.LinAck) // RESPONSE_ERROR must be 0x55 to show no error
                                {
                                    if (frames[1] == BasicFrame.LinAck)
                                    {
                                        // Already true from the schedule wait; set again here only
                                        // on the path where both answers matched.
                                        _lastCommandSuccess = true;
                                    }
                                    else
                                    {
                                        LogMessage("Schedule", "LIN EOT answer " + frames[1].ToString("X2"), AppComponents.MessageColorError);
                                    }
                                }
                                else
                                {
                                    LogMessage("Schedule", "LIN header answer " + frames[0].ToString("X2"), AppComponents.MessageColorError);
                                }
                            }
                            else
                            {
                                LogMessage("Schedule", "is finished erroneous", AppComponents.MessageColorError);
                            }
                        }
                    }
                    else
                    {
                        LogMessage("Schedule", "is not started", AppComponents.MessageColorError);
                    }
                    // One summary error is logged for any failing step, in addition to the step's
                    // own message.
                    if (_lastCommandSuccess == false)
                    {
                        LogMessage("Download", "100TP write error", AppComponents.MessageColorError);
                    }
                }
                else
                {
                    LogMessage("Download", "100TP is not available in LIN mode!", AppComponents.MessageColorError);
                }
            }
            // CheckError and Release run even when the configuration was null and nothing was
            // sent.
            CheckError();
            Release();
        }

        /// <summary>
        /// Verify reads back the NVM pages that the loaded hex file marks as used, in chunks of up
        /// to eight 128-byte pages, and compares them byte by byte with the file's data.
        /// </summary>
        public void Verify()
        {
            _lastCommandSuccess = false;
            LastErrorCode = BasicFrame.LinAck;
            AppComponents.SetProgressValue(0);
            // In NormalLIN mode the method returns before reserving the mutex, with Success false
            // and no message.
            if (AppComponents.BslConfiguration.ConnectionMode == ConnectionMode.NormalLIN)
            {
                return;
            }
            // Start time for the duration written to the trace output at the end.
            DateTime timeStamp = DateTime.Now;

            if (AppComponents.BslConfiguration != null)
            {
                if (AppComponents.BslConfiguration.ConnectionMode == ConnectionMode.NormalLIN)
                {
                    LogMessage("Verify", "not available in LIN mode!", AppComponents.MessageColorError);
                    return;
                }
            }

            if (AppComponents.CommonDataViewModel.HexFile == null || AppComponents.CommonDataViewModel.HexFile.IsLoaded == false)
            {
                LogMessage("BSL verify", "no hex file loaded", AppComponents.MessageColorError);
                return;
            }

            // wait for exclusive access until timeout
            while (Reserve() == false)
            {
                // waiting ...
            }
            BslUart bsl = new BslUart(_xc);
            LogMessage("BSL verify", "flash content", AppComponents.MessageColorInfo);

            int cntVerifyError = 0;
            // Assumed successful until a read failure or a byte mismatch clears it.
            _lastCommandSuccess = true;
            LastErrorCode = BasicFrame.LinAck;
            uint address = AppComponents.CommonDataViewModel.HexFile.LowestAddress;
            while (address < AppComponents.CommonDataViewModel.HexFile.HighestAddress)
            {
                // A progress line is logged at the first address and at every 4 kB boundary (low
                // 12 bits zero).
                if (address == AppComponents.CommonDataViewModel.HexFile.LowestAddress || (address & 0xFFF) == 0)
                {
                    LogMessage("Verify", "verifying at 0x" + address.ToString("X8"), AppComponents.MessageColorInfo);
                }
                // Progress is the position within the hex file's span, from lowest to highest
                // address.
                AppComponents.SetProgressValue((int)((address - AppComponents.CommonDataViewModel.HexFile.LowestAddress) * 100 /
                    (AppComponents.CommonDataViewModel.HexFile.HighestAddress - AppComponents.CommonDataViewModel.HexFile.LowestAddress)));

                // A page the hex file does not use is skipped to the next 128-byte boundary; for
                // example, 0x1010 moves on to 0x1080.
                if (AppComponents.CommonDataViewModel.HexFile.GetPageState(address) != NvmContent.NvmState.Used)
                {
                    address = (address + 128) & 0xFFFFFF80;
                    continue;
                }
                // Extends the chunk over up to seven more consecutive used pages. Example: address
                // 0x1000 with pages up to 0x11FF used and 0x1200 unused ends with nextAddress
                // 0x1200, so the chunk is 512 bytes.
                uint nextAddress = (address + 128) & 0xFFFFFF80;
                uint count;
                for (count = 1; count < 8; count++)
                {
                    if (AppComponents.CommonDataViewModel.HexFile.GetPageState(nextAddress) != NvmContent.NvmState.Used ||
                        nextAddress > AppComponents.CommonDataViewModel.HexFile.HighestAddress)
                    {
                        break;
                    }
                    nextAddress += 128;
                }
                // Clamps the chunk so it stops at the file's last byte. With a highest address of
                // 0x123F, nextAddress becomes 0x1240.
                if (nextAddress > AppComponents.CommonDataViewModel.HexFile.HighestAddress)
                {
                    nextAddress = AppComponents.CommonDataViewModel.HexFile.HighestAddress + 1;
                }
                // count changes meaning here, from a page counter to the chunk length in bytes.
                count = nextAddress - address;
                byte[] originData = AppComponents.CommonDataViewModel.HexFile.GetData(address, count);
                byte[] readOutData;
                // A failed read stops verification, and the device's answer is stored as the error
                // code.
                if (!bsl.ReadNvm(address, count, out readOutData, true))
                {
                    LogMessage("Verify", "NVM read error", AppComponents.MessageColorError);
                    _lastCommandSuccess = false;
                    LastErrorCode = bsl.LinAnswer;
                    break;
                }
                // Each differing byte is logged with its address and both values, and sets the
                // verify error code.
                for (int i = 0; i < count; i++)
                {
                    if (originData[i] != readOutData[i])
                    {
                        _lastCommandSuccess = false;
                        LastErrorCode = BasicFrame.LinVerifyError;
                        LogMessage("Verify", "verify error at 0x" + (address + i).ToString("X8") + " hex file 0x" + originData[i].ToString("x2") +
                            "!= NVM 0x" + readOutData[i].ToString("X2"), AppComponents.MessageColorError);
                        // The post-increment compares the old count, so the loop breaks on the
                        // 18th mismatch. The check below then ends the outer loop as well.
                        if (cntVerifyError++ > 16)
                        {
                            break;
                        }
                    }
                }
                if (cntVerifyError > 16)
                {
                    break;
                }
                // Moves to the first byte after the chunk just compared.
                address += count;
            }
            CheckError();
            Release();
            // The duration is only written to the trace output, not to the message list.
            Trace.WriteLine("Verify duration: " + DateTime.Now.Subtract(timeStamp).TotalSeconds.ToString("N3") + "s");
        }

        /// <summary>
        /// Sends a one-byte protection password. NormalLIN goes to ProtectionLin and every other
        /// mode to ProtectionUart; a null configuration leaves Success false.
        /// </summary>
        public void Protection(byte password)
        {
            _lastCommandSuccess = false;
            LastErrorCode = BasicFrame.LinAck;
            AppComponents.SetProgressValue(0);

            // wait for exclusive access until timeout
            while (Reserve() == false)
            {
                // waiting ...
            }

            // The password value is written to the message log in hex.
            LogMessage("BSL protection", "send password 0x" + password.ToString("X2"), AppComponents.MessageColorInfo);
            if (AppComponents.BslConfiguration != null)
            {
                if (AppComponents.BslConfiguration.ConnectionMode == ConnectionMode.NormalLIN)
                {
                    _lastCommandSuccess = ProtectionLin(password);
                }
                else
                {
                    _lastCommandSuccess = ProtectionUart(password);
                }
            }
            CheckError();
            Release();
        }

        /// <summary>
        /// 64-bit overload with the same flow as the one-byte version.
        /// </summary>
        public void Protection(ulong password)
        {
            _lastCommandSuccess = false;
            LastErrorCode = BasicFrame.LinAck;
            AppComponents.SetProgressValue(0);

            // wait for exclusive access until timeout
            while (Reserve() == false)
            {
                // waiting ...
            }

            // The X2 format sets a minimum of two digits, so the full 64-bit value is printed.
            LogMessage("BSL protection", "send password 0x" + password.ToString("X2"), AppComponents.MessageColorInfo);
            if (AppComponents.BslConfiguration != null)
            {
                if (AppComponents.BslConfiguration.ConnectionMode == ConnectionMode.NormalLIN)
                {
                    _lastCommandSuccess = ProtectionLin(password);
                }
                else
                {
                    _lastCommandSuccess = ProtectionUart(password);
                }
            }
            CheckError();
            Release();
        }

        /// <summary>
        /// Starts the downloaded application in NVM or RAM. Progress shows 10 before the mutex
        /// wait, 20 once the mutex is held, and 100 only on success.
        /// </summary>
        public void Run(bool inNvm)
        {
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;
            AppComponents.SetProgressValue(10);

            // wait for exclusive access until timeout
            while (Reserve() == false)
            {
                // waiting ...
            }

            // LastErrorCode is not reset here. RunLin and RunUart set it, so a null configuration
            // keeps the previous code.
            LogMessage("BSL run", "application in " + (inNvm == true ? "NVM" : "RAM"), AppComponents.MessageColorInfo);
            AppComponents.SetProgressValue(20);
            if (AppComponents.BslConfiguration != null)
            {
                if (AppComponents.BslConfiguration.ConnectionMode == ConnectionMode.NormalLIN)
                {
                    _lastCommandSuccess = RunLin(inNvm);
                }
                else
                {
                    _lastCommandSuccess = RunUart(inNvm);
                }
            }
            if (_lastCommandSuccess == true)
            {
                AppComponents.SetProgressValue(100);
            }
            CheckError();
            Release();
        }

        /// <summary>
        /// Reads the inclusive range start..end from NVM through the UART BSL object. data stays
        /// null on every failure path.
        /// </summary>
        public void ReadOut(uint start, uint end, out byte[] data)
        {
            data = null;
            _lastCommandSuccess = false;
            // Starts as a timeout, so every early return reports that code.
            LastErrorCode = BasicFrame.LinTimeout;
            // NormalLIN returns immediately with data null and no message.
            if (AppComponents.BslConfiguration.ConnectionMode == ConnectionMode.NormalLIN)
            {
                return;
            }
            // start must be 128-byte aligned (low 7 bits zero) and the range must lie inside NVM.
            // The error is shown in a modal MessageBox whatever GuiMode is.
            if ((!AppComponents.BslConfiguration.IsInNvm(start, end)) || ((start & 0x7F) != 0))
            {
                MessageBox.Show("Invalid range defined! The start and end addresses must be inside of the NVM area.",
                    "Range error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // wait for exclusive access until timeout
            while (Reserve() == false)
            {
                // waiting ...
            }

            BslUart bsl = new BslUart(_xc);
            // end is inclusive, so the length is end - start + 1; for example, 0x1000..0x13FF
            // reads 1024 bytes.
            if (bsl.ReadNvm(start, (end - start + 1), out data, true) == true)
            {
                _lastCommandSuccess = true;
                LastErrorCode = BasicFrame.LinAck;
            }
            else
            {
                LogMessage("BSL read out", "finished with error", AppComponents.MessageColorError);
                // Cleared again so a partial buffer from the failed read is not handed to the
                // caller.
                data = null;
                LastErrorCode = bsl.LinAnswer;
            }
            CheckError();
            Release();
        }

        /// <summary>
        /// Do the read out in blocks of 1024 Bytes, save the read out to file. 
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public void ReadOut(string fileName, uint start, uint end)
        {
            // Each block is read with the overload above, which takes and releases the mutex
            // itself. This method therefore never holds the mutex across blocks.
            LogMessage("BSL read out", "file " + fileName, AppComponents.MessageColorInfo);
            DateTime startTime = DateTime.Now;
            LastErrorCode = BasicFrame.LinTimeout;
            // Sized for the inclusive range.
            byte[] result = new byte[end - start + 1];
            int resultIndex = 0;
            // do the read-out in block of 1024 Bytes
            uint range = start;
            byte[] data;
            uint endBlock;
            while (resultIndex < result.Length)
            {
                // Progress runs from start to end.
                AppComponents.SetProgressValue((int)(100 * (range - start) / (end - start)));
                // With range 128-byte aligned, each block is 1024 bytes, except the last, which
                // stops at end. Example: start 0x1000 and end 0x14FF read 0x1000..0x13FF, then
                // 0x1400..0x14FF.
                endBlock = System.Math.Min((range + 1024) & 0xFFFFFF80, end + 1);
                ReadOut(range, endBlock - 1, out data);
                // A failed block ends the method without writing a file. Success keeps the false
                // value set by the failed read.
                if (data == null)
                {
                    return;
                }
                // make result
                if (resultIndex == 0 || (range & 0xFFF) == 0)
                {
                    // Logs at the first block and at each 4 kB boundary.
                    LogMessage("Read Out", string.Format("reading at 0x{0:X8}", start + resultIndex), AppComponents.MessageColorInfo);
                }
                // Blocks are appended in order, and both resultIndex and range advance by the
                // length actually read.
                data.CopyTo(result, resultIndex);
                resultIndex += data.Length;
                range += (uint)data.Length;
            }
            // The file is built to cover the read range, filled with the result, and saved. Save's
            // result alone decides Success.
            HexFile hf = new HexFile() {Name = fileName }; 
            hf.CreateFile(start, end - start + 1);
            hf.SetData(start, result);
            if (hf.Save(start, result) == true)
            {
                _lastCommandSuccess = true;
                LogMessage("BSL read out", "file " + fileName + " written.", AppComponents.MessageColorInfo);
            }
            else
            {
                _lastCommandSuccess = false;
                LogMessage("BSL read out", "ERROR: " + hf.LastErrorText, AppComponents.MessageColorError);
            }
            // The read duration is only traced.
            Trace.WriteLine("Read out duration: " + DateTime.Now.Subtract(startTime).TotalSeconds.ToString("N3") + "s");
        }

        /// <summary>
        /// Reads one 100TP page into data through the UART BSL object. There is a 100 ms pause
        /// before the schedule wait.
        /// </summary>
        public void ReadTp100Page(byte page, out byte[] data)
        {
            data = null;
            LastErrorCode = BasicFrame.LinAck;
            _lastCommandSuccess = false;
            LogMessage("BSL read 100TP", "page " + page, AppComponents.MessageColorInfo);

            // wait for exclusive access until timeout
            while (Reserve() == false)
            {
                // waiting ...
            }

            if (AppComponents.BslConfiguration != null)
            {
                if (AppComponents.BslConfiguration.ConnectionMode != ConnectionMode.NormalLIN)
                {
                    BslUart bsl = new BslUart(_xc);
                    // data is filled by Read100Tp and remains the caller's result even if the
                    // later schedule wait fails.
                    _lastCommandSuccess = bsl.Read100Tp(page, out data);
                    if (_lastCommandSuccess == true)
                    {
                        // A fixed pause before polling the schedule with a 500 ms timeout.
                        Thread.Sleep(100);
                        // wait for schedule completion
                        _lastCommandSuccess = bsl.WaitForSchedule(500);
                        if (_lastCommandSuccess == true)
                        {
                            // the page's answer was checked by WaitForSchedule and stands in data
                            if ((_lastCommandSuccess == true) && (data != null))
                            {
                                LogMessage("BSL read 100tp", "page " + page + " success", AppComponents.MessageColorInfo);
                            }
                            else
                            {
                                LogMessage("Schedule", "is finished erroneous", AppComponents.MessageColorError);
                            }
                        }
                    }
                    else
                    {
                        LogMessage("Schedule", "is not started", AppComponents.MessageColorError);
                    }
                    // Any failed step also logs a summary read error.
                    if (_lastCommandSuccess == false)
                    {
                        LogMessage("Download", "100TP read error", AppComponents.MessageColorError);
                    }
                }
                else
                {
                    LogMessage("Download", "100TP is not available in LIN mode!", AppComponents.MessageColorError);
                }
            }
            CheckError();
            Release();
        }
        #endregion

        /// <summary>
        /// Log provided message in given color or use the system console
        /// </summary>
        /// <param name="header">Header text of the message</param>
        /// <param name="text">Main text of the message</param>
        /// <param name="color">Color of the event</param>
        private void LogMessage(string header, string text, System.Windows.Media.Color color)
        {
            // In GUI mode the message goes to the application message list with its color.
            // Otherwise it is written to the console only when Verbose is set, with the header
            // left-aligned in 16 characters, and the color is not used.
            if (GuiMode == true)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage(header, text, color);
            }
            else
            {
                if (Verbose == true)
                {
                    Console.WriteLine(string.Format("{0,-16}{1}", header, text));
                }
            }
        }

        /// <summary>
        /// This function executes the start of application over normal LIN
        /// </summary>
        /// <param name="inNvm">True = application in NVM, false = application in RAM</param>
        /// <returns></returns>
        protected bool RunLin(bool inNvm)
        {
            // Sends the run command and waits up to 200 ms for its schedule. LastErrorCode becomes
            // the ack code on success and the device's answer otherwise.
            LastErrorCode = 0;
            BslNormalLin bsl = new BslNormalLin(_xc);
            _lastCommandSuccess = bsl.Run(inNvm);
            if (_lastCommandSuccess == true)
            {
                _lastCommandSuccess = bsl.WaitForSchedule(200);
            }
            LastErrorCode = (_lastCommandSuccess == true ? BasicFrame.LinAck : bsl.LinAnswer);
            return _lastCommandSuccess;
        }

        /// <summary>
        /// This function executes the start of application over uart
        /// </summary>
        /// <param name="ram">Location flag of the application, as given by Run</param>
        /// <returns></returns>
        protected bool RunUart(bool ram)
        {
            LastErrorCode = 0;
            BslUart bsl = new BslUart(_xc);
            // The flag is passed to the UART Run unchanged, with the same 200 ms schedule wait as
            // RunLin.
            _lastCommandSuccess = bsl.Run(ram);
            if (_lastCommandSuccess == true)
            {
                _lastCommandSuccess = bsl.WaitForSchedule(200);
            }
            LastErrorCode = (_lastCommandSuccess == true ? BasicFrame.LinAck : bsl.LinAnswer);
            return _lastCommandSuccess;
        }

        /// <summary>
        /// This function executes the protection over normal LIN
        /// </summary>
        /// <param name="password">Password for protection level</param>
        /// <returns></returns>
        protected bool ProtectionLin(UInt64 password)
        {
            // Waits up to 300 ms after the password is accepted. LastErrorCode stays 0 here, so
            // only the returned flag reports the outcome.
            LastErrorCode = 0;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;            
            BslNormalLin bsl = new BslNormalLin(_xc);
            if (bsl.ProtectionSet(password) == true)
            {
                _lastCommandSuccess = bsl.WaitForSchedule(300);                
            }
            return _lastCommandSuccess;
        }

        /// <summary>
        /// This function executes the protection over normal LIN
        /// </summary>
        /// <param name="password">Password for protection level</param>
        /// <returns></returns>
        protected bool ProtectionLin(Byte password)
        {
            // One-byte variant with the same 300 ms wait as the 64-bit LIN version.
            LastErrorCode = 0;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;
            BslNormalLin bsl = new BslNormalLin(_xc);
            if (bsl.ProtectionSet(password) == true)
            {
                _lastCommandSuccess = bsl.WaitForSchedule(300);
            }
            return _lastCommandSuccess;
        }

        /// <summary>
        /// This function executes the protection over UART
        /// </summary>
        /// <param name="password">Password for protection level</param>
        /// <returns></returns>
        protected bool ProtectionUart(Byte password)
        {
            // The UART variants allow 400 ms for the protection schedule.
            LastErrorCode = 0;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;
            BslUart bsl = new BslUart(_xc);
            if (bsl.ProtectionSet(password) == true)
            {
                _lastCommandSuccess = bsl.WaitForSchedule(400);
            }
            return _lastCommandSuccess;
        }

        /// <summary>
        /// This function executes the protection over UART
        /// </summary>
        /// <param name="password">Password for protection level</param>
        /// <returns></returns>
        protected bool ProtectionUart(UInt64 password)
        {
            // 64-bit UART variant with the same 400 ms wait.
            LastErrorCode = 0;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;
            BslUart bsl = new BslUart(_xc);
            if (bsl.ProtectionSet(password) == true)
            {
                _lastCommandSuccess = bsl.WaitForSchedule(400);
            }
            return _lastCommandSuccess;
        }

        /// <summary>
        /// This function downloads data to NVM or RAM, split to 128 bytes, over normal BSL-LIN lines.
        /// </summary>
        /// <returns></returns>
        protected bool DownloadLin()
        {
            // Download only calls this for NormalLIN, but the switch covers every mode, with UART
            // and any unlisted value falling to the UART object.
            BslNormalLin bsl;
            uint waitTimeout = 500;

            switch (AppComponents.BslConfiguration.ConnectionMode)
            {
                default:
                case ConnectionMode.UART:
                    bsl = new BslUart(_xc);
                    break;
                case ConnectionMode.NormalLIN:
                    bsl = new BslNormalLin(_xc);
                    // NormalLIN at 19200 baud waits up to 1500 ms per page. Any other baud rate
                    // waits 3000 ms.
                    waitTimeout = (uint)(AppComponents.BslConfiguration.Baudrate == 19200 ? 1500 : 3000);
                    break;
                case ConnectionMode.FastLIN:
                case ConnectionMode.FastLINOnly:
                    bsl = new BslFastLin(_xc);
                    break;
            }

            bool success = false;
            // Rounds the span out to whole 128-byte pages. For example, lowest 0x1010 and highest
            // 0x1234 give 0x1000 to 0x127F.
            uint nextStart = AppComponents.CommonDataViewModel.HexFile.LowestAddress & 0xFFFFFF80;
            uint end = AppComponents.CommonDataViewModel.HexFile.HighestAddress | 0x7F;
            var bytesToWrite = end - nextStart;

            DateTime startTime = DateTime.Now;

            while (nextStart < end)
            {
                // Progress is measured against the page-aligned span.
                AppComponents.SetProgressValue((int)(100 * (nextStart - (AppComponents.CommonDataViewModel.HexFile.LowestAddress & 0xFFFFFF80)) / bytesToWrite));
                // A page counts as NVM only when all 128 bytes lie inside [NvmStart, NvmStart +
                // NvmSize).
                bool inNvm = (nextStart >= (AppComponents.BslConfiguration.NvmStart))
                    && ((nextStart + 128) <= (AppComponents.BslConfiguration.NvmStart + AppComponents.BslConfiguration.NvmSize));
                byte[] data = AppComponents.CommonDataViewModel.HexFile.GetData(nextStart, 128);
                if (inNvm == true)
                {
                    // NVM pages whose bytes are all 0xFF, the erased-flash value, are skipped
                    // without sending a frame. RAM pages are always written.
                    if (data.Where(b => b != 0xFF).Any() == false)
                    {
                        // skip empty blocks
                        nextStart += 128;
                        continue;
                    }
                }
                LogMessage("Download", "programming at 0x" + nextStart.ToString("X"), AppComponents.MessageColorInfo);
                if (inNvm == true)
                {
                    // One 128-byte page per command, with both flags false for every page.
                    if (bsl.ProgramNvm(nextStart, data, false, false) == false)
                    {
                        LogMessage("Download", "NVM programming error at 0x" + nextStart.ToString("X"), AppComponents.MessageColorError);
                        // The device's answer is stored before the early return so the caller can
                        // report it.
                        LastErrorCode = bsl.LinAnswer;
                        return false;
                    }
                }
                else
                {
                    if (bsl.WriteRam(nextStart, data, false) == false)
                    {
                        LogMessage("Download", "RAM write error at 0x" + nextStart.ToString("X"), AppComponents.MessageColorError);
                        LastErrorCode = bsl.LinAnswer;
                        return false;
                    }
                    // A RAM write ends the loop right after the first RAM page, without a schedule
                    // wait.
                    break;
                }
                // wait for schedule completion
                success = bsl.WaitForSchedule(waitTimeout);
                if (success == true)
                {
                    // After a completed schedule, the download check and the device's answer
                    // decide the result.
                    success = bsl.IsDownloadSuccess();
                    LastErrorCode = bsl.LinAnswer;
                }
                else
                {
                    LogMessage("ERROR", "download fail, LIN timeout detected", AppComponents.MessageColorError);
                }
                if (success == false)
                {
                    // The first failed page stops the download, and the later pages are not sent.
                    break;
                }
                nextStart += 128;
            }
            if (success == true)
            {
                AppComponents.SetProgressValue(100);
            }
            Trace.WriteLine("Download time " + (DateTime.Now.Subtract(startTime).TotalMilliseconds / 1000.0).ToString("N2") + "s");
            // If every page was skipped as empty, no schedule wait ran and success is still false.
            return success;
        }

        /// <summary>
        /// This function downloads data to NVM or RAM, special chunks, over UART.
        /// </summary>
        protected bool DownloadUart()
        {
            // Sends runs of consecutive used pages as single commands. Consecutive runs share one
            // address and EOT framing.
            BslNormalLin bsl;

            switch (AppComponents.BslConfiguration.ConnectionMode)
            {
                default:
                    bsl = new BslUart(_xc);
                    break;
                case ConnectionMode.NormalLIN:
                    // NormalLIN returns false at once; Download only calls this method for the
                    // other modes.
                    return false;           // do not execute with uart BSL!
                case ConnectionMode.FastLIN:
                case ConnectionMode.FastLINOnly:
                    bsl = new BslFastLin(_xc);
                    break;
            }

            bool success = false;
            // As in DownloadLin, the span is rounded out to whole 128-byte pages.
            uint nextStart = AppComponents.CommonDataViewModel.HexFile.LowestAddress & 0xFFFFFF80;
            uint begin = nextStart;
            uint end = AppComponents.CommonDataViewModel.HexFile.HighestAddress | 0x7F;
            var bytesToWrite = end - nextStart;
            // Starts at uint.MaxValue so that no address matches it before the first chunk is
            // sent.
            uint nextAllowedStart = uint.MaxValue;
            bool firstBlock = true;

            DateTime startTime = DateTime.Now;
            int pages = 0;
            while (nextStart < end)
            {
                AppComponents.SetProgressValue((int)(100 * (nextStart - begin) / bytesToWrite));
                // Whether a chunk is NVM or RAM is decided from its first page only.
                bool inNvm = AppComponents.BslConfiguration.IsInNvm(nextStart, (nextStart + 127));
                // Unused pages are skipped one 128-byte step at a time.
                if (AppComponents.CommonDataViewModel.HexFile.GetPageState(nextStart) != NvmContent.NvmState.Used)
                {
                    nextStart += 128;
                    continue;
                }

                pages = 0;
                // Collects up to 28 consecutive used pages, at most 3584 bytes per command. Five
                // used pages followed by an unused one give a 640-byte chunk.
                while (pages < 28)
                {
                    if (AppComponents.CommonDataViewModel.HexFile.GetPageState((uint)(nextStart+(pages*128))) != NvmContent.NvmState.Used)
                    {
                        break;
                    }
                    // this page is used
                    pages++;
                }
                // The chunk length is exactly pages times 128 bytes.
                byte[] data = AppComponents.CommonDataViewModel.HexFile.GetData(nextStart, (uint)(pages*128));
                
                LogMessage("Download", "programming at 0x" + nextStart.ToString("X"), AppComponents.MessageColorInfo);
                if (inNvm == true)
                {
                    // A chunk starting right where the previous one ended continues the stream,
                    // with eot and setAddress both false. After a gap, both are true. The first
                    // chunk sets the address without an EOT. Example: a 0x200-byte chunk at 0x1000
                    // makes 0x1200 the continuation address.
                    bool eot = (!firstBlock) && (nextStart != nextAllowedStart);
                    bool setAddress = firstBlock || (nextStart != nextAllowedStart);
                    bool progSucc = bsl.ProgramNvm(nextStart, data, eot, setAddress);
                    if (progSucc == false)
                    {
                        LogMessage("Download", "NVM programming error at 0x" + nextStart.ToString("X"), AppComponents.MessageColorError);
                        LastErrorCode = bsl.LinAnswer;
                        return false;
                    }
                }
                else
                {
                    if (bsl.WriteRam(nextStart, data, false) == false)
                    {
                        LogMessage("Download", "RAM write error at 0x" + nextStart.ToString("X"), AppComponents.MessageColorError);
                        LastErrorCode = bsl.LinAnswer;
                        return false;
                    }
                }
                // its nessesary to start the read command in a former block write!!!
                // Workaround since version V01.04.02!!!
                nextAllowedStart = (uint)(nextStart + data.Length );
                // The pause and timeout grow with chunk size. For 28 pages that is a 386 ms sleep
                // and a 680 ms schedule timeout.
                Thread.Sleep(50 + 12 * pages);
                // wait for schedule completion
                success = bsl.WaitForSchedule((uint)(400 + (10 * pages)));
                if (success == true)
                {
                    // The download check and the device's answer decide whether the next chunk is
                    // sent.
                    success = bsl.IsDownloadSuccess();
                    LastErrorCode = bsl.LinAnswer;
                }
                else
                {
                    LogMessage("ERROR", "download fail, LIN timeout detected", AppComponents.MessageColorError);
                }
                if (success == false)
                {
                    break;
                }
                // Continues after the chunk just written, which is pages times 128 bytes further
                // on.
                nextStart += (uint)data.Length;
                firstBlock = false;
            }
            // An EOT is always sent after the loop, even when a chunk failed. Its result is ANDed
            // in, so a failed EOT also makes the download fail.
            success &= bsl.SendEOT(128);
            if (success == true)
            {
                AppComponents.SetProgressValue(100);
            }
            Trace.WriteLine("Download time " + (DateTime.Now.Subtract(startTime).TotalMilliseconds / 1000.0).ToString("N2") + "s");
            return success;
        }

        /// <summary>
        /// This function executes the erase of complete NVM
        /// </summary>
        protected bool EraseFull()
        {
            // BslNormalLin is kept for NormalLIN and any mode not listed in the switch. FastLIN
            // and UART replace it below.
            BslNormalLin bsl = new BslNormalLin(_xc);
            bool success = false;               // initialize to result false
            // The default schedule timeout. It becomes 1000 ms for used-area erase and then
            // applies to the final wait.
            uint responseTimeout = 500;        // default response timeout
            LastErrorCode = 0;
            AppComponents.SetProgressValue(0);

            switch (AppComponents.BslConfiguration.ConnectionMode)
            {
                case ConnectionMode.FastLIN:
                case ConnectionMode.FastLINOnly:
                    {
                        bsl = new BslFastLin(_xc);
                        break;
                    }
                case ConnectionMode.UART:
                    {
                        bsl = new BslUart(_xc);
                        break;
                    }                
            }
            // Outside expert mode the configured erase mode is ignored and the whole chip is
            // erased.
            if (AppComponents.CommonDataViewModel.ExpertMode == true)
            {
                switch (AppComponents.BslConfiguration.EraseMode)
                {
                case EraseMode.full:
                        {
                            LogMessage("BSL erase", "full chip", AppComponents.MessageColorInfo);
                            success = bsl.EraseFull();
                            break;
                        }
                // One EraseRange command covers the hex file's span rounded out to whole 128-byte
                // pages. Without a hex file it returns false before any frame is sent.
                case EraseMode.used:
                        {
                            responseTimeout = 1000;
                            LogMessage("BSL erase", "used sectors", AppComponents.MessageColorInfo);
                            if (AppComponents.CommonDataViewModel.HexFile == null)
                            {
                                LogMessage("BSL erase", "no hex file loaded", AppComponents.MessageColorError);
                                return false;
                            }
                            success = bsl.EraseRange(AppComponents.CommonDataViewModel.HexFile.LowestAddress & 0xFFFFFF80,
                                AppComponents.CommonDataViewModel.HexFile.HighestAddress | 0x7F);
                            break;
                        }
                case EraseMode.range:
                        {
                            // Pass 1 only runs when EraseStart lies in the first half of its 4 kB
                            // page. Offset 0x200 leaves 3584 bytes and erases up to 0x...FFF or
                            // EraseEnd; offset 0x900 leaves 1792 bytes and skips pass 1.
                            if ((4096 - (AppComponents.BslConfiguration.EraseStart & 0xFFF)) >= 2048)
                            {
                                // Pass 1: Erase incomplete 4kB page
                                uint rangeIncompleteEnd = Math.Min((AppComponents.BslConfiguration.EraseStart & 0xFFFFF000) + 4096 - 1, AppComponents.BslConfiguration.EraseEnd);
                                LogMessage("BSL erase", string.Format("range 0x{0:X8}-0x{1:X8}", AppComponents.BslConfiguration.EraseStart, rangeIncompleteEnd),
                                    AppComponents.MessageColorInfo);
                                success = bsl.EraseRange(AppComponents.BslConfiguration.EraseStart, rangeIncompleteEnd);
                                if (success == true)
                                {
                                    // wait for schedule completion
                                    success = bsl.WaitForSchedule(responseTimeout);
                                }
                                // Pass 1's answer is stored but then overwritten by the final
                                // command's answer.
                                LastErrorCode = bsl.LinAnswer;
                            }
                            // Pass 2: Erase rest
                            LogMessage("BSL erase", string.Format("range 0x{0:X8}-0x{1:X8}", AppComponents.BslConfiguration.EraseStart, AppComponents.BslConfiguration.EraseEnd),
                                AppComponents.MessageColorInfo);
                            // Pass 2 sends the full configured range from EraseStart again, and
                            // its result replaces pass 1's.
                            success = bsl.EraseRange(AppComponents.BslConfiguration.EraseStart, AppComponents.BslConfiguration.EraseEnd);
                            break;
                        }
                }
            }
            else
            {
                LogMessage("BSL erase", "full chip", AppComponents.MessageColorInfo);
                success = bsl.EraseFull();
            }
            // The last erase command sent is awaited with responseTimeout before the result is
            // decided.
            if (success == true)
            {
                // wait for schedule completion
                success = bsl.WaitForSchedule(responseTimeout);
            }
            // The device's answer becomes LastErrorCode whether or not the erase succeeded.
            LastErrorCode = bsl.LinAnswer;
            if (success == false)
            {
                LogMessage("ERROR", "erase fail, " + BasicFrame.GetAnswer(LastErrorCode), AppComponents.MessageColorError);
            }
            else
            {
                AppComponents.SetProgressValue(100);               
            }
            return success;
        }

        /// <summary>
        /// This function erases a block, given by start and end coordinates
        /// </summary>
        /// <param name="bsl">Bootstraploader mode</param>
        /// <param name="start">Start address</param>
        /// <param name="end">End address</param>
        /// <param name="timeout">Response timeout</param>
        /// <returns></returns>
        protected bool EraseBlock(BslNormalLin bsl, uint start, uint end, uint timeout)
        {
            // NormalLIN-type objects are called through the base reference. Any other frame type
            // is cast to BslUart and called through that type. Both paths wait for the schedule
            // with the given timeout and store the device's answer.
            LogMessage("    erase", string.Format("range 0x{0:X8}-0x{1:X8}", start, end), AppComponents.MessageColorInfo);
            bool success = false;
            if (bsl.Type == BslNormalLin.FrameType.Normal)
            {
                success = bsl.EraseRange(start, end);
                if (success == true)
                {
                    success = bsl.WaitForSchedule(timeout);
                }
                LastErrorCode = bsl.LinAnswer;
            }
            else // ConnectionMode.UART
            {
                // The UART path relies on the object passed in being a BslUart.
                BslUart uart = bsl as BslUart;
                success = uart.EraseRange(start, end);
                if (success == true)
                {
                    success = uart.WaitForSchedule(timeout);
                }
                LastErrorCode = uart.LinAnswer;
            }
            return success;
        }

        /// <summary>
        /// This function executes the erase of a defined address range
        /// </summary>
        /// <param name="rangeStart">Start address for range erase</param>
        /// <param name="rangeEnd">End address for range erase</param>
        /// <returns></returns>
        protected bool EraseRange(uint rangeStart, uint rangeEnd)
        {
            // NormalLIN uses the LIN object, and every other mode, FastLIN included, uses the UART
            // object.
            BslNormalLin bsl = AppComponents.BslConfiguration.ConnectionMode == ConnectionMode.NormalLIN ?
                    new BslNormalLin(_xc) : new BslUart(_xc);
            bool success = true;
            LastErrorCode = 0;
            uint currentStart = rangeStart;
            uint currentEnd = rangeEnd;
            // incompleteEnd is the end of rangeStart's 4 kB page, or rangeEnd if that is sooner.
            // completeEnd is rangeEnd rounded down to 4 kB. Example: 0x1200..0x5FFF gives passes
            // 0x1200-0x1FFF, 0x2000-0x4FFF and 0x5000-0x5FFF.
            uint incompleteEnd = Math.Min(currentStart | 0xFFF, currentEnd);
            uint completeEnd = currentEnd & 0xFFFFF000;

            // Pass 1: Erase incomplete 4kB page
            if ((rangeStart & 0xFFF) != 0)
            {
                // Pass 1 runs only when rangeStart is not 4 kB aligned, and erases up to that
                // page's end.
                success = EraseBlock(bsl, currentStart, incompleteEnd, 500);
                currentStart = incompleteEnd + 1;
                // Progress is taken against the configured EraseStart and EraseEnd rather than
                // this call's range. EraseUsed sets those to the hex span, so progress stays
                // continuous across its calls.
                AppComponents.SetProgressValue((int)(100 * (currentStart - AppComponents.BslConfiguration.EraseStart) / (AppComponents.BslConfiguration.EraseEnd - AppComponents.BslConfiguration.EraseStart)));
                if (success == false)
                {
                    LogMessage("ERROR", "erase fail, " + BasicFrame.GetAnswer(LastErrorCode), AppComponents.MessageColorError);
                    return false;
                }
            }
            // Pass 2: Erase as much as possible by using 4k blocks. Do not use for less then two blocks
            if ((currentStart < currentEnd) && ((completeEnd - currentStart) > 4096))
            {
                // Pass 2 only runs when more than 4096 bytes of whole 4 kB pages remain. Exactly
                // one whole page is left to pass 3.
                success = EraseBlock(bsl, currentStart, completeEnd - 1, 500);
                currentStart = completeEnd;
                AppComponents.SetProgressValue((int)(100 * (currentStart - AppComponents.BslConfiguration.EraseStart) / (AppComponents.BslConfiguration.EraseEnd - AppComponents.BslConfiguration.EraseStart)));
                if (success == false)
                {
                    LogMessage("ERROR", "erase fail, " + BasicFrame.GetAnswer(LastErrorCode), AppComponents.MessageColorError);
                    return false;
                }
            }
            // Pass 3: Erase rest
            if (currentStart < currentEnd)
            {
                // Pass 3 erases whatever remains, up to rangeEnd inclusive.
                success = EraseBlock(bsl, currentStart, currentEnd, 500);
                if (success == false)
                {
                    LogMessage("ERROR", "erase fail, " + BasicFrame.GetAnswer(LastErrorCode), AppComponents.MessageColorError);
                }
                else
                {
                    AppComponents.SetProgressValue(100);
                }
            }
            // If no pass ran, the initial true is returned without any frame being sent.
            return success;
        }


        /// <summary>
        /// This function erases each page that holds data of the loaded hex file
        /// </summary>
        protected bool EraseUsed()
        {
            // Erases only the NVM that the loaded hex file uses: runs of consecutive used pages
            // are merged and each run is erased in pieces through EraseRange.
            LastErrorCode = 0;
            if (AppComponents.CommonDataViewModel.HexFile.IsLoaded == false)
            {
                LogMessage("ERROR", "erase used area failed, no hex file loaded", AppComponents.MessageColorError);
                return false;
            }

            // The configured erase range is overwritten with the hex file's page-aligned span. It
            // stays changed after this call, and EraseRange's progress is based on it.
            AppComponents.BslConfiguration.EraseStart = AppComponents.CommonDataViewModel.HexFile.LowestAddress & 0xFFFFFF80;
            AppComponents.BslConfiguration.EraseEnd = AppComponents.CommonDataViewModel.HexFile.HighestAddress | 0x7F;
            
            uint address = AppComponents.BslConfiguration.EraseStart;
            uint end = AppComponents.BslConfiguration.EraseEnd;

            // Walks the span page by page, looking for the start of the next run of used pages.
            while (address < end)
            {
                uint startOfRange = address;

                // check if this page is used
                if (AppComponents.CommonDataViewModel.HexFile.GetPageState(startOfRange) != NvmContent.NvmState.Used)
                {
                    // page is empty, continue with next page
                    address += 128;
                    continue;
                }
                // endRange is the exclusive end of the current run of used pages.
                uint endRange = startOfRange + 128;
                while (endRange < end)
                {
                    if (AppComponents.CommonDataViewModel.HexFile.GetPageState(endRange) != NvmContent.NvmState.Used)
                    {
                        break;
                    }
                    endRange += 128;
                }
                while (startOfRange < endRange)
                {
                    // erase in 4kB aligned blocks of up to 48kB
                    uint nextRange = Math.Min((startOfRange & 0xFFFFF000) + 0xC000, endRange);
                    // Each piece ends at most 48 kB past the 4 kB page of its start and is made
                    // inclusive here. Example: a run from 0x1080 to 0x10000 exclusive splits into
                    // 0x1080..0xCFFF and 0xD000..0xFFFF.
                    nextRange = nextRange - 1;
                    // The first failing piece ends the whole erase; the pieces already erased stay
                    // erased.
                    if (EraseRange(startOfRange, nextRange) == false)
                    {
                        return false;
                    }
                    // The next piece starts right after the one just erased.
                    startOfRange = nextRange + 1;
                }

                // The page at endRange is unused or past the end, so scanning continues there.
                address = endRange;
            }
            // Also true when no page was used and nothing was erased.
            return true;
        }

        #region mutex methods

        private bool Reserve()
        {
            // Waits at most 100 ms per call. Callers repeat this in a loop, so an operation blocks
            // until the mutex is free however long that takes.
            if (_mutex.WaitOne(100, true) == false)
            {
                return false;
            }
            // Marks that an operation holds the mutex; Release checks this flag.
            IsExecuting = true;
            Trace.WriteLine( "+++ mutex +++");
            return true;
        }

        private void Release()
        {
            // Only releases when IsExecuting is set, so a Release without a matching Reserve does
            // nothing. Because IsExecuting has a public setter, outside code can also change this
            // decision.
            if (IsExecuting == true)
            {
                _mutex.ReleaseMutex();
                IsExecuting = false;
                Trace.WriteLine("--- mutex ---");
            }
        }
        #endregion
    }
}
