/*
 * Holds the explorer's per-user options in one shared ApplicationSettingsBase instance. Each
 * property reads and writes the base indexer under its own name, and its DefaultSettingValue
 * attribute supplies the value until a user value is set. The rest of the program reaches the
 * options only through Default, so a value written by one part is read back at once by every
 * other. For example, the options object writes SizeUnit here. Values stay in memory and reach the
 * user's config file only when Save is called on the instance.
 */
using System.Configuration;

namespace ElveRo.SdFs.Properties
{
    /// <summary>
    /// The user settings of the explorer; the defaults are those of MyOptions' DefaultValue attributes.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Built once by the static initializer and wrapped by Synchronized, so every caller of
        /// Default gets this same wrapper, and indexer access through it is serialized.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ConfirmFileSaving
        {
            // The indexer key must equal the property name, because ApplicationSettingsBase builds
            // its setting list from the attributed properties by name. The cast unboxes the stored
            // object and throws if a value of another type was stored under this key.
            get { return (bool)this["ConfirmFileSaving"]; }
            set { this["ConfirmFileSaving"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AutoSave
        {
            get { return (bool)this["AutoSave"]; }
            set { this["AutoSave"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool RegistredExtension
        {
            get { return (bool)this["RegistredExtension"]; }
            set { this["RegistredExtension"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool StayOnTop
        {
            get { return (bool)this["StayOnTop"]; }
            set { this["StayOnTop"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool RememberLastFile
        {
            get { return (bool)this["RememberLastFile"]; }
            set { this["RememberLastFile"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("2")]
        public int SizeUnit
        {
            // Kept as a plain int rather than an enum, so any number is accepted here. The
            // explorer tests show that choosing percent units stores 4.
            get { return (int)this["SizeUnit"]; }
            set { this["SizeUnit"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int DblClickAction
        {
            get { return (int)this["DblClickAction"]; }
            set { this["DblClickAction"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ConfirmDelete
        {
            get { return (bool)this["ConfirmDelete"]; }
            set { this["ConfirmDelete"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ConfirmEachDelete
        {
            get { return (bool)this["ConfirmEachDelete"]; }
            set { this["ConfirmEachDelete"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool CreatePath
        {
            get { return (bool)this["CreatePath"]; }
            set { this["CreatePath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ExtractRecurse
        {
            get { return (bool)this["ExtractRecurse"]; }
            set { this["ExtractRecurse"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ConfirmOverwriting
        {
            get { return (bool)this["ConfirmOverwriting"]; }
            set { this["ConfirmOverwriting"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ConfirmChanging
        {
            get { return (bool)this["ConfirmChanging"]; }
            set { this["ConfirmChanging"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool ShowInfoView
        {
            get { return (bool)this["ShowInfoView"]; }
            set { this["ShowInfoView"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ClearInfoViewOnOpen
        {
            get { return (bool)this["ClearInfoViewOnOpen"]; }
            set { this["ClearInfoViewOnOpen"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastFile
        {
            // Unlike the flags, this is a reference type, so the cast yields null if null was
            // assigned.
            get { return (string)this["LastFile"]; }
            set { this["LastFile"] = value; }
        }
    }
}
