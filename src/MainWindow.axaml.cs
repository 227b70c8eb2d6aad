/*
 * Implements a dictionary lookup window that starts hidden and is brought up by ShowWithWord with
 * a word to translate. A search, whether from the button, the Enter key, a language change or
 * ShowWithWord, goes through PerformSearchAsync. PerformSearchAsync cleans the word, calls
 * DictionaryApiService with the two selected language codes and replaces the contents of one
 * StackPanel with either a status message or the rendered entries. The chosen languages, font size
 * and window geometry are read from and written back to SettingsManager.Instance. A search counter
 * ensures that only the newest search updates the panel.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Input;
using System;
using System.ComponentModel;
using ZalraTor.Services;
using ZalraTor.Models;
using System.Collections.Generic;
using Avalonia.Platform.Storage;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Layout;
using Avalonia;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace ZalraTor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both dropdowns share this list as their ItemsSource, and SetLanguageByCode selects by
        /// index, so its order matters: index 0, English, is the fallback for any unknown code.
        /// </summary>
        private readonly List<LanguageItem> _languages = new List<LanguageItem>
        {
            new LanguageItem("English", "en"),
            new LanguageItem("Russian", "ru"),
            new LanguageItem("Turkish", "tr"),
            new LanguageItem("Turkmen", "tk")
        };
        
        
        /// <summary>
        /// The control fields are looked up by name in InitializeControls and stay null if the
        /// layout has no control of that name, which is why every use checks for null first.
        /// </summary>
        private StackPanel? _dictionaryContentPanel;
        private TextBox? _searchBox;
        private Button? _searchButton;
        private Button? _closeButton;
        private ComboBox? _sourceLanguageDropdown;
        private ComboBox? _targetLanguageDropdown;
        /// <summary>
        /// Assigned in the constructor after InitializeControls; no search can run before then,
        /// because the handlers that start one only run from events.
        /// </summary>
        private DictionaryApiService _apiService = null!;

        /// <summary>
        /// All text sizes derive from this value: with 15, the searched word is 25, dictionary
        /// names 17, part-of-speech badges 14, and body text and messages 15.
        /// </summary>
        private int _baseFontSize = 15;

        /// <summary>
        /// Counts the searches started, so that only the newest one shows its outcome.
        /// </summary>
        private int _searchCount;
        /// <summary>
        /// InitializeComponent must run first so that FindControl can find the controls. The
        /// position handler is attached only after RestoreWindowPosition, so the restore step does
        /// not pass through the handler that saves the position.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            _baseFontSize = SettingsManager.Instance.FontSize;
            InitializeControls();
            _apiService = new DictionaryApiService();
           

            Closing += OnWindowClosing;

            Width = SettingsManager.Instance.WindowWidth;
            Height = SettingsManager.Instance.WindowHeight;
            RestoreWindowPosition();

            // Track position changes
            this.PositionChanged += OnWindowPositionChanged;

            // Track size changes AND save immediately
            this.SizeChanged += OnWindowSizeChanged;

            // Within this class, only ShowWithWord calls Show, so the window first appears when a
            // word is looked up.
            this.Hide(); // Hide on startup
        }

    
   
        /// <summary>
        /// Each dropdown gets its saved selection before its SelectionChanged handler is attached,
        /// so the start-up selection neither rewrites settings nor starts a search.
        /// </summary>
        private void InitializeControls()
        {
            _searchBox = this.FindControl<TextBox>("SearchBox");
            _searchButton = this.FindControl<Button>("SearchButton");
            _closeButton = this.FindControl<Button>("CloseButton");
            _dictionaryContentPanel = this.FindControl<StackPanel>("DictionaryContentPanel");
            _sourceLanguageDropdown = this.FindControl<ComboBox>("SourceLanguageDropdown");
            _targetLanguageDropdown = this.FindControl<ComboBox>("TargetLanguageDropdown");

            if (_sourceLanguageDropdown != null)
            {
                _sourceLanguageDropdown.ItemsSource = _languages;
                SetLanguageByCode(_sourceLanguageDropdown, SettingsManager.Instance.SourceLanguageCode);
                _sourceLanguageDropdown.SelectionChanged += OnLanguageChanged;
            }

            if (_targetLanguageDropdown != null)
            {
                _targetLanguageDropdown.ItemsSource = _languages;
                SetLanguageByCode(_targetLanguageDropdown, SettingsManager.Instance.TargetLanguageCode);
                _targetLanguageDropdown.SelectionChanged += OnLanguageChanged;
            }

            if (_searchButton != null)
            {
                _searchButton.Click += OnSearchClicked;
            }
            
            if (_closeButton != null)
            {
                _closeButton.Click += OnCloseClicked;
            }
            
            if (_searchBox != null)
            {
                _searchBox.KeyDown += OnSearchBoxKeyDown;
            }
        }

        /// <summary>
        /// Selects the first language whose code matches exactly. An unknown code such as "de"
        /// falls through to index 0. The fallback is not written back to settings here.
        /// </summary>
        private void SetLanguageByCode(ComboBox comboBox, string code)
        {
            for (int i = 0; i < _languages.Count; i++)
            {
                if (_languages[i].Code == code)
                {
                    comboBox.SelectedIndex = i;
                    return;
                }
            }
            comboBox.SelectedIndex = 0; // Fallback
        }

        /// <summary>
        /// Either dropdown triggers this handler. Both current codes are saved every time, and if
        /// the search box holds non-blank text, the search is repeated with the new pair.
        /// </summary>
        private async void OnLanguageChanged(object? sender, SelectionChangedEventArgs e)
        {
            var source = _sourceLanguageDropdown?.SelectedItem as LanguageItem;
            var target = _targetLanguageDropdown?.SelectedItem as LanguageItem;

            if (source != null)
            {
                SettingsManager.Instance.SourceLanguageCode = source.Code;
            }
            if (target != null)
            {
                SettingsManager.Instance.TargetLanguageCode = target.Code;
            }

            // If there is text in search box, re-search
            if (_searchBox != null && !string.IsNullOrWhiteSpace(_searchBox.Text))
            {
                await PerformSearchAsync(_searchBox.Text);
            }
        }
        
        /// <summary>
        /// Cancelling the close and hiding instead keeps this window instance alive, so
        /// ShowWithWord can show it again later.
        /// </summary>
        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
        
        private async void OnSearchClicked(object? sender, RoutedEventArgs e)
        {
            if (_searchBox != null)
            {
                await PerformSearchAsync(_searchBox.Text);
            }
        }
        
        /// <summary>
        /// Only Enter starts a search; every other key is ignored.
        /// </summary>
        private async void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && _searchBox != null)
            {
                await PerformSearchAsync(_searchBox.Text);
            }
        }
        
        private void OnCloseClicked(object? sender, RoutedEventArgs e)
        {
            Hide();
        }
        
        /// <summary>
        /// Font size is reloaded first so that the message and results built during this call use
        /// the current setting. The search is awaited before showing the window, and setting
        /// WindowState to Normal undoes a minimized or maximized state before the window is
        /// activated and focused.
        /// </summary>
        public async void ShowWithWord(string word)
        {
            // Refresh font size from settings
            _baseFontSize = SettingsManager.Instance.FontSize;
            
            if (_searchBox != null)
            {
                _searchBox.Text = word;
            }

            // AWAIT the search so it finishes before window is shown/modified further
            await PerformSearchAsync(word);

            this.WindowState = WindowState.Normal;
            this.Show();
            this.Activate();
            this.BringIntoView();
            _searchBox?.Focus();
        }
        
        /// <summary>
        /// Keeps only letters and digits, so "don't!" becomes "dont" and "ice cream" becomes
        /// "icecream". Null or blank input returns an empty string.
        /// </summary>
        private string CleanText(string word)
        {
            if (string.IsNullOrWhiteSpace(word))
                return string.Empty;
            
            return new string(word.Where(char.IsLetterOrDigit).ToArray());
        }
        
        /// <summary>
        /// The counter is bumped before any check, so even a blank search makes an older pending
        /// search drop its outcome. Blankness is tested twice: "?!" passes the first test, but
        /// CleanText turns it into an empty string, which the second test catches. Without a
        /// dropdown selection, the codes fall back to "en" and "tk". "Searching" is shown until the
        /// service returns.
        /// </summary>
        private async Task PerformSearchAsync(string word)
        {
            int searchNumber = ++_searchCount;
            if (string.IsNullOrWhiteSpace(word))
            {
                DisplayMessage(LocalizationManager.Instance["PleaseEnterWord"]);
                return;
            }

            word = CleanText(word);

            if (string.IsNullOrWhiteSpace(word))
            {
                DisplayMessage(LocalizationManager.Instance["PleaseEnterWord"]);
                return;
            }

            // Get selected languages
            var source = _sourceLanguageDropdown?.SelectedItem as LanguageItem;
            var target = _targetLanguageDropdown?.SelectedItem as LanguageItem;
            
            string sourceCode = source?.Code ?? "en";
            string targetCode = target?.Code ?? "tk";

            DisplayMessage(LocalizationManager.Instance["Searching"]);
            
            try
            {
                var result = await _apiService.SearchWordAsync(word, sourceCode, targetCode);
                // A newer search has started since, so this older outcome is dropped.
                if (searchNumber != _searchCount) return;
                
                // A null result is reported as no connection. A nonzero ErrorCode is reported with
                // the service's message. An empty or missing Data list is reported through the
                // "NoResults" string, formatted with the cleaned word.
                if (result == null)
                {
                    DisplayMessage(LocalizationManager.Instance["NoConnection"]);
                    return;
                }
                
                if (result.ErrorCode != 0)
                {
                    DisplayMessage(LocalizationManager.Instance["Error"] + ": " + result.ErrorMessage);
                    return;
                }
                
                if (result.Data == null || result.Data.Count == 0)
                {
                    DisplayMessage(LocalizationManager.Instance.GetString("NoResults", word));
                    return;
                }
                
                DisplayDictionaryResults(word, result);
            }
            catch (Exception ex)
            {
                // The stale check is repeated here so that a failure from an outdated search
                // cannot overwrite newer results. The full exception goes to the console, and only
                // its message is shown to the user.
                if (searchNumber != _searchCount) return;
                DisplayMessage(LocalizationManager.Instance["Error"] + ": " + ex.Message);
                Console.WriteLine($"Search error: {ex}");
            }
        }
        
        /// <summary>
        /// Every status message goes through here and clears the panel first, so a message always
        /// replaces earlier results or messages instead of adding to them.
        /// </summary>
        private void DisplayMessage(string message)
        {
            if (_dictionaryContentPanel == null) return;
            
            _dictionaryContentPanel.Children.Clear();
            
            var messageBlock = new SelectableTextBlock
            {
                Text = message,
                FontSize = _baseFontSize,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Colors.Gray)
            };
            
            _dictionaryContentPanel.Children.Add(messageBlock);
        }
        
        /// <summary>
        /// Clears the panel, adds the lowercased search word as a heading, and then appends each
        /// entry in the order the response lists them.
        /// </summary>
        private void DisplayDictionaryResults(string searchWord, DictionaryResponse response)
        {
            if (_dictionaryContentPanel == null) return;
            
            _dictionaryContentPanel.Children.Clear();
            
            // Search word header
            var searchHeader = new SelectableTextBlock
            {
                Text = searchWord.ToLower(),
                FontSize = _baseFontSize + 10,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.Parse("#000000")),
                Margin = new Avalonia.Thickness(0, 0, 0, 10)
            };
            _dictionaryContentPanel.Children.Add(searchHeader);
            
            foreach (var entry in response.Data)
            {
                DisplayDictionaryEntry(entry);
            }
        }
        
        /// <summary>
        /// Appends the dictionary name, then its meanings, then a separator line. Every entry gets
        /// a separator, including the last one. The method does not clear the panel, because the
        /// caller has already done so.
        /// </summary>
        private void DisplayDictionaryEntry(DictionaryEntry entry)
        {
            if (_dictionaryContentPanel == null) return;
            
            // Dictionary name header
            var dictHeader = new SelectableTextBlock
            {
                Text = $"📚 {entry.Name}",
                FontSize = _baseFontSize + 2,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.Parse("#000000")),
                Margin = new Avalonia.Thickness(0, 10, 0, 5)
            };
            _dictionaryContentPanel.Children.Add(dictHeader);
            
            // Display meanings
            foreach (var meaning in entry.Meanings)
            {
                DisplayMeaning(meaning);
            }
            
            // Separator
            var separator = new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Color.Parse("#A8AEB3")),
                Margin = new Avalonia.Thickness(0, 15, 0, 5)
            };
            _dictionaryContentPanel.Children.Add(separator);
        }
        
        /// <summary>
        /// For each word type, a part-of-speech badge is added only when GetPartOfSpeech knows the
        /// code. Each token then becomes a block of its own in the same panel.
        /// </summary>
        private void DisplayMeaning(Meaning meaning)
        {
            if (_dictionaryContentPanel == null) return;
            
            foreach (var wordType in meaning.WordTypes)
            {
                // Part of speech badge 
                 var pos = GetPartOfSpeech(wordType.Pos);
                 if (!string.IsNullOrEmpty(pos))
                 {
                     var posBlock = new SelectableTextBlock
                     {
                         Text = $"[{pos}]",
                         FontSize = _baseFontSize - 1,
                         FontWeight = FontWeight.Bold,
                         Foreground = new SolidColorBrush(Color.Parse("#000000")),
                         Margin = new Avalonia.Thickness(0, 5, 0, 5)
                     };
                     _dictionaryContentPanel.Children.Add(posBlock);
                 }
                
                // Render tokens (text and links)
                foreach (var token in wordType.Tokens)
                {
                    // 1. Skip formatting markers
                    if (token.Text == "*u*") continue;

                    // 2. Check for HTML (Links)
                    if (token.Text.Contains("<"))
                    {
                        // Any token containing "<" is treated as markup and rendered by
                        // SimpleHtmlRenderer into the same panel. Other tokens become plain text
                        // indented 15 on the left.
                        SimpleHtmlRenderer.RenderHtmlIntoPanel(token.Text, _dictionaryContentPanel);
                    }
                    else
                    {
                        // 3. Plain Text
                        var contentBlock = new SelectableTextBlock
                        {
                            Text = token.Text,
                            FontSize = _baseFontSize,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Avalonia.Thickness(15, 0, 0, 10)
                        };
                        _dictionaryContentPanel.Children.Add(contentBlock);
                    }
                }
            }
        }
        
        /// <summary>
        /// Maps the numeric codes 0 to 12 to fixed English labels. Any other code, such as 13 or
        /// -1, gives an empty string, and DisplayMeaning then adds no badge; code 5, for example,
        /// is shown as "[verb]".
        /// </summary>
        private string GetPartOfSpeech(int pos)
        {
            return pos switch
            {
                0 => "word",
                1 => "noun",
                2 => "number",
                3 => "name",
                4 => "adjective",
                5 => "verb",
                6 => "adverb",
                7 => "interjection",
                8 => "preposition",
                9 => "pronoun",
                10 => "conjunction",
                11 => "prefix",
                12 => "suffix",
                _ => ""
            };
        }
        

        /// <summary>
        /// A saved X or Y of -1 means no position is stored. A stored position is restored only if
        /// the window's top-left corner lies inside some screen's working area less a 100-pixel
        /// margin on the right and bottom. On a working area at X 0 with width 1920, x must be 0
        /// through 1819, so x = 1850 is rejected. A rejected position is reset to -1, so later
        /// starts center the window directly.
        /// </summary>
        private void RestoreWindowPosition()
        {
            if (!SettingsManager.Instance.RememberWindowPosition)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }
            
            int x = SettingsManager.Instance.WindowX;
            int y = SettingsManager.Instance.WindowY;
            
            // If no saved position (first run), center
            if (x == -1 || y == -1)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }
            
            // Check if position is on any visible screen
            var screens = this.Screens.All;
            bool onScreen = false;
            
            foreach (var screen in screens)
            {
                var bounds = screen.WorkingArea;
                // Check if at least part of window would be visible on this screen
                if (x >= bounds.X && x < bounds.X + bounds.Width - 100 &&
                    y >= bounds.Y && y < bounds.Y + bounds.Height - 100)
                {
                    onScreen = true;
                    break;
                }
            }
            
            if (onScreen)
            {
                // Position is valid, restore it
                WindowStartupLocation = WindowStartupLocation.Manual;
                Position = new PixelPoint(x, y);
            }
            else
            {
                // Position is off-screen (monitor changed/disconnected), center
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                
                // Clear the saved invalid position
                SettingsManager.Instance.WindowX = -1;
                SettingsManager.Instance.WindowY = -1;
            }
        }

        /// <summary>
        /// Positions are stored only when remembering is enabled and the window is normal and
        /// visible, so a minimized, maximized or hidden window never records its position.
        /// </summary>
        private void OnWindowPositionChanged(object? sender, PixelPointEventArgs e)
        {
            if (!SettingsManager.Instance.RememberWindowPosition) return;
            
            // Only save if window is in normal state and visible
            if (WindowState == WindowState.Normal && IsVisible)
            {
                SettingsManager.Instance.WindowX = Position.X;
                SettingsManager.Instance.WindowY = Position.Y;
            }
        }

        /// <summary>
        /// Size is saved whether or not position remembering is on, but only for a normal, visible
        /// window. The int cast truncates, so a width of 600.7 is stored as 600.
        /// </summary>
        private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Only save if window is in normal state and visible
            if (WindowState == WindowState.Normal && IsVisible)
            {
                SettingsManager.Instance.WindowWidth = (int)Width;
                SettingsManager.Instance.WindowHeight = (int)Height;
            }
        }
    }
}
