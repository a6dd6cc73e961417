/*
 * Pairs a device property name (TypeName) with its value (Description), both set by the
 * constructor.
 */
namespace MTPControl.Models
{
    public class DeviceDetailsModel
    {
        public string TypeName { get; set; }

        public string Description { get; set; }

        public DeviceDetailsModel(string name, string val)
        {
            this.TypeName = name;
            this.Description = val;
        }
    }
}
