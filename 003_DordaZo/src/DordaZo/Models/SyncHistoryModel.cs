/*
 * Observable model for one sync history row, with source-generated properties from the MVVM
 * toolkit. Setting the site id looks the site up through DBUtility and fills the site object, name
 * and short name. The sync date text in yyyyMMddHHmmss form is exposed as formatted text and as a
 * nullable DateTime, and both refresh whenever SH_SyncDate changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DordaZo.Database;
using System.Globalization;
namespace DordaZo.Models
{
    public partial class SyncHistoryModel : ObservableObject
    {
        #region SyncHistory
        /// <summary>
        /// Each annotated field becomes a public property with a capitalised first letter, for
        /// example sH_RowId becomes SH_RowId.
        /// </summary>
        [ObservableProperty]
        private int sH_RowId;

        [ObservableProperty]
        private string? sH_DeviceId;

        [ObservableProperty]
        private string? sH_GUID;

        [ObservableProperty]
        private string? sH_SyncType;

        /// <summary>
        /// The two derived getters have no backing field, so these attributes are what raise their
        /// change notices.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SH_SyncDateFormated))]
        [NotifyPropertyChangedFor(nameof(SH_SyncDateTime))]
        private string? sH_SyncDate;

        [ObservableProperty]
        private string? sH_FileName;

        [ObservableProperty]
        private int sH_RowsCount;

        [ObservableProperty]
        private int sH_FileSize;

        /// <summary>
        /// The backing field is kept by hand, so the setter can run the site lookup.
        /// </summary>
        private int siteId;
        public int SH_SiteId
        {
            get { return siteId; }
            set
            {
                // An unchanged id skips the lookup and the notices. Since the field starts at 0, a
                // first assignment of 0 leaves the site fields unset.
                if (siteId == value)
                    return;

                siteId = value;
                var Site = DBUtility.GetSiteById(siteId);
                // When no site matches, the site object becomes null and both names become empty
                // text.
                if (Site.Result == null)
                {
                    SH_Site = null;
                    SH_SiteName = string.Empty;
                    SH_SiteShortName = string.Empty;
                }
                else
                {
                    SH_Site = Site.Result;
                    SH_SiteName = Site.Result.SiteName;
                    SH_SiteShortName = Site.Result.ShortName;
                }

                // With no argument, OnPropertyChanged takes the caller name, SH_SiteId, which has
                // no generated setter.
                OnPropertyChanged();
                OnPropertyChanged(nameof(SH_Site));
                OnPropertyChanged(nameof(SH_SiteName));
                OnPropertyChanged(nameof(SH_SiteShortName));
            }
        }

        [ObservableProperty]
        private SiteModel? sH_Site;

        [ObservableProperty]
        private string? sH_SiteName;

        [ObservableProperty]
        private string? sH_SiteShortName;

        public string SH_SyncDateFormated
        {
            get
            {
                // Non-empty text must exactly match yyyyMMddHHmmss or ParseExact throws. Output
                // uses a 12-hour clock, so hour 14 shows as 02 PM.
                if (SH_SyncDate != null)
                {
                    if (SH_SyncDate?.Length > 0)
                    {
                        DateTime oDateTime = DateTime.ParseExact(SH_SyncDate!, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                        return oDateTime.ToString("dd/MM/yyyy hh:mm tt");
                    }
                }
                // Both null and empty text fall through to empty text.
                return "";
            }
        }

        public DateTime? SH_SyncDateTime
        {
            get
            {
                // Returns the parsed value, or null for null or empty text.
                if (SH_SyncDate != null)
                {
                    if (SH_SyncDate?.Length > 0)
                    {
                        return DateTime.ParseExact(SH_SyncDate!, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    }
                    else
                        return null;
                }
                else
                    return null;
            }
        }

        #endregion
    }
}
