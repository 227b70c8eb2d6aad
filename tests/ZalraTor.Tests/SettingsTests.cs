/*
 * Checks that SettingsManager saves each property change to its file and that Load reads it back,
 * and that the settings window's controls feed both the file and the main window. The first test
 * breaks the file, loads the defaults, then writes the saved text back. The second drives the X
 * display with xclip and xdotool to fire a double-click look-up from the primary selection. Both
 * tests reset FontSize to 15, since all tests share one App and one settings file.
 */
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalraTor.Services;

namespace ZalraTor.Tests
{
    public class SettingsTests
    {
        [AvaloniaFact]
        public void Settings_come_back_from_the_file_and_a_broken_file_gives_the_defaults()
        {
            SettingsManager.Instance.FontSize = 21;
            Assert.Equal(21, SettingsManager.Load().FontSize);

            var saved = File.ReadAllText(SettingsManager.SettingsPath);
            // Unreadable content makes Load fall back to the defaults instead of throwing.
            File.WriteAllText(SettingsManager.SettingsPath, "{ broken");
            var defaults = SettingsManager.Load();
            // The file is restored before the assertion, so a failure doesn't leave it broken for
            // later tests.
            File.WriteAllText(SettingsManager.SettingsPath, saved);
            Assert.Equal((15, "en", "tk", false, true, -1, 550, "http://localhost:5057/api/search"),
                (defaults.FontSize, defaults.SourceLanguageCode, defaults.TargetLanguageCode, defaults.EnableDoubleClickLookup,
                 defaults.RememberWindowPosition, defaults.WindowY, defaults.WindowHeight, defaults.DictionaryApiUrl));
            SettingsManager.Instance.FontSize = 15;
        }

        [AvaloniaFact]
        public void Settings_window_saves_its_choices_and_starts_and_stops_double_click_look_up()
        {
            var window = TestApp.MainWindow;
            var searchBox = window.FindControl<TextBox>("SearchBox")!;
            TestApp.ClickTray("Settings");
            var settings = TestApp.Lifetime.Windows.OfType<SettingsWindow>().Last();
            // Changing a control saves at once, as the Load calls just below show.
            settings.FindControl<NumericUpDown>("FontSizeUpDown")!.Value = 20;
            settings.FindControl<CheckBox>("RememberPositionCheckBox")!.IsChecked = false;
            Assert.Equal((20, false), (SettingsManager.Load().FontSize, SettingsManager.Load().RememberWindowPosition));

            var doubleClick = settings.FindControl<CheckBox>("DoubleClickCheckBox")!;
            doubleClick.IsChecked = true;
            // Puts "water" in the primary selection, then double-clicks at 5,5 with 80 ms between
            // clicks.
            TestApp.Sh("printf water | xclip -selection primary; xdotool mousemove 5 5 click --repeat 2 --delay 80 1");
            TestApp.WaitFor(() => searchBox.Text == "water" && TestApp.Shown(window).Length > 1);
            // With the font size at 20, the first result line is expected at 30.
            Assert.Equal(30, window.FindControl<StackPanel>("DictionaryContentPanel")!.Children.OfType<SelectableTextBlock>().First().FontSize);

            doubleClick.IsChecked = false;
            Assert.False(SettingsManager.Load().EnableDoubleClickLookup);
            // The sleep leaves time for a hook to react, and RunJobs flushes queued UI work, so
            // any look-up that fired would have replaced the text.
            TestApp.Sh("printf book | xclip -selection primary; xdotool click --repeat 2 --delay 80 1; sleep 0.5");
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.Equal("water", searchBox.Text);

            settings.FindControl<CheckBox>("RememberPositionCheckBox")!.IsChecked = true;
            settings.Close();
            SettingsManager.Instance.FontSize = 15;
        }
    }
}
