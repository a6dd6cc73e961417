/*
 * Holds an imprest list number, its cost centre identifier and a description.
 */
namespace FileWatcherService.Models
{
    public class ImprestList
    {
        public int ListId { get; set; }
        public string CostCenterId { get; set; }
        public string Description { get; set; }
    }
}
