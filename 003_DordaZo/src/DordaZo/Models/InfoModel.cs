/*
 * Plain holder for one grouped key and value pair.
 */
namespace DordaZo.Models
{
    public class InfoModel
    {
        public string? IGroup { get; set; }
        public string? IKey { get; set; }
        public string? IVal { get; set; }
    }
}
