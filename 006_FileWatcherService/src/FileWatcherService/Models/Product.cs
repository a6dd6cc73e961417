/*
 * Product record with a numeric identifier plus quick code, short code, generic name, strength,
 * form, pack description and brand.
 */
namespace FileWatcherService.Models
{
    public class Product
    {
        public int ProductId { get; set; }
        public string QuickCode { get; set; }
        public string ShortCode { get; set; }
        public string Generic { get; set; }
        public string Strength { get; set; }
        public string Form { get; set; }
        public string PackDescription { get; set; }
        public string Brand { get; set; }
    }
}
