/*
 * Associates a product with a unit of measure, carrying the unit's description and EAN barcode.
 */
namespace FileWatcherService.Models
{
    public class ProductUOM
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int UOMId { get; set; }
        public string UOMDescription { get; set; }
        public string EANCode { get; set; }
    }
}
