/*
 * Declares the command set for a bootstrap loader link: erasing, reading and programming NVM and
 * 100TP pages, writing RAM, running code, protection and schedule waiting; all methods except
 * GetScheduleState return a bool.
 */
namespace BSL_Tools.BootstrapLoader
{
    public interface IBslCommands
    {
        bool EraseFull();
        bool EraseRange(uint start, uint end);
        bool ErasePage(uint start);
        /// <summary>
        /// The bytes read come back through the out parameter, not the return value.
        /// </summary>
        bool ReadNvm(uint start, uint length, out byte[] data, bool silent);
        bool ProgramNvm(uint start, byte[] data, bool eot, bool setAddress);
        bool Read100Tp(byte page, out byte[] data);
        bool Program100Tp(byte page, byte[] data);
        bool ProgramNacNad(byte nac, byte nad);
        bool WriteRam(uint start, byte[] data, bool eot);
        bool Run(bool ram);
        bool ProtectionSet(byte pw);
        bool EnterBootLoader();
        bool SendEOT(uint length);
        XmcCommander.ScheduleState GetScheduleState();
        bool WaitForSchedule(uint timeout);
    }
}
