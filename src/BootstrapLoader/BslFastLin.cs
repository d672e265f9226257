/*
 * Adds a Fast LIN way into the bootstrap loader, used only when the configured connection mode is
 * FastLIN; in every other mode each override hands off to the UART base class. EnterBootLoader
 * builds a five-frame schedule in FGen, loads its descriptors and data into the commander, starts
 * it and then waits on it. The _linMode flag set there moves WaitForSchedule and RecalcTimeout
 * onto their LIN branches, so EnterBootLoader must run before them. Entry succeeds only if the
 * schedule finishes and the subscriber check returns LinAck.
 */
using System;
using System.Threading;
using BSL_Tools.FrameGenerator;
using BSL_Tools.Settings;

namespace BSL_Tools.BootstrapLoader {
  public class BslFastLin : BslUart {
    /// <summary>
    /// Set when Fast LIN entry begins and never cleared in this class, so later waits stay on the
    /// LIN branch even after a failed entry.
    /// </summary>
    private bool _linMode;

    public BslFastLin(XmcCommander xc) : base(xc) {
      _linMode = false;
      Type = BslNormalLin.FrameType.Fast;
    }

    public override bool EnterBootLoader() {
      if (AppComponents.BslConfiguration.ConnectionMode != ConnectionMode.FastLIN)
        return base.EnterBootLoader();

      _linMode = true;

      // Fast LIN
      FGen.Reset();

      FGen.AddFrame(BasicFrame.FrameType.Special, new byte[] { 0, 0, 16, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max50Ms, false);
      FGen.AddFrame(BasicFrame.FrameType.Special, new byte[] { 0, 192, 3, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max1Ms, false);
      FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0, 2, 0, 0, 0, 0, 1 }, BasicFrame.DelayTime.Max1Ms, false);
      // The baud rate is split into four bytes, least significant first; for example, 1000000
      // (0x000F4240) becomes 0x40, 0x42, 0x0F, 0x00.
      FGen.AddFrame(BasicFrame.FrameType.FastLinSwitch, new[] { (byte)(AppComponents.BslConfiguration.Baudrate & 0xFF), (byte)((AppComponents.BslConfiguration.Baudrate >> 8) & 0xFF), (byte)((AppComponents.BslConfiguration.Baudrate >> 16) & 0xFF), (byte)((AppComponents.BslConfiguration.Baudrate >> 24) & 0xFF), (byte)0, (byte)0, (byte)1 }, BasicFrame.DelayTime.NoDelay, false);

      // The subscriber frame starts filled with 0xCC, the same value WaitForSchedule resets
      // LinAnswer to before polling.
      FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[] { 0xcc, 0xcc, 0xcc, 0xcc, 0xcc, 0xcc, 0xcc }, BasicFrame.DelayTime.Max10Ms, true);

      if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors())) {
        return false;
      }

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, FGen.FrameCount))) {
        return false;
      }

      AppComponents.CommonDataViewModel.WaitForNextCommand();

      ActiveSchedule = XmcCommander.ScheduleType.LIN;
      if (!Xc.StartLinSchedule(1)) {
        return false;
      }

      Thread.Sleep(250);

      CurrentState = XmcCommander.ScheduleState.executing;
      if (WaitForSchedule(200)) {
        return true;
      }

      // When the target answers with a protection error, the user is told to connect using plain
      // LIN instead.
      if (LinAnswer == BasicFrame.LinProtectionError) {
        AppComponents.CommonDataViewModel.AddApplicationMessage("Fast-LIN", "cannot switch to fast LIN", AppComponents.MessageColorError);
        AppComponents.CommonDataViewModel.AddApplicationMessage(" ", "Please connect using LIN!", AppComponents.MessageColorError);
      }

      return false;
    }

    public override bool WaitForSchedule(uint timeout) {
      if (_linMode) {
        Thread.Sleep(10);
        var tB = DateTime.Now;
        LinAnswer = 0xCC;
        var s = XmcCommander.ScheduleState.executing;
        // Polls every 10 ms until the scaled timeout runs out or the state leaves executing.
        timeout = RecalcTimeout(timeout);
        while (DateTime.Now.Subtract(tB).TotalMilliseconds < timeout) {
          s = GetScheduleState();
          if (s != XmcCommander.ScheduleState.executing)
            break;
          Thread.Sleep(10);
        }

        // A schedule still running at timeout is stopped, and the call returns false.
        if (s == XmcCommander.ScheduleState.executing) {
          Xc.StopLinSchedule();
        }

        if (s == XmcCommander.ScheduleState.successful) {
          LinAnswer = FGen.CheckSubscribers();
          // A finished schedule still counts as failed unless the subscriber answer is LinAck.
          if (BasicFrame.LinAck != LinAnswer) {
            s = XmcCommander.ScheduleState.erroneus;
          }

          if (s != XmcCommander.ScheduleState.successful) {
            AppComponents.CommonDataViewModel.AddApplicationMessage("Fast-LIN", BasicFrame.GetAnswer(LinAnswer), AppComponents.MessageColorError);
          }
        }

        return s == XmcCommander.ScheduleState.successful;
      }

      return base.WaitForSchedule(timeout);
    }

    protected override uint RecalcTimeout(uint timeout) {
      if (_linMode) {
        // The timeout scales with the frame count against a base of four frames and with the baud
        // rate against 115200; for example, 5 frames at 230400 baud turn 200 ms into 200 × 1.25 ×
        // 0.5 = 125 ms.
        var div = FGen.FrameCount / 4.0;
        div *= 115200.0 / AppComponents.BslConfiguration.Baudrate;
        timeout = (uint)(timeout * div);
        return timeout;
      }

      return base.RecalcTimeout(timeout);
    }
  }
}
