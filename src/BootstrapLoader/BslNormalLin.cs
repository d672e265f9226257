namespace BSL_Tools.BootstrapLoader {
  using System;
  using System.Windows.Media;
  using System.Threading;
  using BSL_Tools.FrameGenerator;

  /// <summary>
  /// BSL implementation for LIN with normal frames
  /// </summary>
  public class BslNormalLin : IBslCommands {

    /// <summary>
    /// frame generator
    /// </summary>
    protected LinFrameGenerator FGen = new LinFrameGenerator();

    /// <summary>
    /// commander for lin functions
    /// </summary>
    protected XmcCommander Xc;

    /// <summary>
    /// current state of schedule
    /// </summary>
    protected XmcCommander.ScheduleState CurrentState;

    /// <summary>
    /// type of frames
    /// </summary>
    public enum FrameType {

      /// <summary>
      /// normal frames
      /// </summary>
      Normal,

      /// <summary>
      /// fast frames
      /// </summary>
      Fast,

      /// <summary>
      /// UART frames
      /// </summary>
      Uart
    }

    /// <summary>
    /// Gets or sets frame type to use
    /// </summary>
    public FrameType Type { get; set; }

    /// <summary>
    /// Gets answer i.e. result of command
    /// </summary>
    public byte LinAnswer { get; protected set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="BslNormalLin" /> class
    /// </summary>
    /// <param name="xc"></param>
    public BslNormalLin(XmcCommander xc) {
      this.Xc = xc;
      this.CurrentState = XmcCommander.ScheduleState.not_started;
      this.Type = FrameType.Normal;
      this.LinAnswer = 0xCC;
    }

    /// <summary>
    /// begin erase full nvm
    /// </summary>
    /// <returns></returns>
    public virtual bool EraseFull() {
      this.FGen.Reset();
      this.LinAnswer = 0;
      // 1. Erase Full NVM
      this.FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[7] { 0x00, 0x04, 0, 0, 0, 0, 0xC0 }, ((AppComponents.BslConfiguration.NvmSize > 4096) ? BasicFrame.DelayTime.Max20Ms : BasicFrame.DelayTime.Max10Ms), false);
      this.FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, true);

      AppComponents.CommonDataViewModel.WaitForNextCommand();
      if (!this.Xc.InitLinSchedule(this.FGen.GetFrameDescriptors()))
        return false;
      AppComponents.CommonDataViewModel.WaitForNextCommand();
      if (!this.Xc.SendLinFrames(0, this.FGen.GetFrameData(0, 2)))
        return false;
      AppComponents.CommonDataViewModel.WaitForNextCommand();
      if (!this.Xc.StartLinSchedule(1))
        return false;
      this.CurrentState = XmcCommander.ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// enter bootloader
    /// </summary>
    /// <returns></returns>
    public virtual bool EnterBootLoader() {
      byte delay;
      for (delay = 1; delay < 8; delay++)
        if (this.EnterBootLoader(delay))
          return true;

      return false;
    }


    // one attempt to enter the bootloader
    private bool EnterBootLoader(byte delay) {
      this.FGen.Reset();
      this.LinAnswer = 0;

      this.FGen.AddFrame(BasicFrame.FrameType.Special, new byte[] { 0, 0, 0x10, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max50Ms, false);
      this.FGen.AddFrame(BasicFrame.FrameType.Special, new byte[] { 0, 0xC0, 0x03, 0, 0, 0, 0 }, BasicFrame.DelayTime.NoDelay, false);
      this.FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0, 0x0A, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max20Ms, false);
      this.FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, true);

      if (!this.Xc.InitLinSchedule(this.FGen.GetFrameDescriptors()))
        return false;
      AppComponents.CommonDataViewModel.WaitForNextCommand();
      if (!this.Xc.SendLinFrames(0, this.FGen.GetFrameData(0, this.FGen.FrameCount)))
        return false;

      AppComponents.CommonDataViewModel.WaitForNextCommand();
      if (!this.Xc.StartLinSchedule(1))
        return false;
      this.CurrentState = XmcCommander.ScheduleState.executing;

      Thread.Sleep(400);
      bool ok = this.WaitForSchedule(200);
      if (!ok && this.LinAnswer == 0)
        this.LinAnswer = 0xCC;
      return ok;
    }

    /// <summary>
    /// erase a range of pages
    /// </summary>
    /// <param name="start"></param>
    /// <param name="end"></param>
    /// <returns></returns>
    public virtual bool EraseRange(uint start, uint end) {
      this.FGen.Reset();
      this.LinAnswer = 0;

      // particular pages up to the next sector
      uint addr = start;
      while ((addr & 0xFFF) > 0) {
        byte[] data = new byte[7] { 0, 0x04, 0, 0, 0, 0, 0x00 };
        this.SetAddress(addr, data);
        FGen.AddFrame(BasicFrame.FrameType.Publisher, data, BasicFrame.DelayTime.Max10Ms, false);
        FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, true);
        addr += 128;
        if (addr >= end)
          break;
      }

      // now sectors
      while (addr + 4096 - 1 <= end) {
        byte[] data = new byte[7] { 0, 0x04, 0, 0, 0, 0, 0x40 };
        this.SetAddress(addr, data);
        FGen.AddFrame(BasicFrame.FrameType.Publisher, data, BasicFrame.DelayTime.Max20Ms, false);
        FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, true);
        addr += 4096;
      }

      // again particular pages
      while (addr + 128 - 1 <= end) {
        byte[] data = new byte[7] { 0, 0x04, 0, 0, 0, 0, 0 };
        this.SetAddress(addr, data);
        FGen.AddFrame(BasicFrame.FrameType.Publisher, data, BasicFrame.DelayTime.Max10Ms, false);
        FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, true);
        addr += 128;
      }

      if (!this.Xc.InitLinSchedule(this.FGen.GetFrameDescriptors()))
        return false;
      for (int i = 0; i < this.FGen.FrameCount; ) {
        int part = this.FGen.FrameCount - i;
        if (part > 7)
          part = 7;
        if (!this.Xc.SendLinFrames(i, this.FGen.GetFrameData(i, part)))
          return false;
        i += part;
      }
      if (!this.Xc.StartLinSchedule(1))
        return false;
      this.CurrentState = XmcCommander.ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// erase a page
    /// </summary>
    /// <param name="start"></param>
    /// <returns></returns>
    public virtual bool ErasePage(uint start) {
      this.FGen.Reset();
      this.LinAnswer = 0;

      byte[] d_erase = new byte[7] { 0, 0x04, 0, 0, 0, 0, 0 };
      this.SetAddress(start, d_erase);

      this.FGen.AddFrame(BasicFrame.FrameType.Publisher, d_erase, BasicFrame.DelayTime.Max10Ms, false);
      this.FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max50Ms, true);

      if (!this.Xc.InitLinSchedule(this.FGen.GetFrameDescriptors()))
        return false;
      if (!this.Xc.SendLinFrames(0, this.FGen.GetFrameData(0, 2)))
        return false;
      if (!this.Xc.StartLinSchedule(1))
        return false;
      this.CurrentState = XmcCommander.ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// read out of memory tx and send out
    /// </summary>
    /// <param name="start">start address</param>
    /// <param name="length">length in byte</param>
    /// <param name="data">data array to read</param>
    /// <param name="silent">don't issue errors</param>
    /// <returns>success</returns>
    public virtual bool ReadNvm(uint start, uint length, out byte[] data, bool silent) {
      this.LinAnswer = 0;
      data = null;
      return false;
    }

    /// <summary>
    /// program data into the nvm
    /// </summary>
    /// <param name="start">start address in NVM</param>
    /// <param name="data">63 16-bit words</param>
    /// <param name="eot">end of transmission</param>
    /// <param name="setAddress">set address even if stream</param>
    /// <returns>success</returns>
    public virtual bool ProgramNvm(uint start, byte[] data, bool eot, bool setAddress) {
      this.LinAnswer = 0;
      return this.Download(start, data, 0x02, false);
    }

    /// <summary>
    /// program data into a page
    /// </summary>
    /// <param name="data">63 16-bit words</param>
    /// <returns>success</returns>
    public virtual bool ProgramPage(byte[] data) {
      this.LinAnswer = 0xCC;
      return false;
    }

    /// <summary>
    /// read 100 tp
    /// </summary>
    /// <param name="page"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public virtual bool Read100Tp(byte page, out byte[] data) {
      this.LinAnswer = 0;
      data = null;
      return false;
    }

    /// <summary>
    /// program the Nac and Nad
    /// </summary>
    /// <param name="nac">new node address</param>
    /// <param name="nad">new second address</param>
    /// <returns>success</returns>
    public virtual bool ProgramNacNad(byte nac, byte nad) {
      this.LinAnswer = 0;
      return false;
    }

    /// <summary>
    /// program a 100 TP page
    /// </summary>
    /// <param name="page">number of 100 TP: 0 .. 5</param>
    /// <param name="data">data to write</param>
    /// <returns>success</returns>
    public virtual bool Program100Tp(byte page, byte[] data) {
      this.LinAnswer = 0;
      return false;
    }

    /// <summary>
    /// write into ram i.e. download
    /// </summary>
    /// <param name="start">start address in RAM</param>
    /// <param name="data">64 bytes</param>
    /// <param name="eot">end of transmission</param>
    /// <returns>success</returns>
    public virtual bool WriteRam(uint start, byte[] data, bool eot) {
      this.LinAnswer = 0;
      return this.Download(start, data, 0x00, eot);
    }

    /// <summary>
    /// run hex file
    /// </summary>
    /// <param name="inNvm">execute in nvm, else in ram</param>
    /// <returns>success notification</returns>
    public virtual bool Run(bool inNvm) {
      this.FGen.Reset();
      this.LinAnswer = 0;

      this.FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[7] { 0, (byte)(inNvm ? 0x03 : 0x01), 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, false);
      this.FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, true);

      if (!this.Xc.InitLinSchedule(this.FGen.GetFrameDescriptors()))
        return false;
      for (int i = 0, part; i < this.FGen.FrameCount; i += part) {
        part = Math.Min(this.FGen.FrameCount - i, 7);
        if (!this.Xc.SendLinFrames(0, this.FGen.GetFrameData(i, part)))
          return false;
      }
      if (!this.Xc.StartLinSchedule(1))
        return false;
      this.CurrentState = XmcCommander.ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// set protection for flash
    /// </summary>
    /// <param name="pw">PW to protect</param>
    /// <returns>success</returns>
    public virtual bool ProtectionSet(byte pw) {
      this.FGen.Reset();
      this.LinAnswer = 0;

      this.FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[7] { 0, 0x06, pw, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, false);
      this.FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max50Ms, true);

      if (!this.Xc.InitLinSchedule(this.FGen.GetFrameDescriptors()))
        return false;
      for (int i = 0, part; i < this.FGen.FrameCount; i += part) {
        part = Math.Min(this.FGen.FrameCount - i, 7);
        if (!this.Xc.SendLinFrames(0, this.FGen.GetFrameData(i, part)))
          return false;
      }
      if (!this.Xc.StartLinSchedule(1))
        return false;
      this.CurrentState = XmcCommander.ScheduleState.executing;
      return true;
    }

    /// <summary>
    /// set protection for flash
    /// </summary>
    /// <param name="pw">PW to protect</param>
    /// <returns>success</returns>
    public virtual bool ProtectionSet(ulong pw) {
      this.FGen.Reset();
      this.LinAnswer = 0;

      this.FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[7] { 0, 137, (byte)((pw) & 0xFF),
        (byte)((pw >> 8) & 0xFF), (byte)((pw >> 16) & 0xFF), (byte)((pw >> 24) & 0xFF),
        (byte)((((pw >> 29) & 0xF8) | ((pw >> 35) & 0x06) | ((pw >> 38) & 0x01))) }, BasicFrame.DelayTime.Max10Ms, false);
      this.FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max50Ms, true);

      if (!this.Xc.InitLinSchedule(this.FGen.GetFrameDescriptors()))
        return false;
      for (int i = 0, part; i < this.FGen.FrameCount; i += part) {
        part = Math.Min(this.FGen.FrameCount - i, 7);
        if (!this.Xc.SendLinFrames(0, this.FGen.GetFrameData(i, part)))
          return false;
      }
      if (!this.Xc.StartLinSchedule(1))
        return false;
      this.CurrentState = XmcCommander.ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// get work schedule state
    /// </summary>
    /// <returns></returns>
    public virtual XmcCommander.ScheduleState GetScheduleState() {
      if (this.CurrentState == XmcCommander.ScheduleState.executing) {
        AppComponents.CommonDataViewModel.WaitForNextCommand();
        this.CurrentState = Xc.GetScheduleState(XmcCommander.ScheduleType.LIN);
        switch (this.CurrentState) {
          case XmcCommander.ScheduleState.successful:
            byte[] subscribers = this.FGen.GetSubscribers();
            for (int first = 0; first < subscribers.Length; ) {
              int part = Math.Min(subscribers.Length - first, 7);
              byte[] bus = new byte[part];
              for (int i = 0; i < part; i++)
                bus[i] = subscribers[first + i];
              AppComponents.CommonDataViewModel.WaitForNextCommand();
              byte[] data;
              if (this.Xc.GetLinFrames(bus, out data))
                this.FGen.LoadGetFrameAnswer(first, data);
              else {
                this.CurrentState = XmcCommander.ScheduleState.erroneus;
                break;
              }
              first += part;
            }
            break;

          case XmcCommander.ScheduleState.erroneus:
            if (this.LinAnswer == 0)
              this.LinAnswer = BasicFrame.LinTimeout;
            break;

          default:
            break;
        }
      }
      return this.CurrentState;
    }

    /// <summary>
    /// wait for schedule termination
    /// </summary>
    /// <param name="timeout">timeout in milliseconds</param>
    /// <returns>success</returns>
    public virtual bool WaitForSchedule(uint timeout) {
      Thread.Sleep(20); // to be sure that nothing is executed

      // wait for schedule end, depends on number of frames and speed
      DateTime startWait = DateTime.Now;

      XmcCommander.ScheduleState state = this.CurrentState;
      timeout = this.RecalcTimeout(timeout);

      if (AppComponents.CommonDataViewModel.DebugMode) {
        // in debug mode we check twice
        for (int i = 0; i < 2; i++) {
          state = this.GetScheduleState();
          if (state != XmcCommander.ScheduleState.executing)
            break;
          Thread.Sleep(100);
        }
      } else
        while ((DateTime.Now.Subtract(startWait).TotalMilliseconds < timeout)
          && ((state = this.GetScheduleState()) == XmcCommander.ScheduleState.executing)) {
          DateTime endWait = DateTime.Now;
          TimeSpan wait = endWait.Subtract(startWait);
          if (wait.TotalMilliseconds > 100)
            Thread.Sleep(100);
        }

      // analyze state
      if (state == XmcCommander.ScheduleState.successful) {
        this.LinAnswer = this.FGen.CheckSubscribers();
        if (BasicFrame.LinAck != this.LinAnswer) {
          this.CurrentState = XmcCommander.ScheduleState.erroneus;
          state = this.CurrentState;
        }
      } else if (state == XmcCommander.ScheduleState.executing) {
        AppComponents.CommonDataViewModel.WaitForNextCommand();
        this.Xc.StopLinSchedule();
        this.CurrentState = XmcCommander.ScheduleState.erroneus;
        state = this.CurrentState;
      } else
        this.CurrentState = state;

      return state == XmcCommander.ScheduleState.successful;
    }

    /// <summary>
    /// Download data into nvm or ram
    /// </summary>
    /// <param name="start"></param>
    /// <param name="data"></param>
    /// <param name="mode"></param>
    /// <param name="eot"></param>
    /// <returns></returns>
    protected virtual bool Download(uint start, byte[] data, byte mode, bool eot) {
      this.LinAnswer = 0;

      // plausi check
      if ((start & 127) != 0 || data.Length != 128)
        return false;

      this.FGen.Reset();

      // 1. command
      byte[] d_dnl = new byte[7] { 0, mode, 0, 0, 0, 0, 0 };
      this.SetAddress24(start, d_dnl);
      if (AppComponents.BslConfiguration.Is8Bit)
        d_dnl[4] = 21;
      else
        d_dnl[5] = 21;
      this.FGen.AddFrame(BasicFrame.FrameType.Publisher, d_dnl, BasicFrame.DelayTime.Max10Ms, false);
      this.FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max1Ms, false);

      // 21 data frames
      for (int i = 0; i < 21; i++)
        this.FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[7] { 0x01, data[i * 6 + 0], data[i * 6 + 1], data[i * 6 + 2], data[i * 6 + 3], data[i * 6 + 4], data[i * 6 + 5] },
          BasicFrame.DelayTime.Max10Ms, false);

      // bytes 126-127
      d_dnl = new byte[7] { 0x02, mode, data[126], data[127], 0, 0, 0 };
      this.FGen.AddFrame(BasicFrame.FrameType.Publisher, d_dnl, BasicFrame.DelayTime.Max10Ms, false);
      this.FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max1Ms, false);

      if (!this.Xc.InitLinSchedule(this.FGen.GetFrameDescriptors()))
        return false;
      for (int i = 0, part; i < this.FGen.FrameCount; i += part) {
        part = Math.Min(this.FGen.FrameCount - i, 7);
        if (!this.Xc.SendLinFrames(i, this.FGen.GetFrameData(i, part)))
          return false;
      }
      if (!this.Xc.StartLinSchedule(1))
        return false;
      this.CurrentState = XmcCommander.ScheduleState.executing;

      return true;
    }

    /// <summary>
    /// check is last download was successful
    /// </summary>
    /// <returns></returns>
    public virtual bool IsDownloadSuccess() {
      // read last answer
      byte[] data;
      byte[] bus = new byte[2] { 1, 24 };
      bool ok = this.Xc.GetLinFrames(bus, out data);
      if (ok) {
        // check answer
        this.LinAnswer = data[0];
        if (BasicFrame.LinAck == this.LinAnswer) {
          this.LinAnswer = data[7];
          ok = BasicFrame.LinAck == this.LinAnswer;
        } else
          ok = false;
      }
      return ok;
    }

    /// <summary>
    /// send end of transmission
    /// </summary>
    /// <param name="length"></param>
    /// <returns>sucess</returns>
    public virtual bool SendEOT(uint length) {
      return true;
    }

    protected void SetAddress(uint addr, byte[] cmd) {
      if (AppComponents.BslConfiguration.Is8Bit) {
        cmd[2] = (byte)(addr >> 8);
        cmd[3] = (byte)(addr & 0xFF);
      } else {
        cmd[2] = (byte)(addr >> 24);
        cmd[3] = (byte)(addr >> 16 & 0xFF);
        cmd[4] = (byte)(addr >> 8 & 0xFF);
        cmd[5] = (byte)(addr & 0xFF);
      }
    }

    protected void SetAddress24(uint addr, byte[] cmd) {
      if (AppComponents.BslConfiguration.Is8Bit) {
        cmd[2] = (byte)(addr >> 8);
        cmd[3] = (byte)(addr & 0xFF);
      } else {
        cmd[2] = (byte)(addr >> 16 & 0xFF);
        cmd[3] = (byte)(addr >> 8 & 0xFF);
        cmd[4] = (byte)(addr & 0xFF);
      }
    }

    protected void LogMessage(string header, string text, Color color) {
      if (AppComponents.BslInterface.GuiMode)
        AppComponents.CommonDataViewModel.AddApplicationMessage(header, text, color);
      else if (AppComponents.BslInterface.Verbose)
        Console.WriteLine("{0,-16}{1}", header, text);
    }

    protected virtual uint RecalcTimeout(uint timeout) {
      double correction = this.FGen.FrameCount / 4.0;
      correction *= 115200.0 / AppComponents.BslConfiguration.Baudrate;
      timeout = (uint)(timeout * correction);
      return timeout;
    }
  }
}
