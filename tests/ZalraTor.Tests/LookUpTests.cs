/*
 * Drives the shared main window through its search box and button and checks the lines that the
 * dictionary panel then shows. Search types a word, raises a click, waits until the first line is
 * no longer the localized searching text, then returns every shown line. The first test checks
 * results, the one link and that picking another target language re-runs the look-up and saves the
 * language code. Both tests set the dropdown back to index 3 and wait for the Turkmen results, so
 * later tests start from them.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Xunit;
using ZalraTor.Services;

namespace ZalraTor.Tests
{
    public class LookUpTests
    {
        private static string[] Search(MainWindow window, string text)
        {
            window.FindControl<TextBox>("SearchBox")!.Text = text;
            // Raising ClickEvent runs the button's click handlers without any pointer input.
            window.FindControl<Button>("SearchButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Indexing [0] needs at least one shown line; if the searching text never goes away,
            // WaitFor fails after about 100 polls of 50 ms.
            TestApp.WaitFor(() => TestApp.Shown(window)[0] != LocalizationManager.Instance["Searching"]);
            return TestApp.Shown(window);
        }

        [AvaloniaFact]
        public void Search_shows_every_dictionarys_entries_and_a_new_pair_repeats_it()
        {
            var window = TestApp.MainWindow;
            var shown = Search(window, "Book");

            // Take(6) checks only the first six lines, in order.
            Assert.Equal(new[] { "book", "📚 English-Turkmen General", "[noun]", "kitap", "see book in the wiki", "[verb]" }, shown.Take(6));
            Assert.Contains("📚 English-Turkmen Technical", shown);
            Assert.DoesNotContain("*u*", shown);
            // Blocks that use Text have null Inlines, so an empty collection stands in; Single
            // throws unless the whole panel holds exactly one link.
            var link = (TextBlock)window.FindControl<StackPanel>("DictionaryContentPanel")!.Children.OfType<SelectableTextBlock>()
                .SelectMany(t => t.Inlines ?? new InlineCollection()).OfType<InlineUIContainer>().Single().Child;
            Assert.Equal(("book", Brushes.Blue, TextDecorations.Underline), (link.Text, link.Foreground, link.TextDecorations));

            var target = window.FindControl<ComboBox>("TargetLanguageDropdown")!;
            target.SelectedIndex = 1;
            TestApp.WaitFor(() => TestApp.Shown(window).Contains("📚 English-Russian"));
            Assert.Contains("книга", TestApp.Shown(window));
            // Index 1 is the Russian entry, and the choice is saved at once.
            Assert.Equal("ru", SettingsManager.Instance.TargetLanguageCode);
            target.SelectedIndex = 3;
            TestApp.WaitFor(() => TestApp.Shown(window).Contains("📚 English-Turkmen General"));
        }

        [AvaloniaFact]
        public void Search_says_what_went_wrong()
        {
            var window = TestApp.MainWindow;
            Assert.Equal(new[] { "Please enter a word." }, Search(window, "?!"));
            // The expected texts show that punctuation is dropped before the search, so "?!"
            // leaves nothing to look up.
            Assert.Equal(new[] { "No results for \"zzzq\"." }, Search(window, "zz-zq"));

            // The URL is swapped for one that should refuse connections, then restored so later
            // tests reach the server again.
            SettingsManager.Instance.DictionaryApiUrl = "http://127.0.0.1:9/api/search";
            Assert.Equal(new[] { "No connection to the dictionary server." }, Search(window, "book"));
            SettingsManager.Instance.DictionaryApiUrl = TestApp.ServerUrl;

            var target = window.FindControl<ComboBox>("TargetLanguageDropdown")!;
            // Index 0 asks for an English-to-English pair, and the server's error text is shown as
            // it is.
            target.SelectedIndex = 0;
            Assert.Equal(new[] { "Error: No dictionary for en-en" }, Search(window, "book"));
            target.SelectedIndex = 3;
            TestApp.WaitFor(() => TestApp.Shown(window).Contains("📚 English-Turkmen General"));
        }
    }
}
