/*
 * Reference-file setting made of a file name and an int flag. The empty constructor allows
 * creation before the properties are assigned.
 */
namespace FileWatcherService.Models
{
    public class SettingsRefFiles
    {
        public string FileName { get; set; }
        public int IsNotRequired { get; set; }
        public SettingsRefFiles()
        {

        }
        public SettingsRefFiles(string fn, int inr)
        {
            FileName = fn;
            IsNotRequired = inr;
        }
    }
}
