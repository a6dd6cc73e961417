/*
 * Queue entry naming a file for a site. FWService also enqueues the non-file names "trigger" and
 * "dummy.trigger".
 */
using FileWatcherService.Helpers;

namespace FileWatcherService.Models
{
    public class QueueFileModel
    {
        public int SiteId { get; set; }
        public string FileName { get; set; }
        public QueueFileModel(int site, string fn)
        {
            FileName = fn;
            SiteId = site;
        }
    }
}
