/*
 * Maps an activation result to the one localized line shown to the user. Each outcome has its own
 * resource key, and server-supplied text takes over only for the wrong-product case and for
 * unlisted outcomes.
 */
using Calvedor.Licensing;

using MechanismExpert.Core.Localization;

namespace MechanismExpert.AddIn.Licensing
{
    /// <summary>
    /// Etkinleştirme sonucunun kullanıcıya görünen satırı.
    /// </summary>
    internal static class LicenseText
    {
        public static string For(ActivationResult r)
        {
            // Only the Outcome selects the branch. ServerText and HttpStatus are read only in the
            // last two branches.
            switch (r.Outcome)
            {
                case ActivationOutcome.Ok:                   return Loc.T("Lic_ActivatedOk");
                case ActivationOutcome.KeyTooShort:          return Loc.T("Lic_KeyTooShort");
                case ActivationOutcome.KeyNotFound:          return Loc.T("Lic_KeyNotFound");
                case ActivationOutcome.NoSeat:               return Loc.T("Lic_NoSeat");
                case ActivationOutcome.Suspended:            return Loc.T("Lic_Suspended");
                case ActivationOutcome.TooMany:              return Loc.T("Lic_TooMany");
                case ActivationOutcome.ServerDown:           return Loc.T("Lic_ServerDown");
                case ActivationOutcome.Timeout:              return Loc.T("Lic_Timeout");
                case ActivationOutcome.NoNetwork:            return Loc.T("Lic_NoNetwork");
                case ActivationOutcome.BadResponse:          return Loc.T("Lic_BadResponse");
                case ActivationOutcome.UpdateRequired:       return Loc.T("Lic_UpdateRequired");
                case ActivationOutcome.WrongProduct:
                    // A null, empty or whitespace-only server text falls back to the generic
                    // wrong-product message. Otherwise the server's wording is shown verbatim.
                    return string.IsNullOrWhiteSpace(r.ServerText) ? Loc.T("Lic_WrongProduct") : r.ServerText;
                default:
                    // Any outcome not listed above shows the server text when it is non-empty. If
                    // there is none, the HTTP status is formatted into Lic_HttpError, for example
                    // 500 gives that template filled with 500.
                    if (!string.IsNullOrEmpty(r.ServerText)) return r.ServerText;
                    return Loc.F("Lic_HttpError", r.HttpStatus);
            }
        }
    }
}
