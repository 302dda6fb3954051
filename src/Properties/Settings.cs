using System.Configuration;

namespace _RRC_Manager.Properties
{
    /// <summary>
    /// User settings kept between runs: SWPath is the firmware file chosen last.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SWPath
        {
            get { return (string)this["SWPath"]; }
            set { this["SWPath"] = value; }
        }
    }
}
