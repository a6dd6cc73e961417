/*
 * Data holder pairing a cost centre identifier with its description.
 */
namespace FileWatcherService.Models
{
    public class CostCentre
    {
        public string CostCentreId { get; set; }
        public string Description { get; set; }
    }
}
