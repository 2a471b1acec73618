using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.Reflection;

namespace RenvaVik.Common.Configuration
{
    /// <summary>
    /// Makes ConfigurationManager.RefreshSection re-read the configuration file under Mono, whose
    /// configuration systems ignore it and keep the file as first read. Mono also saves an empty
    /// appSettings value without its value attribute and reads it back as null: it is read as
    /// empty again, as written.
    /// </summary>
    public class RefreshableConfigSystem : IInternalConfigSystem
    {
        private static readonly FieldInfo ConfigSystemField = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo GetRuntimeObject = typeof(ConfigurationSection).GetMethod("GetRuntimeObject", BindingFlags.NonPublic | BindingFlags.Instance);
        private System.Configuration.Configuration _configuration = Open();

        private static System.Configuration.Configuration Open()
        {
            return ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None);
        }

        /// <summary>Puts this configuration system in place under Mono; elsewhere it changes nothing.</summary>
        public static void Install()
        {
            // System.Web puts its own configuration system in place when first used: it is used
            // first, so that this one stays.
            System.Web.HttpUtility.HtmlDecode("&amp;");
            if (ConfigSystemField != null && !(ConfigSystemField.GetValue(null) is RefreshableConfigSystem))
                ConfigSystemField.SetValue(null, new RefreshableConfigSystem());
        }

        public object GetSection(string configKey)
        {
            ConfigurationSection section = _configuration.GetSection(configKey);
            var appSettings = section as AppSettingsSection;
            if (appSettings == null)
                return section == null ? null : GetRuntimeObject.Invoke(section, null);
            var values = new NameValueCollection();
            foreach (KeyValueConfigurationElement setting in appSettings.Settings)
                values[setting.Key] = setting.Value ?? string.Empty;
            return values;
        }

        public void RefreshConfig(string sectionName)
        {
            // As on .NET Framework, a name that is no section of the file refreshes nothing.
            if (_configuration.GetSection(sectionName) != null)
                _configuration = Open();
        }

        public bool SupportsUserConfig
        {
            get { return false; }
        }
    }
}
