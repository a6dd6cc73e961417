using MediaDevices;
using MTPControl.Models;

namespace MTPControl.ViewModel
{
    /// <summary>
    /// What is known of the selected device: its MTP properties and the identity its app wrote (ExtraDeviceInfo).
    /// </summary>
    public class InfoViewModel : BaseViewModel
    {
        public string Description { get; private set; }
        public string SerialNumber { get; private set; }
        public string Manufacturer { get; private set; }
        public string Model { get; private set; }

        private MTPOutDeviceModel extraDeviceInfo = new MTPOutDeviceModel { AppName = string.Empty };
        public MTPOutDeviceModel ExtraDeviceInfo
        {
            get { return extraDeviceInfo; }
            set
            {
                if (extraDeviceInfo != value)
                {
                    extraDeviceInfo = value;
                    NotifyPropertyChanged("ExtraDeviceInfo");
                }
            }
        }

        /// <summary>
        /// Takes the device's properties; the identity starts empty until it is read from the device.
        /// </summary>
        public void Update(MediaDevice device)
        {
            Description = device?.Description;
            SerialNumber = device?.SerialNumber;
            Manufacturer = device?.Manufacturer;
            Model = device?.Model;
            ExtraDeviceInfo = new MTPOutDeviceModel { AppName = string.Empty };
            NotifyPropertyChanged(string.Empty);
        }
    }
}
