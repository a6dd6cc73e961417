/*
 * Plain settings and site records, mostly bare property bags with integer flags and string
 * timestamps. SiteModel is the only one with logic. It turns its CreateOn and UpdateOn strings,
 * stored as yyyyMMddHHmmss, into a display string and a nullable DateTime. Unlike the matching
 * properties on RefFileInfoModel, each converter catches a parse failure, logs it through
 * Helpers.Utility.LogError, and falls back to an empty string or null.
 */
namespace DordaZo.Models;

public class SettingsNetCredentials
{
    public int IsActiveDownload { get; set; }
    public string DomainName { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string UpdateOn { get; set; }
    public int IsActiveUpload { get; set; }
    public int IsDHServiceDisabled { get; set; }
}
public class SettingsRefFiles
{
    public string FileName { get; set; }
    public int IsNotRequired { get; set; }
    public int SiteId { get; set; }

    public SettingsRefFiles()
    {
    }

    /// <summary>
    /// Arguments run file name, not-required flag, site id.
    /// </summary>
    public SettingsRefFiles(string fn, int inr, int site)
    {
        FileName = fn;
        IsNotRequired = inr;
        SiteId = site;
    }
}
/// <summary>
/// Has no members except a public parameterless constructor.
/// </summary>
public class Settings_Application
{
    public Settings_Application()
    {
    }
}

public class Settings_App_Control
{
    public int Id { get; set; }
    public string RegisteredName { get; set; }
    public string AuthKey { get; set; }
    public string ServerId { get; set; }
    public string Service_version { get; set; }
    public string AdminControl_version { get; set; }
    public string DeviceApp_Version { get; set; }
    public string Control_Settings { get; set; }
    public string ThemeMode { get; set; }
    public string ServerName { get; set; }
    public string Wifi_Settings { get; set; }
    public string RefFile_Settings { get; set; }
    public string TZName { get; set; }
    public string NetAccess_Settings { get; set; }
}
/// <summary>
/// Settings_Imprest and Settings_Orders share the same four fields but are separate types.
/// </summary>
public class Settings_Imprest
{
    public int Id { get; set; }
    public string UpdateOn { get; set; }
    public int IsEnabled { get; set; }
    public int UseDefaults { get; set; }
}
public class Settings_Orders
{
    public int Id { get; set; }
    public string UpdateOn { get; set; }
    public int IsEnabled { get; set; }
    public int UseDefaults { get; set; }
}

public class SiteModel
{
    public int Id { get; set; }
    public int IsEnabled { get; set; }
    public int WatchPath { get; set; }
    /// <summary>
    /// String fields start empty rather than null, so the converters below return their fallback
    /// for a new instance without logging.
    /// </summary>
    public string ShortName { get; set; } = string.Empty;
    public string SiteName { get; set; } = string.Empty;
    public string DownloadPath { get; set; } = string.Empty;
    public string UploadPath { get; set; } = string.Empty;
    public string CreateOn { get; set; } = string.Empty;
    public string UpdateOn { get; set; } = string.Empty;
    public string CreateOnStr
    {
        get
        {
            try
            {
                if (CreateOn != null && CreateOn.Length > 0)
                {
                    // The pattern needs exactly 14 digits; for example, a value ending 090500
                    // becomes 09:05 AM. The 12-hour output drops the seconds.
                    var cdt = DateTime.ParseExact(CreateOn, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    return cdt.ToString("dd/MM/yyyy hh:mm tt");
                }
            }
            catch (Exception e) { Helpers.Utility.LogError(e); }
            // Reached for an empty value or after a logged parse error.
            return string.Empty;
        }
    }
    public DateTime? CreateOnDateTime
    {
        get
        {
            try
            {
                if (CreateOn != null && CreateOn.Length > 0)
                {
                    // Returns the parsed value itself instead of a display string, or null on
                    // empty or invalid input.
                    return DateTime.ParseExact(CreateOn, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e) { Helpers.Utility.LogError(e); }
            return null;
        }
    }
    public string UpdateOnStr
    {
        get
        {
            try
            {
                // Mirrors the CreateOn pair for UpdateOn, with the same empty and error fallbacks.
                if (UpdateOn != null && UpdateOn.Length > 0)
                {
                    var cdt = DateTime.ParseExact(UpdateOn, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    return cdt.ToString("dd/MM/yyyy hh:mm tt");
                }
            }
            catch (Exception e) { Helpers.Utility.LogError(e); }
            return string.Empty;
        }
    }
    public DateTime? UpdateOnDateTime
    {
        get
        {
            try
            {
                if (UpdateOn != null && UpdateOn.Length > 0)
                {
                    return DateTime.ParseExact(UpdateOn, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e) { Helpers.Utility.LogError(e); }
            return null;
        }
    }

}
