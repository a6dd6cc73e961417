/*
 * Pairs a site id with a file name; the constructor takes the site first, then the name.
 */
namespace DordaZo.Models
{
    public class QueueRefFileModel
    {
        public int SiteId { get; set; }
        public string FileName { get; set; }

        public QueueRefFileModel(int site, string fn)
        {
            this.FileName = fn;
            this.SiteId = site;
        }
    }
}
