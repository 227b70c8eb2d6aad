/*
 * Runs headless UI checks against the App that TestApp starts: the tray menu, hiding and showing
 * the main window, switching the interface language from the tray, and restoring the window's
 * saved place and size. The tests share that App, LocalizationManager.Instance and the real
 * settings file, so the language and the window width are set back at the end of the tests that
 * change them.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalraTor.Services;

namespace ZalraTor.Tests
{
    public class AppTests
    {
        [AvaloniaFact]
        public void Start_gives_the_tray_menu_and_a_window_that_closing_hides_and_Show_brings_back()
        {
            var window = TestApp.MainWindow;
            // Language names are expected in their own languages, whatever the interface language
            // is.
            Assert.Equal(new[] { "Show", "Language", "Settings", "About", "Exit", "English", "Русский", "Türkçe", "Türkmen" },
                TestApp.TrayItems().Select(i => i.Header));

            window.Show();
            // Closing must hide the main window and not end it, so Show brings the same instance
            // back and the lifetime still lists it.
            window.Close();
            Assert.False(window.IsVisible);
            TestApp.ClickTray("Show");
            Assert.True(window.IsVisible);
            Assert.Contains(window, TestApp.Lifetime.Windows);
        }

        [AvaloniaFact]
        public void Tray_language_turns_the_strings_at_once_and_is_kept()
        {
            var window = TestApp.MainWindow;
            var raised = new System.Collections.Generic.List<string?>();
            LocalizationManager.Instance.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            TestApp.ClickTray("Settings");
            var settings = TestApp.Lifetime.Windows.OfType<SettingsWindow>().Last();
            TestApp.ClickTray("Русский");
            try
            {
                // Both the indexer name and CurrentCulture must be raised by the tray switch.
                Assert.Contains("Item[]", raised);
                Assert.Contains("CurrentCulture", raised);
                Assert.Equal(("Словарь ZalraTor", "Найти", "Настройки"), (window.Title, window.FindControl<Button>("SearchButton")!.Content, settings.Title));
                settings.Close();
                // Load reads the file afresh, which proves the choice was written to disk and not
                // only kept in memory.
                Assert.Equal("ru", SettingsManager.Load().InterfaceLanguage);

                // After the switch the tray items carry Russian headers, so this one is clicked by
                // its new text.
                TestApp.ClickTray("О программе");
                var about = TestApp.Lifetime.Windows.Last();
                Assert.Equal("О программе", about.Title);
                var texts = ((StackPanel)about.Content!).Children.OfType<TextBlock>().Select(t => t.Text).ToArray();
                Assert.Equal(new[] { "ZalraTor, версия 1.0", "Поиск слов в словаре из системного трея" }, texts.Take(2));
                ((StackPanel)about.Content!).Children.OfType<Button>().Single().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                Assert.DoesNotContain(about, TestApp.Lifetime.Windows);
            }
            finally
            {
                // Back to English even when a check fails, so later tests and the saved setting
                // see English strings.
                TestApp.ClickTray("English");
            }
        }

        [AvaloniaFact]
        public void Window_comes_back_where_it_was_or_centred_when_off_every_screen()
        {
            SettingsManager.Instance.WindowX = 100;
            SettingsManager.Instance.WindowY = 120;
            SettingsManager.Instance.WindowWidth = 500;
            var window = new MainWindow();
            // A new window takes its position and width straight from the saved settings.
            Assert.Equal((new PixelPoint(100, 120), 500.0), (window.Position, window.Width));

            window.Show();
            window.Position = new PixelPoint(40, 50);
            // Moving the shown window saves its X at once, read back here through a fresh Load.
            Assert.Equal(40, SettingsManager.Load().WindowX);
            window.Hide();

            // 5000 puts the saved position off every screen; the window must then centre and set
            // the saved X back to -1.
            SettingsManager.Instance.WindowX = 5000;
            window = new MainWindow();
            Assert.Equal((WindowStartupLocation.CenterScreen, -1), (window.WindowStartupLocation, SettingsManager.Instance.WindowX));
            // Puts back the default width so later runs start from it.
            SettingsManager.Instance.WindowWidth = 650;
        }
    }
}
