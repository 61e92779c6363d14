/*
 * Holds the user's saved send and receive connection lists, and the connection preselected for
 * each direction, as user-scoped settings stored in binary form through ApplicationSettingsBase.
 * Each property is a thin typed wrapper over the base indexer. Its key string must equal the
 * property name. Reads and writes work on the in-memory setting values until Save persists them.
 */
using System.Collections.ObjectModel;
using System.Configuration;

namespace DravaZo
{
    /// <summary>
    /// Connection settings.
    /// </summary>
    public sealed class ConnectionSettings : ApplicationSettingsBase
    {
        #region ConnectionSettings
        /// <summary>
        /// Full list of send connections.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public ObservableCollection<IConnectionSetting> SendConnections
        {
            get
            {
                // The cast returns null when no value is held and throws InvalidCastException if
                // the stored object has another type. The binary format requires each stored
                // connection object to be serializable.
                return ((ObservableCollection<IConnectionSetting>)(this["SendConnections"]));
            }
            set
            {
                this["SendConnections"] = value;
            }
        }

        /// <summary>
        /// Full list of receive connections.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public ObservableCollection<IConnectionSetting> ReceiveConnections
        {
            get
            {
                return ((ObservableCollection<IConnectionSetting>)(this["ReceiveConnections"]));
            }
            set
            {
                this["ReceiveConnections"] = value;
            }
        }

        /// <summary>
        /// Default send connection preselected on open.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public IConnectionSetting DefaultSendConnection
        {
            get
            {
                // Uses the same key pattern as the collections. If the property is renamed without
                // changing this string, the base lookup throws SettingsPropertyNotFoundException.
                return ((IConnectionSetting)(this["DefaultSendConnection"]));
            }
            set
            {
                this["DefaultSendConnection"] = value;
            }
        }

        /// <summary>
        /// Default receive connection preselected on open.
        /// </summary>
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        [DefaultSettingValue("")]
        public IConnectionSetting DefaultReceiveConnection
        {
            get
            {
                return ((IConnectionSetting)(this["DefaultReceiveConnection"]));
            }
            set
            {
                this["DefaultReceiveConnection"] = value;
            }
        }
        #endregion
    }
}
