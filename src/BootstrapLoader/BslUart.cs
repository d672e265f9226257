/*
 * Runs bootstrap-loader operations over a UART frame schedule. Each operation resets UartFGen and
 * queues command frames, each followed by a response frame. It then calls Xc in a fixed order:
 * InitUartSchedule with the frame count, AddUartFrames with the descriptors, SendUartFrames or
 * SendUartLongFrame with the publisher payloads, and StartUartSchedule. Most operations return as
 * soon as the schedule starts, leaving CurrentState at executing, so the caller must then call
 * WaitForSchedule, which polls GetScheduleState and checks the subscriber results for 0x55.
 * Answers are read back out of UartFGen, so it must not be reset between starting a schedule and
 * reading its results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static BSL_Tools.XmcCommander;

namespace BSL_Tools.BootstrapLoader
{
  public class BslUart : BslNormalLin
  {
    /// <summary>
    /// Array handed out by Read100Tp as the caller's data, into which GetScheduleState copies the
    /// page once the read has run; Program100Tp and WriteRam clear it to null.
    /// </summary>
    protected byte[] OutData;

    /// <summary>
    /// Frame list for the operation in progress; every builder calls Reset first, and ReadNvm,
    /// ReadNvmPage and WaitForSchedule read answers back from it after the schedule has run.
    /// </summary>
    protected BSL_Tools.FrameGenerator.UartFrameGenerator UartFGen = new BSL_Tools.FrameGenerator.UartFrameGenerator();

    /// <summary>
    /// The schedule GetScheduleState reports on: for a UART schedule it queries Xc and loads the
    /// UART answers; for the LIN schedule of the fast-LIN switch it defers to the base class.
    /// </summary>
    protected ScheduleType ActiveSchedule = ScheduleType.UART;

    public BslUart(XmcCommander xc)
      : base(xc)
    {
      Type = FrameType.Uart;
    }

    /// <summary>
    /// Queues one repeat-control frame plus its response frame. The command delay is Max200Ms when
    /// NvmSize exceeds 2048 (for example 4096) and Max100Ms otherwise; both name the same 50-200 ms
    /// slot of the stick's delay table.
    /// </summary>
    public override bool EraseFull()
    {
      UartFGen.Reset();
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.RepeatControl, new byte[] { 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0xc0 }, AppComponents.BslConfiguration.NvmSize > 2048 ?
        BSL_Tools.FrameGenerator.BasicFrame.DelayTime.Max200Ms : BSL_Tools.FrameGenerator.BasicFrame.DelayTime.Max100Ms, 1, false);
      UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.Max200Ms, 1, true);

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      // A schedule size of 2 covers the command frame and its response frame queued above.
      if (!Xc.InitUartSchedule(2))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, 2)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartFrames(0, 2, UartFGen.GetFrameData(0, 2)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// Splits start..end into erase frames: 128-byte frames until start reaches a 4 KiB boundary, 4
    /// KiB frames (last byte 0x40) while a whole block fits, then 128-byte frames for the tail.
    /// Example: start 0x0F00 and end 0x2FFF give 128-byte frames at 0x0F00 and 0x0F80, 4 KiB frames
    /// at 0x1000 and 0x2000, no tail, and 8 frames in all with their responses.
    /// </summary>
    public override bool EraseRange(uint start, uint end)
    {
      UartFGen.Reset();
      byte[] buf;

      // The body runs before the end check, so an unaligned start always yields at least one
      // 128-byte frame, even when start is already at or past end.
      while ((start & 0xfff) != 0)
      {
        buf = new byte[] { 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00 };
        SetAddress(start, buf);
        UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, false);
        UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.Max1Ms, 1, true);
        start += 0x80;
        if (start >= end)
          break;

      }
      // A 4 KiB block is used only when start is aligned and the block's last byte, start + 0xFFF,
      // does not pass end; otherwise the rest falls through to 128-byte frames.
      while ((start & 0xfff) == 0 && start + 0x1000 - 1 <= end)
      {
        buf = new byte[] { 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0x40 };
        SetAddress(start, buf);
        UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, false);
        UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.Max1Ms, 1, true);
        start += 0x1000;
      }
      // A trailing piece shorter than 128 bytes gets no frame.
      while (start + 0x80 - 1 <= end)
      {
        buf = new byte[] { 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00 };
        SetAddress(start, buf);
        UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, false);
        UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.Max1Ms, 1, true);
        start += 0x80;
      }

      // The frame count must cover every queued frame, because descriptors and data are then added
      // by index.
      if (!Xc.InitUartSchedule(UartFGen.FrameCount))
        return false;

      int i;
      // Descriptors go out 20 at a time: 30 frames produce calls at index 0 (20 frames) and at
      // index 20 (10 frames).
      for (i = 0; i < UartFGen.FrameCount; i += MaxUartFrameCount)
      {
        int n = Math.Min(UartFGen.FrameCount - i, MaxUartFrameCount);
        byte[] descr = UartFGen.GetFrameDescriptors(i, n);

        AppComponents.CommonDataViewModel.WaitForNextCommand();

        if (!Xc.AddUartFrames(i, descr))
          return false;
      }


      // Frame data goes out 7 frames at a time, independently of the descriptor batches: 30 frames
      // produce calls at 0, 7, 14, 21 and 28, the last carrying 2.
      for (i = 0; i < UartFGen.FrameCount; i += MaxFrameDataCount)
      {
        int n = Math.Min(UartFGen.FrameCount - i, MaxFrameDataCount);
        byte[] data = UartFGen.GetFrameData(i, n);

        AppComponents.CommonDataViewModel.WaitForNextCommand();

        if (!Xc.SendUartFrames(i, n, data))
          return false;
      }

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// Queues a single 128-byte erase frame at start with a 50 ms response window, then runs the
    /// same four-call sequence as EraseFull.
    /// </summary>
    public override bool ErasePage(uint start)
    {
      UartFGen.Reset();
      byte[] buf = new byte[] { 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00 };
      SetAddress(start, buf);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, false);
      UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.Max50Ms, 1, true);

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.InitUartSchedule(2))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, 2)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartFrames(0, 2, UartFGen.GetFrameData(0, 2)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// Reads in schedules of at most 1024 bytes (8 pages). Each page arrives in the response frame
    /// after its request, at index 1 + 2*i; byte 0 of that frame must be 0x55 and bytes 1..128 hold
    /// the page.
    /// </summary>
    public override bool ReadNvm(uint start, uint length, out byte[] data, bool silent)
    {
      data = new byte[length];
      uint index = 0;
      // Subtraction binds tighter than &, so this is the offset from NvmStart rounded down to 128
      // bytes: start = NvmStart + 0x1234 gives 0x1200.
      uint addr = start - AppComponents.BslConfiguration.NvmStart & ~0x7fu;
      while (index < length)
      {
        // silent suppresses the per-chunk updates, but progress is still set to 100 at the end.
        if (!silent)
          AppComponents.SetProgressValue((int)(index * 100 / length));
        uint packetLength = Math.Min(length - index, 1024u);
        if (!UploadNvm(addr, packetLength))
          return false;

        // Sleeps for roughly the transfer time before polling: a 1024-byte chunk sleeps 100 + 64 =
        // 164 ms.
        Thread.Sleep(100 + (int)packetLength / 16);

        if (!WaitForSchedule(1000))
          return false;

        // Each started 128-byte page is copied up to length, and LinAnswer keeps the status byte
        // of the last page checked.
        for (int i = 0; i < (packetLength + 127) / 128; i++)
        {
          byte[] buf = UartFGen.GetFrameData(1 + 2 * i, 1);
          LinAnswer = buf[0];
          if (buf[0] != FrameGenerator.BasicFrame.LinAck)
            return false;

          for (int j = 0; j < 0x80 && index < length; j++)
            data[index++] = buf[1 + j];
        }

        addr += packetLength;
      }

      AppComponents.SetProgressValue(100);

      return true;
    }

    /// <summary>
    /// Reads one 128-byte page. start is passed to UploadNvm unchanged, so it must already be in
    /// the offset form that ReadNvm computes, and data stays null on any failure.
    /// </summary>
    public bool ReadNvmPage(uint start, out byte[] data)
    {
      data = null;
      if (!UploadNvm(start, 0x80))
        return false;

      if (!WaitForSchedule(100))
        return false;

      // Index 1 is the response frame that follows the single request frame.
      byte[] buf = UartFGen.GetFrameData(1, 1);
      LinAnswer = buf[0];
      if (buf[0] != FrameGenerator.BasicFrame.LinAck)
        return false;

      data = new byte[0x80];

      for (int j = 0; j < 0x80; j++)
        data[j] = buf[1 + j];

      return true;
    }

    public override bool ProgramNvm(uint start, byte[] data, bool eot, bool setAddress)
    {
      // All returns true for an empty array too, so an empty or all-0xFF block returns true
      // without scheduling anything and leaves CurrentState as it was.
      if (data.All(x => x == 0xff))
        return true;
      return DownloadNvm(start, data, eot, setAddress);
    }

    public override bool ProgramPage(byte[] data)
    {
      return DownloadNvmPage(data);
    }

    /// <summary>
    /// Rewrites the last 128 bytes of NVM. It reads them, erases that page, stores nac, ~nac, nad
    /// and ~nad in the final four bytes, then programs the page back with an address frame. For nac
    /// = 0x12 the first two of those bytes are 0x12 and 0xED.
    /// </summary>
    public override bool ProgramNacNad(byte nac, byte nad)
    {
      byte[] buf;
      // silent = true keeps the progress bar still during this internal read.
      if (!ReadNvm(AppComponents.BslConfiguration.NvmStart + AppComponents.BslConfiguration.NvmSize - 128u, 128u, out buf, true))
        return false;

      if (!EraseRange(AppComponents.BslConfiguration.NvmStart + AppComponents.BslConfiguration.NvmSize - 128u, AppComponents.BslConfiguration.NvmStart + AppComponents.BslConfiguration.NvmSize - 1))
        return false;

      if (!WaitForSchedule(500))
        return false;

      buf[124] = nac;
      buf[125] = (byte)~nac;
      buf[126] = nad;
      buf[127] = (byte)~nad;

      if (!ProgramNvm(AppComponents.BslConfiguration.NvmStart + AppComponents.BslConfiguration.NvmSize - 128u, buf, false, true))
        return false;

      return true;
    }

    /// <summary>
    /// Accepts pages 1 to 8 only. data refers to the same array as OutData, so it starts as 128
    /// bytes of 0xCC and holds the page once the schedule has run; Upload100Tp only starts it.
    /// </summary>
    public override bool Read100Tp(byte page, out byte[] data)
    {

      data = null;
      OutData = null;
      if (page < 1 || page > Settings.BslConfiguration.Tp100PageCount)
        return false;

      OutData = new byte[128];
      data = OutData;
      for (int i = 0; i < OutData.Length; i++)
        OutData[i] = 0xcc;

      return Upload100Tp(page);
    }

    public override bool Program100Tp(byte page, byte[] data)
    {
      OutData = null;
      // data must be shorter than 128 bytes; Download100Tp checks the same bound again.
      if (page < 1 || page > Settings.BslConfiguration.Tp100PageCount || data.Length >= 128)
        return false;

      return Download100Tp(page, data);
    }

    public override bool WriteRam(uint start, byte[] data, bool eot)
    {
      OutData = null;
      return DownloadNvm(start, data, eot, true);
    }

    public override bool Run(bool inNvm)
    {
      UartFGen.Reset();
      // The second byte is 0x03 when inNvm is true and 0x01 otherwise; the rest of the frame is
      // zero.
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.RepeatControl, new byte[] { 0x00, (byte)(inNvm ? 0x03 : 0x01), 0x00, 0x00, 0x00, 0x00, 0x00 }, FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, false);
      UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, true);

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.InitUartSchedule(2))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartFrames(0, UartFGen.FrameCount, UartFGen.GetFrameData(0, UartFGen.FrameCount)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return true;
    }

    public override bool ProtectionSet(byte pw)
    {
      UartFGen.Reset();
      // The single-byte pw goes in the third byte of the command.
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.RepeatControl, new byte[] { 0x00, 0x06, pw, 0x00, 0x00, 0x00, 0x00 }, FrameGenerator.BasicFrame.DelayTime.Max200Ms, 1, false);
      UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.Max200Ms, 1, true);

      if (!Xc.InitUartSchedule(UartFGen.FrameCount))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartFrames(0, UartFGen.FrameCount, UartFGen.GetFrameData(0, UartFGen.FrameCount)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return true;
    }

    public override bool ProtectionSet(ulong pw)
    {
      UartFGen.Reset();
      // Bytes 2 to 5 hold pw's low 32 bits, least significant first. The last byte packs higher
      // bits: pw bits 32 to 36 go to bits 3 to 7, bits 36 to 37 to bits 1 to 2, and bit 38 to bit
      // 0. Example: pw = 0x1_0000_0000 gives a last byte of 0x08.
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.RepeatControl, new byte[] { 0x00, 0x89, (byte)(pw & 0xff), (byte)((pw >> 8) & 0xff), (byte)((pw >> 16) & 0xff), (byte)((pw >> 24) & 0xff), (byte)(((pw >> 29) & 0xf8) | ((pw >> 35) & 6) | ((pw >> 38) & 1)) }, FrameGenerator.BasicFrame.DelayTime.Max200Ms, 1, false);
      UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.Max200Ms, 1, true);

      if (!Xc.InitUartSchedule(UartFGen.FrameCount))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartFrames(0, UartFGen.FrameCount, UartFGen.GetFrameData(0, UartFGen.FrameCount)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// Queues two publisher frames, a four-byte repeat-control frame with count 0, a one-byte
    /// publisher-only frame and a response frame. Unlike most operations here, it then waits for
    /// the result itself.
    /// </summary>
    public override bool EnterBootLoader()
    {
      UartFGen.Reset();
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, new byte[] { 0x00, 0x00, 0x10, 0x00, 0x00, 0x00, 0x00 }, FrameGenerator.BasicFrame.DelayTime.Max50Ms, false);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, new byte[] { 0x00, 0xc0, 0x03, 0x00, 0x00, 0x00, 0x00 }, FrameGenerator.BasicFrame.DelayTime.NoDelay, false);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.RepeatControl, new byte[] { 0x0a, 0x04, 0x00, 0xff }, FrameGenerator.BasicFrame.DelayTime.NoDelay, 0, false);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.PublisherOnly, new byte[] { 0x80 }, FrameGenerator.BasicFrame.DelayTime.NoDelay, 1, false);
      UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.NoDelay, 1, true);

      if (!Xc.InitUartSchedule(UartFGen.FrameCount))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartFrames(0, UartFGen.FrameCount, UartFGen.GetFrameData(0, UartFGen.FrameCount)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      // Gives the schedule 100 ms before polling starts; the 400 ms limit is then scaled by
      // RecalcTimeout.
      Thread.Sleep(100);
      return WaitForSchedule(400);
    }

    /// <summary>
    /// Sends a frame of length + 1 zero bytes with 0x02 as the first byte, as a single long frame,
    /// and waits up to 100 ms (scaled) for its response.
    /// </summary>
    public override bool SendEOT(uint length)
    {
      UartFGen.Reset();
      byte[] data = new byte[length + 1];
      for (int i = 0; i < length; i++)
        data[i] = 0x00;

      data[0] = 0x02;

      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, data, FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, false);
      UartFGen.AddResponseFrame(BSL_Tools.FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, true);

      if (!Xc.InitUartSchedule(UartFGen.FrameCount))
        return false;

      if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
        return false;

      if (!Xc.SendUartLongFrame(0, UartFGen.GetFrameData(0, 1)))
        return false;

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return WaitForSchedule(100);
    }

    /// <summary>
    /// Polls only while executing; any other state is returned as stored, so a finished result
    /// persists until a new operation sets executing again.
    /// </summary>
    public override ScheduleState GetScheduleState()
    {
      if (CurrentState == ScheduleState.executing)
      {
        AppComponents.CommonDataViewModel.WaitForNextCommand();

        if (ActiveSchedule == ScheduleType.LIN)
        {
          CurrentState = base.GetScheduleState();
        }
        else
        {
          CurrentState = Xc.GetScheduleState(ActiveSchedule);

          // Once the schedule stops, subscriber answers are loaded into UartFGen; if loading
          // fails, the result is forced to erroneus even when Xc reported success.
          if (CurrentState != ScheduleState.executing && !LoadUartAnswers())
            CurrentState = ScheduleState.erroneus;

          // A 100TP page read answers the status byte and the page in its response frame.
          if (OutData != null && CurrentState == ScheduleState.successful)
            Array.Copy(UartFGen.GetFrameData(1, 1), 1, OutData, 0, OutData.Length);
        }
      }

      return CurrentState;
    }

    /// <summary>
    /// Reads subscriber answers in groups whose combined length stays under 60 bytes; a frame that
    /// reaches 60 bytes on its own is read alone as a long frame. Example with lengths 1, 1, 129,
    /// 1: the first two are read together (2 bytes), then the 129-byte frame alone, then the last
    /// one. An empty subscriber list returns true.
    /// </summary>
    private bool LoadUartAnswers()
    {
      byte[] subscribers = UartFGen.GetSubscribers();

      for (int frameId = 0; frameId < subscribers.Length; )
      {
        int len = 0;
        int packetCount = 0;
        // packetCount stays 0 only when the group's first frame alone reaches 60 bytes, which
        // selects the long-frame branch below.
        while (len + UartFGen.GetFrameLength(subscribers[frameId + packetCount]) < 60)
        {
          len += UartFGen.GetFrameLength(subscribers[frameId + packetCount]);
          packetCount++;
          if (frameId + packetCount >= subscribers.Length)
            break;
        }

        byte[] outData;

        if (packetCount == 0)
        {

          len = UartFGen.GetFrameLength(subscribers[frameId]);
          packetCount = 1;

          AppComponents.CommonDataViewModel.WaitForNextCommand();

          if (!Xc.GetUartLongFrame(subscribers[frameId], len, out outData))
          {
            // A failed long read sets LinAnswer to 0xCC before reporting failure.
            LinAnswer = 0xcc;
            return false;
          }
          UartFGen.LoadFrameAnswer(subscribers[frameId], outData);
        }
        else
        {
          byte[] ids = new byte[packetCount];
          for (int i = 0; i < packetCount; i++)
            ids[i] = subscribers[frameId + i];

          AppComponents.CommonDataViewModel.WaitForNextCommand();

          if (!Xc.GetUartFrames(ids, out outData))
            return false;

          // The grouped reply must cover at least the summed lengths; it is then loaded against
          // the group's first id.
          if (outData == null || outData.Length < len)
            return false;

          UartFGen.LoadGetFrameAnswer(subscribers[frameId], outData);
        }
        frameId += packetCount;
      }

      return true;
    }

    /// <summary>
    /// Acts only while a schedule is executing, then returns whether CurrentState ended as
    /// successful; a result already in place is returned again on later calls.
    /// </summary>
    public override bool WaitForSchedule(uint timeout)
    {
      if (CurrentState == ScheduleState.executing)
      {
        timeout = RecalcTimeout(timeout);

        Thread.Sleep(10);

        DateTime start = DateTime.Now;
        // In DebugMode the timeout is ignored and the state is polled just twice, 100 ms apart.
        if (AppComponents.CommonDataViewModel.DebugMode)
          for (int i = 0; i < 2; i++)
          {
            CurrentState = GetScheduleState();
            if (CurrentState != ScheduleState.executing)
              break;
            Thread.Sleep(100);
          }
        else
          while (DateTime.Now.Subtract(start).TotalMilliseconds < timeout)
          {
            GetScheduleState();
            if (CurrentState != ScheduleState.executing)
              break;

            DateTime now = DateTime.Now;
            TimeSpan elapsed = now.Subtract(start);
            // During the first 100 ms the polls run back to back; after that each poll is followed
            // by a 100 ms sleep.
            if (elapsed.TotalMilliseconds > 100)
              Thread.Sleep(100);
          }

        // A schedule still running at the deadline is stopped and marked erroneus.
        if (CurrentState == ScheduleState.executing)
        {

          Xc.StopUartSchedule();
          CurrentState = ScheduleState.erroneus;
        }
        else if (CurrentState == ScheduleState.successful)
        {
          // A schedule that completed can still fail here: CheckSubscribers' result goes to
          // LinAnswer, and any value other than 0x55 turns the state to erroneus.
          LinAnswer = UartFGen.CheckSubscribers();

          if (FrameGenerator.BasicFrame.LinAck != LinAnswer)
            CurrentState = ScheduleState.erroneus;
        }
      }

      return CurrentState == ScheduleState.successful;
    }

    /// <summary>
    /// Queues frame pairs in a fixed order: an optional end-of-transfer pair (129 bytes, first byte
    /// 0x02), an optional address pair, then one pair per data chunk of up to 128 bytes with a 0x01
    /// prefix. For example, 300 bytes give chunks of 128, 128 and 44. Publisher frames sit at even
    /// indices, so sending steps frameIndex by 2 and skips the responses.
    /// </summary>
    protected bool DownloadNvm(uint start, byte[] data, bool eot, bool setAddress)
    {
      UartFGen.Reset();
      byte[] buf;

      if (eot)
      {
        buf = new byte[0x80 + 1];
        for (int i = 0; i < buf.Length; i++)
          buf[i] = 0x00;

        buf[0] = 0x02;

        UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.NoDelay, 1, false);
        UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.Max1Ms, 1, true);
      }

      int packetIndex = 0;

      if (setAddress)
      {
        buf = new byte[] { 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00 };
        SetAddress(start, buf);
        // Byte 4 or byte 6 of the address frame is overwritten with 0x82, depending on Is8Bit.
        if (AppComponents.BslConfiguration.Is8Bit)
          buf[4] = 0x82;
        else
          buf[6] = 0x82;

        UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.NoDelay, 1, false);
        UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.Max1Ms, 1, true);
      }

      while (packetIndex < data.Length)
      {
        int count = Math.Min(data.Length - packetIndex, 0x80);
        buf = new byte[count + 1];
        for (int i = 0; i < count; i++)
          buf[1 + i] = data[packetIndex + i];

        buf[0] = 0x01;

        UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, false);
        UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.NoDelay, 1, true);

        packetIndex += 0x80;
      }

      if (!Xc.InitUartSchedule(UartFGen.FrameCount))
        return false;

      // Descriptors are added 20 at a time, as in EraseRange.
      for (int i = 0; i < UartFGen.FrameCount; i += MaxUartFrameCount)
      {
        int k = Math.Min(UartFGen.FrameCount - i, MaxUartFrameCount);

        if (!Xc.AddUartFrames(i, UartFGen.GetFrameDescriptors(i, k)))
          return false;
      }

      int frameIndex = 0;

      if (eot)
      {
        if (!Xc.SendUartLongFrame(frameIndex, UartFGen.GetFrameData(frameIndex, 1)))
          return false;
        frameIndex += 2;
      }

      if (setAddress)
      {
        AppComponents.CommonDataViewModel.WaitForNextCommand();

        // The address frame and its response are sent together as two short frames, while the
        // variable-length frames go through SendUartLongFrame one at a time.
        if (!Xc.SendUartFrames(frameIndex, 2, UartFGen.GetFrameData(frameIndex, 2)))
          return false;
        frameIndex += 2;
      }

      while (frameIndex < UartFGen.FrameCount)
      {
        AppComponents.CommonDataViewModel.WaitForNextCommand();

        if (!Xc.SendUartLongFrame(frameIndex, UartFGen.GetFrameData(frameIndex, 1)))
        {
          // When the low byte of LastError is 0x31, the next byte becomes LinAnswer (0x5531 gives
          // 0x55); any other error sets it to 0xF7.
          uint err = Xc.LastError;
          if ((err & 0xff) == UsbComm.UC_NOT_ACK)
            LinAnswer = (byte)(err >> 8);
          else
            LinAnswer = FrameGenerator.BasicFrame.LinTimeout;
          return false;
        }
        frameIndex += 2;
      }

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// Programs exactly one 128-byte page with no address frame queued; any other length returns
    /// false.
    /// </summary>
    protected bool DownloadNvmPage(byte[] data)
    {
      if (data.Length != 0x80)
        return false;

      UartFGen.Reset();
      byte[] buf = new byte[data.Length + 1];
      for (int i = 0; i < data.Length; i++)
        buf[1 + i] = data[i];

      buf[0] = 0x01;

      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max30Ms, 1, false);
      UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, true);

      if (!Xc.InitUartSchedule(UartFGen.FrameCount))
        return false;

      if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartLongFrame(0, UartFGen.GetFrameData(0, 1)))
      {
        uint err = Xc.LastError;
        if ((err & 0xff) == UsbComm.UC_NOT_ACK)
          LinAnswer = (byte)(err >> 8);
        else
          LinAnswer = FrameGenerator.BasicFrame.LinTimeout;
        return false;
      }

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// Queues one 129-byte request/response pair per started 128 bytes of length, since i steps by
    /// 0x80 while it is below length. Only the request frames at even indices get data sent.
    /// </summary>
    protected bool UploadNvm(uint addr, uint length)
    {
      UartFGen.Reset();
      for (uint i = 0; i < length; i += 0x80)
      {
        uint fullAddr = addr + i;
        byte[] buf;
        // On 8-bit parts the address goes in as its high and low byte; otherwise the two bytes are
        // addr >> 15 and addr >> 7 (addr / 128), so 0x1200 gives 0x00 and 0x24.
        if (AppComponents.BslConfiguration.Is8Bit)
        {
          buf = new byte[] { 0x00, 0x0a, (byte)(fullAddr >> 8), (byte)fullAddr, 0x00, 0x00, 0xc0 };
        }
        else
        {
          buf = new byte[] { 0x00, 0x0a, (byte)(fullAddr >> 15), (byte)(fullAddr >> 7), 0x00, 0x00, 0xc0 };
        }


        // A length of 129 is read back by ReadNvm as one status byte followed by 128 data bytes.
        UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max30Ms, 129, false);
        UartFGen.AddResponseFrame(FrameGenerator.BasicFrame.DelayTime.Max1Ms, 129, true);
      }

      if (!Xc.InitUartSchedule(UartFGen.FrameCount))
        return false;

      if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      for (int i = 0; i < UartFGen.FrameCount; i += 2)
        if (!Xc.SendUartFrames(i, 1, UartFGen.GetFrameData(i, 1)))
          return false;

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// Accepts at most 256 bytes. Queues a header frame with the offset from RamStart and the
    /// length, a one-byte subscriber, a data frame with up to 254 bytes after a 0x01 prefix, a
    /// repeat-control frame starting with 0x02, and a final subscriber.
    /// </summary>
    protected bool DownloadRam(uint start, byte[] data)
    {
      if (data.Length > 0x100)
        return false;

      UartFGen.Reset();

      byte[] buf = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

      SetAddress(start - AppComponents.BslConfiguration.RamStart, buf);
      if (AppComponents.BslConfiguration.Is8Bit)
        buf[4] = (byte)data.Length;
      else
        buf[5] = (byte)data.Length;

      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, false);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Subscriber, new byte[] { 0xcc }, FrameGenerator.BasicFrame.DelayTime.Max10Ms, false);

      // longLength counts the bytes past 254: 256 bytes give 2 and a 255-byte data frame, while
      // 100 bytes give 0 and a 101-byte frame that holds all of them.
      int longLength = data.Length > 0xfe ? data.Length - 0xfe : 0;
      buf = new byte[data.Length - longLength + 1];
      if (longLength == 0)
        data.CopyTo(buf, 1);
      else
        for (int i = 0; i < 0xfe; i++)
          buf[1 + i] = data[i];
      buf[0] = 0x01;
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, false);

      buf = new byte[] { 0x02, (byte)longLength, (longLength < 1 ? (byte)0 : data[0xfe]), (longLength < 2 ? (byte)0 : data[0xff]), 0x00, 0x00, 0x00 };
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.RepeatControl, buf, FrameGenerator.BasicFrame.DelayTime.Max30Ms, false);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Subscriber, new byte[] { 0xcc }, FrameGenerator.BasicFrame.DelayTime.Max10Ms, false);


      if (!Xc.InitUartSchedule(UartFGen.FrameCount))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      // Frames 0 and 1 go as short frames, frame 2 as a long frame, and frames 3 and 4 through
      // SendLinFrames.
      if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
        return false;
      if (!Xc.SendUartFrames(0, 2, UartFGen.GetFrameData(0, 2)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartLongFrame(2, UartFGen.GetFrameData(2, 1)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendLinFrames(3, UartFGen.GetFrameData(3, 2)))
        return false;

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// Reads the frames with ids 0x01 and 0x03 and needs both answers to be 0x55; a false from
    /// GetUartFrames is returned as is.
    /// </summary>
    public override bool IsDownloadSuccess()
    {
      byte[] ans;
      bool res = Xc.GetUartFrames(new byte[] { 0x01, 0x03 }, out ans);
      if (res)
        res = IsAck(ans[0]) && IsAck(ans[1]);
      return res;
    }

    private bool IsAck(byte b)
    {
      return b == FrameGenerator.BasicFrame.LinAck;
    }

    /// <summary>
    /// Requests the page with 0x10 + page in byte 5 (page 1 gives 0x11) and adds a 129-byte
    /// subscriber for the reply, whose status byte WaitForSchedule checks; only the request
    /// frame's data is sent.
    /// </summary>
    protected bool Upload100Tp(byte page)
    {
      UartFGen.Reset();
      byte[] buf = new byte[] { 0x00, 0x0a, 0x00, 0x00, 0x00, (byte)(0x10 + page), 0xf0 };

      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, 129, false);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Subscriber, new byte[129], FrameGenerator.BasicFrame.DelayTime.Max10Ms, true);

      if (!Xc.InitUartSchedule(UartFGen.FrameCount))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
        return false;

      if (!Xc.SendUartFrames(0, 1, UartFGen.GetFrameData(0, 1)))
        return false;

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// Multiplies timeout by max(1, FrameCount / 6) × 115200 / Baudrate. Example: 16 frames at
    /// 57600 baud give 2.67 × 2 = 5.33, so 100 ms becomes 533 ms. At 115200 baud with up to 6
    /// frames the timeout is unchanged.
    /// </summary>
    protected override uint RecalcTimeout(uint timeout)
    {
      double t = Math.Max(1, UartFGen.FrameCount / 6.0);
      t *= 115200.0 / AppComponents.BslConfiguration.Baudrate;
      timeout = (uint)(timeout * t);
      return timeout;
    }

    /// <summary>
    /// Queues six publisher/subscriber pairs, 12 frames in all. They are a header with data.Length
    /// + 2, the data after a 0x01 prefix and a zero-filled terminator starting 0x02, then the
    /// header again with 0x10 + page and 0xF0, the data and the terminator once more.
    /// </summary>
    protected bool Download100Tp(byte page, byte[] data)
    {
      if (data.Length >= 128)
        return false;

      UartFGen.Reset();
      byte[] buf;

      buf = new byte[] { 0x00, 0x00, 0x04, 0x00, (byte)(data.Length + 2), 0x00, 0x00 };
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, false);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Subscriber, new byte[] { 0xcc }, FrameGenerator.BasicFrame.DelayTime.Max1Ms, false);
      buf = new byte[data.Length + 1];
      for (int i = 0; i < data.Length; i++)
        buf[1 + i] = data[i];
      buf[0] = 0x01;
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, false);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Subscriber, new byte[] { 0xcc }, FrameGenerator.BasicFrame.DelayTime.Max1Ms, false);
      buf = new byte[data.Length + 1];
      for (int i = 0; i < buf.Length; i++)
        buf[i] = 0x00;
      buf[0] = 0x02;
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, false);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Subscriber, new byte[] { 0xcc }, FrameGenerator.BasicFrame.DelayTime.Max1Ms, false);

      buf = new byte[] { 0x00, 0x00, 0x04, 0x00, (byte)(data.Length + 2), (byte)(0x10 + page), 0xf0 };
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, false);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Subscriber, new byte[] { 0xcc }, FrameGenerator.BasicFrame.DelayTime.Max1Ms, false);

      buf = new byte[data.Length + 1];
      for (int i = 0; i < data.Length; i++)
        buf[1 + i] = data[i];
      buf[0] = 0x01;
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, false);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Subscriber, new byte[] { 0xcc }, FrameGenerator.BasicFrame.DelayTime.Max1Ms, false);

      buf = new byte[data.Length + 1];
      for (int i = 0; i < buf.Length; i++)
        buf[i] = 0x00;
      buf[0] = 0x02;
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Publisher, buf, FrameGenerator.BasicFrame.DelayTime.Max10Ms, 1, false);
      UartFGen.AddFrame(FrameGenerator.BasicFrame.FrameType.Subscriber, new byte[] { 0xcc }, FrameGenerator.BasicFrame.DelayTime.Max1Ms, false);

      if (!Xc.InitUartSchedule(UartFGen.FrameCount))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      // The sends follow that layout: frames 0 to 1 short, 2 long, 3 short, 4 long, 5 to 7 short,
      // 8 long, 9 short, 10 long, 11 short. The long ones are the variable-length data and
      // terminator frames, so reordering the pairs above means changing this sequence too.
      int index = 0;
      if (!Xc.AddUartFrames(index, UartFGen.GetFrameDescriptors(index, UartFGen.FrameCount)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartFrames(index, 2, UartFGen.GetFrameData(index, 2)))
        return false;

      index += 2;
      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartLongFrame(index, UartFGen.GetFrameData(index, 1)))
        return false;

      ++index;
      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartFrames(index, 1, UartFGen.GetFrameData(index, 1)))
        return false;

      ++index;
      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartLongFrame(index, UartFGen.GetFrameData(index, 1)))
        return false;

      ++index;
      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartFrames(index, 3, UartFGen.GetFrameData(index, 3)))
        return false;

      index += 3;
      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartLongFrame(index, UartFGen.GetFrameData(index, 1)))
        return false;

      ++index;
      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartFrames(index, 1, UartFGen.GetFrameData(index, 1)))
        return false;

      ++index;
      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartLongFrame(index, UartFGen.GetFrameData(index, 1)))
        return false;

      ++index;
      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendUartFrames(index, 1, UartFGen.GetFrameData(index, 1)))
        return false;

      if (!Xc.StartUartSchedule(1))
        return false;

      CurrentState = ScheduleState.executing;

      return true;
    }
  }
}
