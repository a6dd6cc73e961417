/*
 * Network settings read from the database. FWService treats the int flags as booleans, checking
 * IsDHServiceDisabled == 0 and IsActiveDownload == 1.
 */
namespace FileWatcherService.Models
{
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
}
