/*
 * Activation results; the unnumbered members take 0 through 9, so the explicit 10, 11 and 12
 * follow without a gap.
 */
namespace Calvedor.Licensing
{
    public enum ActivationOutcome
    {
        Ok,

        KeyTooShort,

        KeyNotFound,

        NoSeat,

        Suspended,

        TooMany,

        ServerDown,

        Timeout,

        NoNetwork,

        BadResponse,

        ServerMessage = 10,

        UpdateRequired = 11,

        WrongProduct = 12,
    }
}
