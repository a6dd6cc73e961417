/*
 * Store location with an integer identifier, a description and a name.
 */
namespace FileWatcherService.Models
{
    public class StoreLocation
    {
        public int LocationId { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
    }
}
