/*
 * Holds one shared FileDownloadCloudHandler behind a lazily created singleton. AddFile installs a
 * new handler only when none is active, and StartAsync then runs whichever handler is current with
 * a progress reporter.
 */
using System;
using System.Threading.Tasks;

namespace DordaZo.Services
{
    public class UpdateDownloadService
    {
        private static UpdateDownloadService instance;
        public FileDownloadCloudHandler fileDownloadHandler;
        public static UpdateDownloadService Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new UpdateDownloadService();
                }
                return instance;
            }
        }
        /// <summary>
        /// Private, so callers reach the object only through Instance.
        /// </summary>
        private UpdateDownloadService()
        {
            if(instance == null)
            {
                instance = this;
            }
        }

        public bool AddFile(string p_filepath, string filename,int filesize)
        {
            // A new download replaces the old one only once it has finished or failed. Otherwise the
            // current one is kept and false is returned.
            if(fileDownloadHandler == null || fileDownloadHandler.Finished == true || fileDownloadHandler.Cancelled)
            {
                fileDownloadHandler = new FileDownloadCloudHandler(p_filepath, filename, filesize);
                return true;
            }
            return false;
        }

        public async Task StartAsync(IProgress<double> progress)
        {
            // Requires AddFile to have run at least once, otherwise fileDownloadHandler is null;
            // it starts whichever handler AddFile last installed.
            await fileDownloadHandler.StartAsync(progress);
        }
    }
}
