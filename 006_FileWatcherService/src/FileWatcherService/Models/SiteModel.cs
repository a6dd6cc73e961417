/*
 * Site configuration record whose CreateOn and UpdateOn hold timestamps as yyyyMMddHHmmss strings.
 * Four read-only properties parse these strings, either for display or as nullable DateTime
 * values. A null or empty string gives an empty string or null without logging. A malformed string
 * is logged through Utility.LogError and gives the same fallback, so callers never see a parse
 * exception.
 */
using FileWatcherService.Helpers;
using System;
using System.Globalization;

namespace FileWatcherService.Models
{
    public class SiteModel
    {
        public int Id { get; set; }
        /// <summary>
        /// The string properties default to empty, so they are not null after construction.
        /// </summary>
        public string SiteName { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public int IsEnabled { get; set; }
        public int WatchPath { get; set; }
        public string DownloadPath { get; set; } = string.Empty;
        public string UploadPath { get; set; } = string.Empty;
        public string CreateOn { get; set; } = string.Empty;
        public string UpdateOn { get; set; } = string.Empty;

        /// <summary>
        /// Formats as dd/MM/yyyy with a 12-hour clock and an AM/PM designator taken from the
        /// current culture; for example, a time part of 143000 renders as 02:30 PM.
        /// </summary>
        public string CreateOnStr
        {
            get
            {
                try
                {
                    // Empty values skip parsing, so an unset timestamp logs nothing.
                    if (CreateOn != null && CreateOn?.Length > 0)
                    {
                        // ParseExact needs exactly 14 digits in this layout. A 12-digit value
                        // throws FormatException, which the catch logs.
                        var cDate = DateTime.ParseExact(CreateOn, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                        return cDate.ToString("dd/MM/yyyy hh:mm tt");

                    }
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Returns null for an unset or invalid timestamp, so callers can tell those cases from a
        /// real value.
        /// </summary>
        public DateTime? CreateOnDateTime
        {
            get
            {
                try
                {
                    if (CreateOn != null && CreateOn?.Length > 0)
                    {
                        var cDate = DateTime.ParseExact(CreateOn, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                        return cDate;

                    }
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                }
                return null;
            }
        }

        /// <summary>
        /// Same parsing and fallbacks as CreateOnStr, applied to UpdateOn.
        /// </summary>
        public string UpdateOnStr
        {
            get
            {
                try
                {
                    if (UpdateOn != null && UpdateOn?.Length > 0)
                    {
                        var uDate = DateTime.ParseExact(UpdateOn, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);

                        return uDate.ToString("dd/MM/yyyy hh:mm tt");
                    }
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                }
                return string.Empty;

            }
        }

        /// <summary>
        /// Same as CreateOnDateTime, applied to UpdateOn.
        /// </summary>
        public DateTime? UpdateOnDateTime
        {
            get
            {
                try
                {
                    if (UpdateOn != null && UpdateOn?.Length > 0)
                    {
                        var uDate = DateTime.ParseExact(UpdateOn, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);

                        return uDate;
                    }
                }
                catch (Exception ex)
                {
                    Utility.LogError(ex);
                }
                return null;

            }
        }
    }
}
