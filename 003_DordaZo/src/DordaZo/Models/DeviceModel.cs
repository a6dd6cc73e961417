/*
 * Holds one device's stored record for data binding, raising PropertyChanged when most stored
 * fields change through SetField. The device and battery reports are kept as raw strings of
 * '#'-separated "type,key,value" entries and are parsed again into SettingsModel lists on every
 * read of the list properties. Derived values such as cradle state, battery level and charging
 * state are picked out of those lists by key. Site name and short name come from a DBUtility
 * lookup of DV_SiteId on each read, and reading DV_InfoToList first refreshes the cradle and
 * battery-level fields from the stored battery report.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DordaZo.Database;

namespace DordaZo.Models
{
    public class DeviceModel : INotifyPropertyChanged
    {
        private int _rowId;
        /// <summary>
        /// Starts as an empty string, while the other reference fields start null until set.
        /// </summary>
        private string _deviceId = string.Empty;
        private string _guid;
        private string _appVersion;
        private int _isActive;
        private int _isAuthorized;
        private string _lastInfo;
        private string _lastBatteryInfo;
        private int _siteid;
        private string _OnCradle;
        private string _BatteryLevel;

        public int DV_RowId
        {
            get
            {
                return this._rowId;
            }
            set 
            {
                SetField(ref this._rowId, value);
            }
        }

        public string DV_DeviceId
        {
            get
            {
                return this._deviceId;
            }
            set
            {
                SetField(ref this._deviceId, value);
            }
        }

        public string DV_GUID
        {
            get
            {
                return this._guid;
            }
            set
            {
                SetField(ref this._guid, value);
            }
        }

        public string DV_AppVersion
        {
            get 
            {
                return this._appVersion;
            }
            set 
            {
                SetField(ref this._appVersion, value);
            }
        }

        public int DV_IsActive
        {
            get
            {
                return this._isActive;
            }
            set
            {
                SetField(ref this._isActive, value);
            }
        }

        public int DV_IsAuthorized
        {
            get
            {
                return this._isAuthorized;
            }
            set
            {
                SetField(ref this._isAuthorized, value);
            }
        }

        public string DV_LastInfo
        {
            get
            {
                return this._lastInfo;
            }
            set
            {
                SetField(ref this._lastInfo, value);
            }
        }

        public string DV_LastBatteryInfo
        {
            get
            {
                return this._lastBatteryInfo;
            }
            set
            {
                SetField(ref this._lastBatteryInfo, value);
            }
        }

        public int DV_SiteId 
        { 
            get
            {
                return this._siteid;
            }
            set 
            { 
                // Raises a change for DV_SiteName too, since that name is looked up from this id;
                // no event fires when the value is unchanged.
                if(this._siteid != value)
                {
                    this._siteid = value;
                    OnPropertyChanged("DV_SiteId");
                    OnPropertyChanged("DV_SiteName");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string? propertyName = null)
        {
            // Copying the handler first means an unsubscribe between the null check and the call
            // cannot leave a null delegate to invoke.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Values that EqualityComparer<T>.Default judges equal leave the field alone and raise
            // nothing; the property name comes from the calling setter through CallerMemberName.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        public SiteModel? GetSite
        {
            get
            {
                // Runs a database lookup on every read and waits on the task's Result; nothing is
                // cached, so DV_SiteName and DV_SiteShortName each make their own lookup.
                return DBUtility.GetSiteById(this.DV_SiteId).Result;
            }
        }

        public string DV_SiteName
        {
            get
            {
                SiteModel? site = this.GetSite;
                if(site != null)
                {
                    return site.SiteName;
                }

                // "???" is returned when the lookup gives null.
                return "???";
            }
        }

        public string DV_SiteShortName
        {
            get
            {
                SiteModel? site = this.GetSite;
                if (site != null)
                {
                    return site.ShortName;
                }

                return "???";
            }
        }

        public List<SettingsModel> DV_InfoToList
        {
            get { return this.DeviceInfoToList(); }
        }

        public List<SettingsModel> DV_BatteryInfoToList
        {
            get { return this.DeviceBatteryInfoToList(); }
        }

        public bool DV_IsCharging
        {
            get
            {
                // Exact, case-sensitive match; a missing "Battery State" entry yields an empty
                // string and so false.
                return this.ExtractFromBatteryInfo("Battery State") == "Charging";
            }
        }

        public string BatteryIcon
        {
            get
            {
                return "Battery100";
            }
        }

        public string DV_BatteryLevelStr
        {
            get
            {
                return this._BatteryLevel;
            }
            set
            {
                // Assigns only on change and, unlike the SetField-based setters, raises no
                // PropertyChanged.
                if(this._BatteryLevel != value)
                {
                    this._BatteryLevel = value;
                }
            }
        }

        public string DV_IsOnCradle
        {
            get
            {
                return this._OnCradle;
            }
            set
            {
                if (this._OnCradle != value)
                {
                    this._OnCradle = value;
                }
            }
        }

        /// <summary>
        /// Contains no await, so it runs to completion before returning its task.
        /// </summary>
        public async Task RefreshBatteryInfo(string? newInfo)
        {
            // A null argument keeps the stored battery report and just re-derives the two values
            // below from it.
            if(newInfo != null)
            {
                this.DV_LastBatteryInfo = newInfo;
            }

            // Cradle becomes "Yes" or "No", or empty when the report has no "Power Source" entry;
            // the level is the raw text, for example "85%".
            this.DV_IsOnCradle = ExtractFromBatteryInfo("Power Source");
            this.DV_BatteryLevelStr = ExtractFromBatteryInfo("Battery Level");
        }

        private string ExtractInfo(string type)
        {
            return this.ExtractFromInfo(type);
        }

        public double DV_BatteryLeveldbl
        {
            get
            {
                double result = 0;

                try
                {
                    // "85%" becomes "85 " after the replace, "85" after Trim, then 85.0; parsing
                    // follows the current culture. Null, empty (no entry) or unparsable text
                    // leaves 0 because the exception is swallowed.
                    if (this.DV_BatteryLevelStr != null)
                    {
                        result = Math.Round(double.Parse(this.DV_BatteryLevelStr.Replace('%', ' ').Trim()), 2);
                    }
                }
                catch (Exception) { }

                return result;
            }
        }

        private string ExtractFromInfo(string key)
        {
            // Searches the combined list, so device entries are checked before battery entries;
            // the first key match wins, and "???" means no match.
            SettingsModel? result = this.DV_InfoToList.Where(i => i.SettingKey == key).FirstOrDefault();
            if(result != null)
            {
                return result.SettingValue;
            }

            return "???";
        }

        private string ExtractFromBatteryInfo(string key)
        {
            SettingsModel? result = this.DV_BatteryInfoToList.Where(i => i.SettingKey == key).FirstOrDefault();
            if (result != null)
            {
                // The power source is reduced to "Yes" for exactly "AC" or "Usb" (case-sensitive)
                // and to "No" for any other value.
                if (key == "Power Source")
                {
                    string powerSource = result.SettingValue;

                    if (powerSource.Equals("AC") || powerSource.Equals("Usb"))
                    {
                        return "Yes";
                    }
                    else
                    {
                        return "No";
                    }
                }

                return result.SettingValue;
            }

            // An empty string, not "???", marks a missing battery key.
            return "";
        }

        private List<SettingsModel> DeviceInfoToList()
        {
            List<SettingsModel> result = new List<SettingsModel>();

            // Every read of the list refreshes DV_IsOnCradle and DV_BatteryLevelStr from the
            // stored battery report.
            this.RefreshBatteryInfo(this.DV_LastBatteryInfo);

            // With no device report, the empty list is returned before any battery entries are
            // appended.
            if(this.DV_LastInfo == null)
            {
                return result;
            }

            // Entries are '#'-separated "type,key,value" triples, so "A,Name,X#B,Size,12#" gives
            // two entries; the empty piece after the trailing '#' is skipped.
            string[] infos = this.DV_LastInfo.Split('#');

            foreach(string info in infos)
            {
                if(info.Length > 0)
                {
                    string[] setting = info.Split(',');

                    SettingsModel set = new SettingsModel();

                    // Parts past the third are dropped, so a value holding a comma is cut
                    // ("t,k,1,5" keeps "1"); fewer than three parts leave the remaining fields at
                    // their defaults.
                    for(int i = 0; i < setting.Length; i++)
                    {
                        switch(i)
                        {
                            case 0:
                                set.SettingValueType = setting[0];
                                break;
                            case 1:
                                set.SettingKey = setting[1];
                                break;
                            case 2:
                                set.SettingValue = setting[2];
                                break;
                        }
                    }

                    result.Add(set);
                }
            }

            // Battery entries go after the device entries.
            foreach (SettingsModel n in this.DV_BatteryInfoToList)
            {
                result.Add(n);
            }

            return result;
        }

        /// <summary>
        /// Parses the battery report with the same rules as the device report and returns an empty
        /// list for null. It refreshes nothing, so ExtractFromBatteryInfo can call it without
        /// looping back.
        /// </summary>
        private List<SettingsModel> DeviceBatteryInfoToList()
        {
            List<SettingsModel> result = new List<SettingsModel>();

            if(this.DV_LastBatteryInfo != null)
            {
                string[] infos = this.DV_LastBatteryInfo.Split('#');

                foreach (string info in infos)
                {
                    if (info.Length > 0)
                    {
                        string[] setting = info.Split(',');

                        SettingsModel set = new SettingsModel();

                        for (int i = 0; i < setting.Length; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    set.SettingValueType = setting[0];
                                    break;
                                case 1:
                                    set.SettingKey = setting[1];
                                    break;
                                case 2:
                                    set.SettingValue = setting[2];
                                    break;
                            }
                        }

                        result.Add(set);
                    }
                }
            }

            return result;
        }
    }
}
