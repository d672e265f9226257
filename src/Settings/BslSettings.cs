/*
 * Enumerations for loader settings: protocol version, connection mode, PnVs function state and
 * erase scope.
 */
namespace BSL_Tools.Settings
{
    public enum BslProtocol
    {
        V1,
        V2
    }

    public enum ConnectionMode
    {
        NormalLIN,
        FastLIN,
        FastLINOnly,
        UART
    }

    public enum PnVsFunction
    {
        Off,
        On,
        Reset
    }

    public enum EraseMode
    {
        full,
        used,
        range
    }
}
