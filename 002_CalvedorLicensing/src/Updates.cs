/*
 * Checks whether a licence's update period covers a release date taken from assembly metadata.
 * Covers is true when the blob, its UpdatesUntil or the release date is missing; otherwise it
 * compares calendar dates only. ReleaseDate parses the value stored under ReleaseDateKey as
 * yyyy-MM-dd in UTC, giving null when the value is absent or malformed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Calvedor.Licensing
{
    public static class Updates
    {
        public const string ReleaseDateKey = "CalvedorReleaseDate";

        /// <summary>
        /// The time of day is dropped, so an update date equal to the release day still covers it.
        /// </summary>
        public static bool Covers(LicenseBlob belge, DateTime? yayinTarihi) =>
            belge == null || !belge.UpdatesUntil.HasValue || !yayinTarihi.HasValue
            || yayinTarihi.Value.Date <= belge.UpdatesUntil.Value.Date;

        public static DateTime? ReleaseDate(Assembly derleme)
        {
            string f = derleme?.GetCustomAttributes<AssemblyMetadataAttribute>()
                        .FirstOrDefault(a => a.Key == ReleaseDateKey)?.Value;
            return DateTime.TryParseExact(f, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                          DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                          out var t)
                ? t : (DateTime?)null;
        }

        public static DateTime? CurrentReleaseDate => ReleaseDate(LicenseContext.Product.GetType().Assembly);
    }
}
