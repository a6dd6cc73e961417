/*
 * Exposes a media device's vendor extension opcodes and description for binding. Update stores the
 * device and re-reads both values, and each setter calls NotifyPropertyChanged only when the new
 * value differs.
 */
using MediaDevices;
using MTPControl.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MTPControl.ViewModel
{
    public class VendorViewModel : BaseViewModel
    {
        private MediaDevice device;

        public VendorViewModel()
        {
        }

        public void Update(MediaDevice device)
        {
            this.device = device;

            // If either vendor query throws, both properties are cleared to null rather than
            // keeping the previous device's data, even when the opcodes were already read.
            try
            {
                OpCodes = this.device.VendorOpcodes().ToList();
                Description = this.device.VendorExtentionDescription();
            }
            catch (Exception)
            {
                OpCodes = null;
                Description = null;
            }
        }

        private string description;
        public string Description
        {
            get { return description; }
            set
            {
                if (description != value)
                {
                    description = value;
                    NotifyPropertyChanged("Description");
                }
            }
        }

        private List<int> opCodes;
        public List<int> OpCodes
        {
            get { return opCodes; }
            set
            {
                // Lists are compared by reference, so assigning a fresh list with the same opcodes
                // still notifies.
                if (opCodes != value)
                {
                    opCodes = value;
                    NotifyPropertyChanged("OpCodes");
                }
            }
        }
    }
}
