/*
 * Key/value setting with a value-type label and a timestamp. The constructors fill three fields,
 * all four, or none, and leave unset fields null.
 */
namespace DordaZo.Models;

public class SettingsModel
{
    public string SettingKey { get; set; }
    public string SettingValue { get; set; }
    public string SettingValueType { get; set; }
    public string UpdateOn { get; set; }
    public SettingsModel(string k, string v, string vt)
    {
        SettingKey = k;
        SettingValue = v;
        SettingValueType = vt;
    }
    public SettingsModel(string k, string v, string vt, string dt)
    {
        SettingKey = k;
        SettingValue = v;
        SettingValueType = vt;
        UpdateOn = dt;
    }
    public SettingsModel()
    {

    }
}
