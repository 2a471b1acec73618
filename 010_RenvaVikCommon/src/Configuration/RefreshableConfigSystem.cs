using System.Configuration;
using System.Configuration.Internal;
using System.Reflection;

namespace RenvaVik.Common.Configuration
{
    /// <summary>
    /// Makes ConfigurationManager.RefreshSection re-read the configuration file under Mono, whose
    /// own configuration system ignores it and keeps the file as first read.
    /// </summary>
    public class RefreshableConfigSystem : IInternalConfigSystem
    {
        private static readonly FieldInfo ConfigSystemField = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly IInternalConfigSystem _inner;
        private readonly FieldInfo _cachedConfiguration;

        private RefreshableConfigSystem(IInternalConfigSystem inner)
        {
            _inner = inner;
            _cachedConfiguration = inner.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        /// <summary>Wraps Mono's configuration system once; elsewhere it changes nothing.</summary>
        public static void Install()
        {
            var current = ConfigSystemField?.GetValue(null) as IInternalConfigSystem;
            if (current != null && !(current is RefreshableConfigSystem))
                ConfigSystemField.SetValue(null, new RefreshableConfigSystem(current));
        }

        public object GetSection(string configKey)
        {
            return _inner.GetSection(configKey);
        }

        public void RefreshConfig(string sectionName)
        {
            _cachedConfiguration?.SetValue(_inner, null);
        }

        public bool SupportsUserConfig
        {
            get { return _inner.SupportsUserConfig; }
        }
    }
}
