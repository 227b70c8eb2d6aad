/*
 * Shows the saved font size, double-click look-up and remember-position settings, and writes each
 * change straight to SettingsManager. Controls are found by name after the XAML loads; a control
 * that is not found stays null and its setting is not shown or saved. Turning double-click look-up
 * on or off also tells the running App.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalraTor.Services;

namespace ZalraTor
{
    /// <summary>
    /// Tray > Settings: the font size of the results, double-click look-up and remembering the
    /// window position, each saved as soon as it changes.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private NumericUpDown? _fontSizeUpDown;
        private CheckBox? _doubleClickCheckBox;
        private CheckBox? _rememberPositionCheckBox;
        private Button? _closeButton;

        public SettingsWindow()
        {
            InitializeComponent();
            InitializeControls();
        }

        private void InitializeControls()
        {
            // Names must match x:Name in the XAML; a mismatch gives null here instead of throwing.
            _fontSizeUpDown = this.FindControl<NumericUpDown>("FontSizeUpDown");
            _doubleClickCheckBox = this.FindControl<CheckBox>("DoubleClickCheckBox");
            _rememberPositionCheckBox = this.FindControl<CheckBox>("RememberPositionCheckBox");
            _closeButton = this.FindControl<Button>("CloseButton");

            // The handlers are attached after the saved values are shown, so showing them saves nothing.
            if (_fontSizeUpDown != null)
            {
                _fontSizeUpDown.Value = SettingsManager.Instance.FontSize;
                _fontSizeUpDown.ValueChanged += OnFontSizeChanged;
            }

            if (_doubleClickCheckBox != null)
            {
                _doubleClickCheckBox.IsChecked = SettingsManager.Instance.EnableDoubleClickLookup;
                _doubleClickCheckBox.IsCheckedChanged += OnDoubleClickChanged;
            }

            if (_rememberPositionCheckBox != null)
            {
                _rememberPositionCheckBox.IsChecked = SettingsManager.Instance.RememberWindowPosition;
                _rememberPositionCheckBox.IsCheckedChanged += OnRememberPositionChanged;
            }

            if (_closeButton != null)
            {
                // Closes only this window; every change has already been saved.
                _closeButton.Click += (s, e) => Close();
            }
        }

        private void OnFontSizeChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            // NewValue is null when the box is cleared, and then the saved size stays. A decimal
            // value is truncated, so 15.7 is saved as 15.
            if (e.NewValue != null)
            {
                SettingsManager.Instance.FontSize = (int)e.NewValue.Value;
            }
        }

        private void OnDoubleClickChanged(object? sender, RoutedEventArgs e)
        {
            // An indeterminate check box counts as off.
            bool enable = _doubleClickCheckBox?.IsChecked == true;
            SettingsManager.Instance.EnableDoubleClickLookup = enable;
            // The running App starts or stops the mouse hook at once.
            (Application.Current as App)?.ToggleMouseHook(enable);
        }

        private void OnRememberPositionChanged(object? sender, RoutedEventArgs e)
        {
            SettingsManager.Instance.RememberWindowPosition = _rememberPositionCheckBox?.IsChecked == true;
        }
    }
}
