/*
 * Observable model for one sync batch record, built on the MVVM toolkit's source-generated
 * properties so bound views refresh on change. Setting the site id looks the site up through
 * DBUtility and fills the site object, name and short name. Timestamp text in yyyyMMddHHmmss form
 * is exposed both as formatted text and as a nullable DateTime. Attributes on the source fields
 * make those derived values refresh whenever the source changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DordaZo.Database;
using System.Globalization;
namespace DordaZo.Models
{
    public partial class SyncBatchHistoryModel : ObservableObject
    {
        #region SyncBatchHistory
        /// <summary>
        /// The toolkit turns each annotated field into a public property by capitalising its first
        /// letter, so sBH_BatchId becomes SBH_BatchId, the name used elsewhere in the class.
        /// </summary>
        [ObservableProperty]
        private int sBH_BatchId;

        [ObservableProperty]
        private string? sBH_DeviceId;

        [ObservableProperty]
        private string? sBH_GUID;

        [ObservableProperty]
        private string? sBH_OrigFileName;

        /// <summary>
        /// The derived getters below have no backing field, so these attributes raise their change
        /// notices whenever SBH_SyncTime changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SBH_SyncDateFormated))]
        [NotifyPropertyChangedFor(nameof(SBH_SyncDateTime))]
        private string? sBH_SyncTime;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SBH_ResyncDateTime))]
        public string? sBH_ResyncTime;

        [ObservableProperty]
        private int sBH_ResyncCount;

        [ObservableProperty]
        private int sBH_ResyncEnable;

        [ObservableProperty]
        private string? sBH_FilePath;

        [ObservableProperty]
        private string? sBH_TempFileName;

        /// <summary>
        /// The backing field is kept by hand rather than generated, so the setter can run the site
        /// lookup.
        /// </summary>
        private int siteId;
        public int SBH_SiteId
        {
            get { return siteId; }
            set
            {
                // An unchanged id skips the lookup and the notices. Because the field starts at 0,
                // assigning 0 first leaves the site fields unset.
                if (siteId == value)
                    return;

                siteId = value;
                var Site = DBUtility.GetSiteById(siteId);
                // When no site matches, the site object becomes null and both names become empty
                // text, not null.
                if (Site.Result == null)
                {
                    SBH_Site = null;
                    SBH_SiteName = string.Empty;
                    SBH_SiteShortName = string.Empty;
                }
                else
                {
                    SBH_Site = Site.Result;
                    SBH_SiteName = Site.Result.SiteName;
                    SBH_SiteShortName = Site.Result.ShortName;
                }

                // With no argument, OnPropertyChanged takes the caller name, SBH_SiteId. It has no
                // generated setter, so this is the only notice for it.
                OnPropertyChanged();
                OnPropertyChanged(nameof(SBH_Site));
                OnPropertyChanged(nameof(SBH_SiteName));
                OnPropertyChanged(nameof(SBH_SiteShortName));
            }
        }

        [ObservableProperty]
        private SiteModel? sBH_Site;

        [ObservableProperty]
        private string? sBH_SiteName;

        [ObservableProperty]
        private string? sBH_SiteShortName;

        public string SBH_SyncDateFormated
        {
            get
            {
                // Null or empty text gives empty text. Otherwise ParseExact needs an exact
                // yyyyMMddHHmmss match or it throws FormatException.
                if (SBH_SyncTime != null && SBH_SyncTime.Length > 0)
                {
                    DateTime oDateTime = DateTime.ParseExact(SBH_SyncTime!, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    return oDateTime.ToString("dd/MM/yyyy hh:mm tt");
                }
                else
                {
                    return "";
                }
            }
        }

        public DateTime? SBH_SyncDateTime
        {
            get
            {
                // Uses the same parse as SBH_SyncDateFormated but returns the DateTime value. Null
                // and empty text both give null.
                if (SBH_SyncTime != null)
                {
                    if (SBH_SyncTime?.Length > 0)
                    {
                        return DateTime.ParseExact(SBH_SyncTime!, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    }
                    else
                        return null;
                }
                else
                    return null;
            }
        }


        public DateTime? SBH_ResyncDateTime
        {
            get
            {
                // Parses SBH_ResyncTime by the same rules. The attribute on sBH_ResyncTime
                // refreshes this value when it changes.
                if (SBH_ResyncTime != null)
                {
                    if (SBH_ResyncTime?.Length > 0)
                    {
                        return DateTime.ParseExact(SBH_ResyncTime!, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);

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
