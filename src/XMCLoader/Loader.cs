/*
 * Drives a firmware update through an XmcCommander: bring the target into its bootloader, erase
 * and program flash, then compare a host-computed CRC32 with the one the device reports. Load
 * reads a hex file through HexFile and LoadZip reads a gzip-compressed package with a small
 * header; both run Start, Open, ShowInfo, the CRC, erase, program, ProgramCrc, ClearUpdateFlag,
 * ExecuteReset and Close in that order and skip the remaining device steps after the first
 * failure. The CRC step patches header words into the image, so it must precede programming. The
 * commander's PID and VID are switched during bootloader start, and Open restores the Loader's own
 * pair.
 */
namespace XMCLoader
{
  using BSL_Tools;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.IO.Compression;
  using System.IO.Ports;
  using System.Management;

  using Console = System.Console;

  public class Loader
  {
    /// <summary>
    /// Load accepts only hex images whose lowest address is exactly this value, which lets CalcCrc
    /// place its header words at fixed offsets from it.
    /// </summary>
    const uint AppStartAddress = XmcCommander.FLASH_START;
    private const string PidString = "PID_0A09";
    
    public ushort PID { get; set; }
    public ushort VID { get; set; }

    private XmcCommander _xc;
    private HexFile _hexFile;

    public bool EnableLog { get; set; }
    private string _portText;

    // BSL Firwmare loaded from ZIP file
    private int MajorVersion;
    private int MinorVersion;
    private int SubVersion;
    /// <summary>
    /// Image bytes that follow the five 4-byte header values; CalcCrcZip writes its header words
    /// into it, and a failed LoadZip sets it to null.
    /// </summary>
    private byte[] firmwareData;
    private uint firmwareStart;
    /// <summary>
    /// Set when the package type value equals 11223344; ShowInfo prints it.
    /// </summary>
    private bool isPekFirmware = false;

    /// <summary>
    /// The PID and VID set here are the pair Open connects with; Start and StartBootloader replace
    /// the commander's PID for a while as they wake the target.
    /// </summary>
    public Loader()
    {
      PID = 129;
      VID = XmcCommander.EvtelorVid;

      _hexFile = new HexFile();
      _hexFile.Type = BSL_Tools.HexFile.ContentType.XmcContent;

      _xc = new XmcCommander();
      _xc.Timeout = 200;
      _xc.PID = PID;
      _xc.VID = VID;
      EnableLog = true;
    }

    /// <summary>
    /// Returns at once if a device with the current PID answers. Otherwise it probes the stick PID,
    /// then the test-stick PID, and sends the start-bootloader command to whichever answers; if
    /// neither answers, it tries the serial PEK route. After a start command it polls every 100 ms,
    /// up to 100 times (about 10 seconds), for the Loader's PID to appear.
    /// </summary>
    private bool Start()
    {
      if (_xc.IsReady())
        return true;

      _xc.PID = XmcCommander.BslStickPid;
      bool createNew = false;
      bool ready = _xc.IsReady();
      if (!ready)
      {
        _xc.PID = XmcCommander.BslTestStickPid;
        ready = _xc.IsReady();
      }

      if (ready)
      {
        _xc.EnableLog = false;
        // Once this Open succeeds, createNew ends up true whatever StartBootloader returned, so
        // the wait loop always runs.
        if (_xc.Open(1)) // device found increase timeout
        {
          Console.WriteLine("BSL device found, start bootloader...");
          createNew = _xc.StartBootloader();
          _xc.Close();
          _xc.PID = PID;
          _xc.EnableLog = EnableLog;
          createNew = true;
        }
      }
      else
      {
        createNew = StartBootloaderPek();
      }

      if (createNew)
      {
        Console.WriteLine("Bootloader started, wait until system enumerates...");
        _xc.PID = PID;
        for (int l = 0; l < 100; l++)
        {
          System.Threading.Thread.Sleep(100);
          if (_xc.IsReady())
            return true;
        }
        Console.WriteLine("TIMEOUT: The bootloader is not available.");
      }

      // Also reached after a timeout, so a timeout prints both messages.
      Console.WriteLine("No device not found.\nPlease restart your stick!");
      return false;
    }

    public bool Load(string hexFile, uint crcPos, bool quiet)
    {

      bool ok = true;
      if (!File.Exists(hexFile))
      {
        Console.WriteLine("\nERROR: cannot open " + hexFile);
        return false;
      }
      _hexFile.PlaceHolder = 0xff;
      _hexFile.Alignment = XmcCommander.XMC_FLASH_PAGE_SIZE;
      _hexFile.Name = hexFile;
      if (!_hexFile.Load())
      {
        Console.WriteLine("\nERROR: wrong hex file " + hexFile);
        Console.WriteLine("       " + _hexFile.LastErrorText);
        return false;
      }

      _xc.EnableLog = EnableLog;
      _xc.Timeout = 200;

      // wait until bootloader is available
      if (!Start())
        return false;

      if (!Open())
      {
        Console.WriteLine("\nERROR: cannot connect to device");
        return false;
      }
      ShowInfo(false);

      // Both checks run so that every address error is printed before giving up; the CRC and
      // device steps are skipped if either fails.
      if (_hexFile.LowestAddress != AppStartAddress)
      {
        Console.WriteLine("ERROR: invalid start address! It must be 0x" + AppStartAddress.ToString("X8"));
        ok = false;
      }
      if (_hexFile.HighestAddress < AppStartAddress)
      {
        Console.WriteLine("ERROR: invalid end address! It must be higher as 0x" + AppStartAddress.ToString("X8"));
        ok = false;
      }

      uint calcedCrc = 0;
      DateTime now = DateTime.Now;
      if (ok)
      {
        // CalcCrc runs before erasing because it writes the CRC, the zero words and the end
        // address into the image that is programmed next; the device's CRC is compared with this
        // value after Utils.Reverse.
        calcedCrc = Utils.Reverse(CalcCrc());
        _xc.EnableLog = false;
        System.Diagnostics.Trace.WriteLine("erasing flash area...");

        uint addr = _hexFile.LowestAddress;
        if (EnableLog) Console.Write("Erasing .");
        // Erases in 0x1000-byte blocks from the lowest address; an image spanning 0x2800 bytes
        // takes three calls, at offsets 0, 0x1000 and 0x2000.
        while (addr < _hexFile.HighestAddress)
        {
          if (!Erase(addr, 0x1000))
          {
            // cannot erase
            ok = false;
            break;
          }
          if (EnableLog) Console.Write(".");
          addr += 0x1000;
        }
      }

      if (ok)
      {
        if (EnableLog) Console.Write("\nProgramming .");
        System.Diagnostics.Trace.WriteLine("programming flash area...");

        uint addr = _hexFile.LowestAddress;
        // Programs one flash page per call and advances by the length GetData actually returned.
        while (addr < _hexFile.HighestAddress)
        {
          byte[] data = _hexFile.GetData(addr, XmcCommander.XMC_FLASH_PAGE_SIZE);

          if (!_xc.Program(addr, data))
          {
            Console.WriteLine("\nERROR: programming error at 0x" + addr.ToString("X"));
            ok = false;
            break;
          }
          addr += (uint)data.Length;
          if (EnableLog) Console.Write(".");
        }
      }

      uint readCrc;
      if (ok)
      {
        if (EnableLog) Console.Write("\nProgram CRC32");
        // ProgramCrc gets the image range and hands back the device's CRC32 in readCrc; the update
        // fails if it differs from calcedCrc.
        if (!_xc.ProgramCrc(AppStartAddress, _hexFile.HighestAddress, out readCrc))
        {
          Console.WriteLine("\nERROR: CRC32 programming error");
          ok = false;
        }
        else if (readCrc != calcedCrc)
        {
          ok = false;
          Console.WriteLine("\nERROR: The firmware has calculated a different CRC32 value!");
          Console.WriteLine("The firmware CRC32 is 0x" + readCrc.ToString("X8") + " expected value 0x" + calcedCrc.ToString("X8"));
        }
        else
        {
          Console.WriteLine("\nThe calculated CRC32 value is    0x" + readCrc.ToString("X8"));
        }
      }

      if (ok)
      {
        // The update flag is cleared and the target is reset only after the CRC matched.
        ok = _xc.ClearUpdateFlag();
        if (!ok)
          Console.WriteLine("ERROR: cannot clear the Update Command Word");
      }

      if (ok)
      {
        ok = _xc.ExecuteReset();
        if (!ok)
          Console.WriteLine("ERROR: cannot reset the target device");
      }

      if (EnableLog)
      {
        double exmillis = DateTime.Now.Subtract(now).TotalMilliseconds;
        Console.WriteLine("Execution time " + exmillis.ToString("N0") + "ms");
      }
      // Close and the log save run on every path that got past Open, failures included.
      Close();
      System.Threading.Thread.Sleep(400);
      // save the log to a file
      BSL_Tools.AppComponents.CommonDataViewModel.SaveLogFile("status.log");
      return ok;
    }

    /// <summary>
    /// Reads a gzip stream whose first five 4-byte values are the type, the major, minor and sub
    /// version and the flash start address, decoded with BitConverter; everything after them is the
    /// image. It then follows Load's sequence, with sector-sized erases and zero padding. Any
    /// exception is printed, clears firmwareData and returns false.
    /// </summary>
    public bool LoadZip(string zipFile, uint crcPos, bool quiet)
    {
      //DZP firmware contains header info + Update Firmware
      try
      {
        using (var zipFileStream = new FileStream(zipFile, FileMode.Open))
        using (var decompression = new GZipStream(zipFileStream, CompressionMode.Decompress))
        {
          byte[] buffer = new byte[4];
          // type: 11223344 = PEK, BSL otherwise
          decompression.Read(buffer, 0, 4);
          int iType = BitConverter.ToInt32(buffer, 0);
          isPekFirmware = (iType == 11223344);

          decompression.Read(buffer, 0, 4);
          MajorVersion = BitConverter.ToInt32(buffer, 0);
          decompression.Read(buffer, 0, 4);
          MinorVersion = BitConverter.ToInt32(buffer, 0);
          decompression.Read(buffer, 0, 4);
          SubVersion = BitConverter.ToInt32(buffer, 0);
          decompression.Read(buffer, 0, 4);
          firmwareStart = BitConverter.ToUInt32(buffer, 0);
          MemoryStream memoryStream = new MemoryStream();
          decompression.CopyTo(memoryStream);
          firmwareData = new byte[memoryStream.Length];
          memoryStream.Seek(0, SeekOrigin.Begin);
          int read = memoryStream.Read(firmwareData, 0, firmwareData.Length);
          System.Diagnostics.Trace.WriteLine("Read bytes: " + read);
          uint calcedCrc = 0;

          DateTime now = DateTime.Now;
          // lastAddress is inclusive: a 0x100-byte image at 0x1000 ends at 0x10FF.
          uint lastAddress = firmwareStart + (uint)firmwareData.Length - 1;

          _xc.EnableLog = EnableLog;
          _xc.Timeout = 200;

          // wait until bootloader is available
          if (!Start())
            return false;

          if (!Open())
          {
            Console.WriteLine("\nERROR: cannot connect to device");
            return false;
          }
          ShowInfo(true);
          bool ok = true;
          calcedCrc = Utils.Reverse(CalcCrcZip());

          _xc.EnableLog = false;
          System.Diagnostics.Trace.WriteLine("erasing flash area...");

          uint addr = firmwareStart;
          if (EnableLog) Console.Write("Erasing .");
          // Erases whole sectors from firmwareStart; an image of exactly two sectors takes two
          // calls.
          while (addr < lastAddress)
          {
            if (!Erase(addr, XmcCommander.XMC_FLASH_SECTOR_SIZE))
            {
              // cannot erase
              ok = false;
              break;
            }
            if (EnableLog) Console.Write(".");
            addr += XmcCommander.XMC_FLASH_SECTOR_SIZE;
          }

          if (ok)
          {
            if (EnableLog) Console.Write("\nProgramming .");
            System.Diagnostics.Trace.WriteLine("programming flash area...");

            // Here addr is an offset into firmwareData, not a flash address; the final partial
            // page is padded with zero bytes.
            for (addr = 0; addr < firmwareData.Length; addr += XmcCommander.XMC_FLASH_PAGE_SIZE)
            {
              byte[] data = new byte[XmcCommander.XMC_FLASH_PAGE_SIZE];
              for (int i = 0; i < XmcCommander.XMC_FLASH_PAGE_SIZE; i++)
              {
                if ((addr + i) < firmwareData.Length)
                  data[i] = firmwareData[addr + i];
                else
                  data[i] = 0;
              }
              if (!_xc.Program(firmwareStart + addr, data))
              {
                Console.WriteLine("\nERROR: programming error at 0x" + (firmwareStart + addr).ToString("X8"));
                ok = false;
                break;
              }
              if (EnableLog) Console.Write(".");
            }
          }

          uint readCrc;
          if (ok)
          {
            if (EnableLog) Console.Write("\nProgram CRC32");
            // Same comparison as in Load, over firmwareStart up to the inclusive lastAddress.
            if (!_xc.ProgramCrc(firmwareStart, lastAddress, out readCrc))
            {
              Console.WriteLine("\nERROR: CRC32 programming error");
              ok = false;
            }
            else if (readCrc != calcedCrc)
            {
              ok = false;
              Console.WriteLine("\nERROR: The firmware has calculated a different CRC32 value!");
              Console.WriteLine("The firmware CRC32 is 0x" + readCrc.ToString("X8") + " expected value 0x" + calcedCrc.ToString("X8"));
            }
            else
            {
              Console.WriteLine("\nThe calculated CRC32 value is    0x" + readCrc.ToString("X8"));
            }
          }

          if (ok)
          {
            ok = _xc.ClearUpdateFlag();
            if (!ok)
              Console.WriteLine("ERROR: cannot clear the Update Command Word");
          }

          if (ok)
          {
            ok = _xc.ExecuteReset();
            if (!ok)
              Console.WriteLine("ERROR: cannot reset the target device");
          }

          if (EnableLog)
          {
            double exmillis = DateTime.Now.Subtract(now).TotalMilliseconds;
            Console.WriteLine("Execution time " + exmillis.ToString("N0") + "ms");
          }
          Close();
          System.Threading.Thread.Sleep(400);
          // Reached on every path after Open; the using blocks close both streams on these returns
          // as well as on exceptions.
          BSL_Tools.AppComponents.CommonDataViewModel.SaveLogFile("status.log");
          return ok;
        }

      }
      catch (Exception ex)
      {
        Console.WriteLine("ERROR: " + ex.Message);
        firmwareData = null;
      }
      return false;

    }

    /// <summary>
    /// GetMemorySettings is called even when logging is off. For a package, the printed highest
    /// address is firmwareStart plus the length, one past the last byte, while the hex branch
    /// prints HighestAddress itself.
    /// </summary>
    private void ShowInfo(bool zipFile)
    {
      var memInfo = _xc.GetMemorySettings();
      if (EnableLog)
      {
        Console.WriteLine("\nCurrent flash information");
        Console.WriteLine("-------------------------");
        Console.WriteLine("The flash start address is       0x" + memInfo.FlashStartAddress.ToString("X8"));
        Console.WriteLine("The flash end address is         0x" + memInfo.FlashEndAddress.ToString("X8"));
        Console.WriteLine("The application start address is 0x" + memInfo.ApplicationStartAddress.ToString("X8"));
        Console.WriteLine("The flash CRC32 address is       0x" + memInfo.FlashCrcAddress.ToString("X8"));
        Console.WriteLine("The reference CRC32 value is     0x" + memInfo.ReferenceCrc.ToString("X8"));
        Console.WriteLine("The internal CRC32 value is      0x" + memInfo.InternalCrc.ToString("X8"));
        Console.WriteLine();
        Console.WriteLine("Update Firmware information");
        Console.WriteLine("---------------------------");
        if (zipFile)
        {
          Console.WriteLine("The lowest address is            0x" + firmwareStart.ToString("X8"));
          Console.WriteLine("The highest address is           0x" + (firmwareStart + firmwareData.Length).ToString("X8"));
          Console.WriteLine("Type is                          " + (isPekFirmware ? "PEK" : "BSL"));
          Console.WriteLine("Version is                       " + MajorVersion + "." + MinorVersion + "." + SubVersion);
          Console.WriteLine("Start address is                 0x" + firmwareStart.ToString("X8"));
          Console.WriteLine("Size is                          0x" + firmwareData.Length.ToString("X8"));
        }
        else
        {
          Console.WriteLine("The lowest address is            0x" + _hexFile.LowestAddress.ToString("X8"));
          Console.WriteLine("The highest address is           0x" + _hexFile.HighestAddress.ToString("X8"));
        }
      }
    }

    /// <summary>
    /// Computes a CRC32 over the whole image bit by bit, most significant bit first, with
    /// polynomial 0x04C11DB7, initial value 0xFFFFFFFF and a final inversion, then passes it
    /// through Utils.Reverse. Bytes at offsets 28 to 43 (0x1C to 0x2B) count as zero, so the four
    /// header words written afterwards (CRC, 0, HighestAddress + 1 and 0, at 0x1C, 0x20, 0x24 and
    /// 0x28) do not change the sum when it is recomputed over the programmed image.
    /// </summary>
    private UInt32 CalcCrc()
    {
      UInt32 crc = UInt32.MaxValue;
      UInt32 counter = 0;
      System.Diagnostics.Trace.WriteLine("Calculate CRC for 0x" + _hexFile.LowestAddress.ToString("X8") + " - 0x" + _hexFile.HighestAddress.ToString("X8"));
      // The length is HighestAddress - LowestAddress + 1, so the highest address is inclusive;
      // counter measures offsets from LowestAddress, which Load has checked equals
      // AppStartAddress.
      var data = _hexFile.GetData(_hexFile.LowestAddress, _hexFile.HighestAddress - _hexFile.LowestAddress + 1);

      foreach (var inByte in data)
      {
        byte b = 0;
        if (counter < 28 || counter > 43)
          b = inByte;
        for (UInt32 mask = 0x80; mask != 0; mask >>= 1)
        {
          // The top CRC bit XORed with the current data bit decides whether the polynomial is
          // applied after the shift.
          UInt32 msbit = crc & 0x80000000;
          crc <<= 1;
          if ((b & mask) != 0) msbit ^= 0x80000000;
          if (msbit != 0) crc ^= 0x04c11db7;
        }
        counter++;
      }
      crc ^= UInt32.MaxValue;
      crc = Utils.Reverse(crc);
      // write the crc in the file content
      byte[] by = new byte[4];
      _xc.Uint32ToBytes(crc, by, 0);

      _hexFile.SetData(AppStartAddress + 0x1C, by);
      _xc.Uint32ToBytes(0, by, 0);
      _hexFile.SetData(AppStartAddress + 0x20, by);
      _xc.Uint32ToBytes(_hexFile.HighestAddress + 1, by, 0);
      _hexFile.SetData(AppStartAddress + 0x24, by);
      _xc.Uint32ToBytes(0, by, 0);
      _hexFile.SetData(AppStartAddress + 0x28, by);

      Console.WriteLine("The calculated CRC32 value is    0x" + crc.ToString("X8"));
      Console.WriteLine(" ");
      return crc;
    }

    /// <summary>
    /// Uses the same CRC and header layout as CalcCrc, but works on firmwareData in place, with
    /// offsets counted from firmwareStart and the end word set to firmwareStart plus the image
    /// length.
    /// </summary>
    private UInt32 CalcCrcZip()
    {
      UInt32 crc = UInt32.MaxValue;
      UInt32 counter = 0;
      System.Diagnostics.Trace.WriteLine("Calculate CRC for 0x" + firmwareStart.ToString("X8") + " - 0x" + (firmwareStart + firmwareData.Length - 1).ToString("X8"));
      foreach (var inByte in firmwareData)
      {
        byte b = 0;
        if (counter < 28 || counter > 43)
          b = inByte;
        for (UInt32 mask = 0x80; mask != 0; mask >>= 1)
        {
          UInt32 msbit = crc & 0x80000000;
          crc <<= 1;
          if ((b & mask) != 0) msbit ^= 0x80000000;
          if (msbit != 0) crc ^= 0x04c11db7;
        }
        counter++;
      }
      crc ^= UInt32.MaxValue;
      crc = Utils.Reverse(crc);
      // write the crc in the file content
      byte[] by = new byte[4];
      _xc.Uint32ToBytes(crc, by, 0);

      by.CopyTo(firmwareData, 0x1c);
      _xc.Uint32ToBytes(0, by, 0);
      by.CopyTo(firmwareData, 0x20);
      _xc.Uint32ToBytes((uint)(firmwareStart + firmwareData.Length), by, 0);
      by.CopyTo(firmwareData, 0x24);
      _xc.Uint32ToBytes(0, by, 0);
      by.CopyTo(firmwareData, 0x28);

      Console.WriteLine("The calculated CRC32 value is    0x" + crc.ToString("X8"));
      Console.WriteLine(" ");
      return crc;
    }

    private bool Erase(uint start, uint length)
    {
      if (!_xc.Erase(start, length))
      {
        Console.WriteLine("\nERROR: erasing error at 0x" + start.ToString("X8"));
        return false;
      }
      return true;
    }

    /// <summary>
    /// Matches only entries whose caption contains "(COM" and whose device ID contains USB,
    /// VID_0640 and PidString; a non-COM entry with the same VID and PID is traced but rejected.
    /// </summary>
    public bool IsPekPort(string caption, string deviceId)
    {
      if (caption.Contains("(COM"))
      {
        System.Diagnostics.Trace.WriteLine("CAPTION: " + caption + ", DEVICE: " + deviceId);
        if (deviceId.Contains("USB") && deviceId.Contains("VID_0640") && deviceId.Contains(PidString))
          return true;
      }
      else
      {
        if (deviceId.Contains("VID_0640") && deviceId.Contains(PidString))
          System.Diagnostics.Trace.WriteLine("CAPTION: " + caption + ", DEVICE: " + deviceId);

      }
      return false;
    }

    /// <summary>
    /// filter out the COM port number
    /// </summary>
    /// <param name="s">string like Serial Port (COM7)</param>
    /// <returns>COM7</returns>
    private string ParseCom(string s)
    {
      string answer = "";

      string[] ss = s.Split(' ');
      answer += ss[ss.Length - 1];
      // A last word without a leading parenthesis is returned unchanged; otherwise its first and
      // last characters are removed.
      if (answer.StartsWith("("))
        answer = answer.Substring(1, answer.Length - 2);
      return answer;
    }

    /// <summary>
    /// Queries WMI for Plug and Play devices with no configuration error and takes the first one
    /// IsPekPort accepts, storing its COM name in _portText and returning it. Returns null when
    /// none matches or the query throws a ManagementException, and _portText then keeps its
    /// previous value.
    /// </summary>
    public string GetPekPort()
    {
      System.Diagnostics.Trace.WriteLine("SCAN for COM ports...");
      try
      {
        var searcher = new ManagementObjectSearcher("root\\CIMV2",
                  "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

        foreach (ManagementObject queryObj in searcher.Get())
        {
          var cap = queryObj["Caption"];
          var did = queryObj["DeviceID"];
          // Null properties become "---" for tracing, but entries without a caption are never
          // matched.
          var deviceId = did == null ? "---" : did.ToString();
          var caption = cap == null ? "---" : cap.ToString();
          if ((cap != null) && IsPekPort(caption, deviceId))
          {
            System.Diagnostics.Trace.WriteLine("found " + caption + " on " + deviceId);
            _portText = ParseCom(caption);
            return _portText;
          }
        }


      }
      catch (ManagementException e)
      {
        System.Diagnostics.Trace.WriteLine("An error occurred while querying for WMI data: " + e.Message);
      }

      return null;
    }

    /// <summary>
    /// Relies on GetPekPort setting _portText, which is cleared first so a port from an earlier
    /// scan is not reused when none is found now.
    /// </summary>
    private bool StartBootloaderPek()
    {
      _portText = "";
      GetPekPort();
      if (string.IsNullOrEmpty(_portText))
        return false;

      bool success = false;
      Console.WriteLine("PEK device found, start bootloader...");
      try
      {
        using SerialPort serialPort = new SerialPort(_portText,
            115200,
            Parity.None,
            8,
            StopBits.One);
        // Opens the port at 115200 baud, 8 data bits, no parity and one stop bit, with RTS/CTS
        // handshaking and 100 ms timeouts, writes a fixed byte frame and waits 100 ms before
        // closing.
        serialPort.Handshake = Handshake.RequestToSend;
        serialPort.WriteTimeout = 100;
        serialPort.ReadTimeout = 100;
        serialPort.WriteBufferSize = 1000;
        serialPort.ReadBufferSize = 1000;
        serialPort.Open();
        System.Diagnostics.Trace.WriteLine("connected to " + _portText);
        byte[] b = new byte[] { 0x02, 0x07, 0x00, 0xff, 0xff, 0xff, 0xff, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        serialPort.Write(b, 0, b.Length);
        // Success means only that the frame was written; no reply is read.
        success = true;
        System.Threading.Thread.Sleep(100);
        serialPort.Close();
        return true;
      }
      catch (UnauthorizedAccessException)
      {
        string message = "UnauthorizedAccessException, access is denied to the port" + _portText + ".";
        Console.WriteLine(message);
      }
      catch (InvalidOperationException)
      {
        string message = "InvalidOperationException, the port " + _portText + " is already open.";
        Console.WriteLine(message);
      }
      catch (Exception ex3)
      {
        string message = _portText + ": " + ex3.Message;
        Console.WriteLine(message);
      }
      return success;
    }

    /// <summary>
    /// Switches the commander to the stick's VID and PID, sends the start command with TleFirmware
    /// logging, then polls Open every 200 ms up to 50 times (about 10 seconds); Open switches PID
    /// and VID back to the Loader's pair, so each poll looks for a device under that pair.
    /// </summary>
    private void StartBootloader()
    {
      _xc.VID = XmcCommander.EvtelorVid;
      _xc.PID = XmcCommander.BslStickPid;
      // bootloader is not running, start it
      Console.WriteLine("Bootloader is not running!");
      if (_xc.Open(1)) // device found increase timeout
      {
        // we use always TLE firmware to send the start bootloader command
        UsbComm.LogMode = UsbComm.CommandoLogMode.TleFirmware;

        Console.WriteLine("Connect to stick and start the bootloader...");
        var createNew = _xc.StartBootloader();
        _xc.Close();
        if (!createNew)
        {
          Console.WriteLine("ERROR: cannot start the bootloader!");
        }
        else
        {
          {
            Console.WriteLine("Wait until Windows enumerating the Bootloader!");
            // wait 10 seconds
            for (int l = 0; l < 50; l++)
            {
              System.Threading.Thread.Sleep(200);
              if (Open())
              {
                Console.WriteLine("Bootloader started.");
                Close();
                return;
              }
            }
          }
        }
        Console.WriteLine("ERROR: cannot start the bootloader...");
      }
    }

    /// <summary>
    /// Connects with the Loader's own PID and VID, which Start and StartBootloader may have
    /// replaced on the commander, and switches logging to Updater mode on success.
    /// </summary>
    private bool Open()
    {
      _xc.PID = PID;
      _xc.VID = VID;
      var reconnect = _xc.Open(0);
      if (reconnect)
      {
        UsbComm.LogMode = UsbComm.CommandoLogMode.Updater;
        return true;
      }
      return false;
    }

    private void Close()
    {
      _xc.Close();
    }
  }
}
