/*
 * Pairs a string location identifier with its description.
 */
namespace FileWatcherService.Models
{
    public class ImprestLocation
    {
        public string LocationId { get; set; }
        public string Description { get; set; }
    }
}
