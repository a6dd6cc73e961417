/*
 * Holds one piece of device information as a group, key and value; the three-argument constructor
 * fills them in that order.
 */
namespace DordaZo.Models
{
    public class DeviceInfoModel
    {
        public string? InfoGroup { get; set; }
        public string? InfoKey { get; set; }
        public string? InfoValue { get; set; }

        public DeviceInfoModel() { }

        public DeviceInfoModel(string grp, string key, string val)
        {
            this.InfoGroup = grp;
            this.InfoKey = key;
            this.InfoValue = val;
        }
    }
}
