/*
 * Looks up interface strings from the Strings resources in one current culture and tells listeners
 * when that culture changes. The culture starts from SettingsManager's saved InterfaceLanguage.
 * Setting it saves the new name there before raising notifications, so bound text re-reads every
 * string.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace ZalraTor.Services
{
    /// <summary>
    /// The interface strings (Resources/Strings*.resx) in the current interface language, which
    /// starts as the saved one. Changing CurrentCulture notifies the bindings and App's tray menu.
    /// </summary>
    public class LocalizationManager : INotifyPropertyChanged
    {
        private static readonly ResourceManager _resources =
            new ResourceManager("ZalraTor.Resources.Strings", typeof(LocalizationManager).Assembly);
        private CultureInfo _currentCulture = new CultureInfo(SettingsManager.Instance.InterfaceLanguage);

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// A key with no resource in this culture or its fallbacks gives the key itself, so a
        /// missing string shows its key instead of failing.
        /// </summary>
        public string this[string key] => _resources.GetString(key, _currentCulture) ?? key;

        public string GetString(string key, params object[] args) => string.Format(this[key], args);

        public CultureInfo CurrentCulture
        {
            get => _currentCulture;
            set
            {
                _currentCulture = value;
                SettingsManager.Instance.InterfaceLanguage = value.Name;
                // Both indexer names are raised so listeners for either form refresh; the three
                // named shortcuts are raised as well, since they read the indexer.
                foreach (var name in new[] { nameof(CurrentCulture), "Item", "Item[]", nameof(WindowTitle), nameof(SearchPlaceholder), nameof(SearchButton) })
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                }
            }
        }

        public string CurrentLanguageName => _currentCulture.NativeName;

        public string WindowTitle => this["WindowTitle"];
        public string SearchPlaceholder => this["SearchPlaceholder"];
        public string SearchButton => this["SearchButton"];
    }
}
