/*
 * Observable record for one reference file, built on the toolkit's generated properties. Setting
 * RF_SiteId looks the site up through DBUtility.GetSiteById and copies the site object, its name
 * and short name into the related properties. It then raises change events for all four.
 * RF_UpdateOn holds a yyyyMMddHHmmss string, and two read-only views are derived from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DordaZo.Database;
using System.Globalization;

namespace DordaZo.Models;

public partial class RefFileInfoModel : ObservableObject
{
    [ObservableProperty]
    int rF_RowId;
    [ObservableProperty]
    string rF_FileName;
    /// <summary>
    /// Changing the stored timestamp also raises change events for both derived views, so bound
    /// displays re-read them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RF_FormatedUpdateOnDateTime))]
    [NotifyPropertyChangedFor(nameof(RF_UpdateOnDateTime))]
    string rF_UpdateOn;
    [ObservableProperty]
    string rF_HashCode;
    [ObservableProperty]
    double rF_FileSize;
    [ObservableProperty]
    int rF_Total_Records;
    [ObservableProperty]
    int rF_Loaded_Records;
    [ObservableProperty]
    int rF_DataStatus;
    int siteId;
    public int RF_SiteId
    {
        get => siteId;
        set
        {
            // An unchanged id skips the lookup and the events. Because the field starts at 0,
            // assigning 0 first never fills the site fields.
            if (siteId == value) return;
            siteId = value;
            var sitedata = DBUtility.GetSiteById(siteId);
            // When no site is found, the object becomes null and both names become empty strings.
            if (sitedata.Result == null)
            {
                RF_Site = null;
                RF_SiteName = string.Empty;
                RF_SiteShortName = string.Empty;
            }
            else
            {
                RF_Site = sitedata.Result;
                RF_SiteName = sitedata.Result.SiteName;
                RF_SiteShortName = sitedata.Result.ShortName;
            }
            OnPropertyChanged(nameof(RF_SiteId));
            OnPropertyChanged(nameof(RF_Site));
            OnPropertyChanged(nameof(RF_SiteName));
            OnPropertyChanged(nameof(RF_SiteShortName));
        }
    }
    [ObservableProperty]
    SiteModel rF_Site;
    [ObservableProperty]
    string rF_SiteName;
    [ObservableProperty]
    string rF_SiteShortName;
    public string RF_FormatedUpdateOnDateTime
    {
        get
        {
            // There is no catch here, so a non-empty value that is not in yyyyMMddHHmmss form
            // throws from the getter. A value ending 143000 shows 02:30 PM.
            if (RF_UpdateOn != null && RF_UpdateOn.Length > 0)
                return DateTime.ParseExact(RF_UpdateOn, "yyyyMMddHHmmss", CultureInfo.InvariantCulture).ToString("dd/MM/yyyy hh:mm tt");
            return "";
        }
    }
    public DateTime? RF_UpdateOnDateTime
    {
        get
        {
            if (RF_UpdateOn != null && RF_UpdateOn.Length > 0)
                return DateTime.ParseExact(RF_UpdateOn, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            return null;
        }
    }
}
