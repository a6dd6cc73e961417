/*
 * Links a product to a location and an imprest list through their identifiers.
 */
namespace FileWatcherService.Models
{
    public class ImprestItem
    {
        public int Id { get; set; }
        public string LocationId { get; set; }
        public int ProductId { get; set; }
        public int ListId { get; set; }
    }
}
