/*
 * Sets up a desktop tray application that stays reachable from the tray and from system-wide input
 * hooks. On the classic desktop lifetime it creates the main window, a tray icon with a localized
 * menu, a global hotkey and, if the settings enable it, a global mouse hook. Both input managers
 * share one callback that passes captured text to the main window. Language changes rebuild the
 * whole tray menu, and the Exit item disposes both managers before shutting down.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ZalraTor.Services;
using System.Globalization;



namespace ZalraTor
{
    public class App : Application
    {
        /// <summary>
        /// Null until CreateTrayIcon runs; UpdateTrayMenu checks for this, so menu rebuilds before
        /// then do nothing.
        /// </summary>
        private TrayIcon? _trayIcon;
        private MainWindow? _mainWindow;
        private GlobalHotkeyManager? _hotkeyManager;
        /// <summary>
        /// Null whenever the double-click lookup is off; ToggleMouseHook creates and clears it, so
        /// null is the state meaning "disabled".
        /// </summary>
        private GlobalMouseHookManager? _mouseHookManager;


        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }


        public override void OnFrameworkInitializationCompleted()
        {
            // Under any other lifetime nothing is created: no window, tray or hooks.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Initialize localization
                _ = LocalizationManager.Instance;

                // Create main window
                _mainWindow = new MainWindow();
                desktop.MainWindow = _mainWindow;

                // Create tray icon
                CreateTrayIcon();

                // Register global hotkey
                _hotkeyManager = new GlobalHotkeyManager(OnHotkeyTriggered);
                // A failed registration is only logged; the app still runs and can be used from
                // the tray.
                if (_hotkeyManager.Register())
                {
                    Console.WriteLine("✓ Global hotkey registered (Ctrl+Alt+D)");
                }
                else
                {
                    Console.WriteLine("⚠️ Failed to register global hotkey");
                }

                // Initialize mouse hook if enabled in settings
                if (SettingsManager.Instance.EnableDoubleClickLookup)
                {
                    // Runs after the hotkey manager exists, because the mouse hook manager is
                    // given that instance.
                    InitializeMouseHook();
                }

                // Subscribe to language changes
                LocalizationManager.Instance.PropertyChanged += (s, e) =>
                {
                    // "Item[]" is the name raised when the indexer values change; either that or a
                    // culture switch means the menu labels are stale.
                    if (e.PropertyName == "Item[]" || e.PropertyName == "CurrentCulture")
                    {
                        UpdateTrayMenu();
                    }
                };

                Console.WriteLine("✓ Application initialized");
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Initialize mouse double-click hook
        /// </summary>
        private void InitializeMouseHook()
        {
            // Uses the same callback as the hotkey, so a double-click and the hotkey both end in
            // ShowWithWord.
            _mouseHookManager = new GlobalMouseHookManager(OnHotkeyTriggered, _hotkeyManager);
            _mouseHookManager.Register();
        }

        /// <summary>
        /// Enable/disable mouse hook from settings
        /// </summary>
        public void ToggleMouseHook(bool enable)
        {
            // Safe to call repeatedly: enabling while a hook exists does nothing, and disabling
            // with no hook does nothing.
            if (enable)
            {
                if (_mouseHookManager == null)
                {
                    InitializeMouseHook();
                }
            }
            else
            {
                if (_mouseHookManager != null)
                {
                    _mouseHookManager.Dispose();
                    // Cleared after disposal so a later enable builds a fresh manager instead of
                    // reusing a disposed one.
                    _mouseHookManager = null;
                }
            }
        }

        /// <summary>
        /// Handle global hotkey trigger
        /// </summary>
        private void OnHotkeyTriggered(string selectedText)
        {
            Console.WriteLine($"🔍 Hotkey captured text: {selectedText}");
            // If the main window was never created, the captured text is dropped.
            _mainWindow?.ShowWithWord(selectedText);
        }


        private void CreateTrayIcon()
        {
            // Try to load bundled icon
            try
            {
                var iconUri = new System.Uri("avares://ZalraTor/Assets/favicon.ico");
                // Both opening the asset and building the icon are inside the try block. If either
                // throws, the tray is still created, just without an icon. The icon reads the
                // stream at once, so it is disposed when the block ends, either way.
                using var iconStream = Avalonia.Platform.AssetLoader.Open(iconUri);

                _trayIcon = new TrayIcon
                {
                    Icon = new WindowIcon(iconStream),
                    ToolTipText = "ZalraTor",
                    IsVisible = true
                };
                Console.WriteLine("✓ Tray icon loaded successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Could not load tray icon: {ex.Message}");
                Console.WriteLine("   Creating tray without icon...");
                // Fallback tray without an icon, so the menu and the click-to-show handler are
                // still wired after an asset failure.
                _trayIcon = new TrayIcon
                {
                    ToolTipText = "ZalraTor",
                    IsVisible = true
                };
            }


            // Registered with the app, so the desktop lifetime removes it from the tray at Exit.
            TrayIcon.SetIcons(this, new TrayIcons { _trayIcon });

            // Must come after _trayIcon is assigned, because UpdateTrayMenu returns early while it
            // is null.
            UpdateTrayMenu();

            // Clicking the icon itself reopens the window, the same as the Show menu item.
            _trayIcon.Clicked += ShowWindow;

            Console.WriteLine("✓ Tray icon created");
        }


        private void UpdateTrayMenu()
        {
            if (_trayIcon == null) return;

            var trayLoc = LocalizationManager.Instance;
            // The menu is rebuilt from scratch on each call and then replaces the old one, so no
            // stale labels or duplicate handlers remain.
            var menu = new NativeMenu();

            var showItem = new NativeMenuItem { Header = trayLoc["TrayShow"] };
            showItem.Click += ShowWindow;
            menu.Add(showItem);

            menu.Add(new NativeMenuItemSeparator());

            var languageItem = new NativeMenuItem { Header = trayLoc["TrayLanguage"], Menu = new NativeMenu() };
            // Language names are fixed in their own language and are not localized, so each one
            // stays recognizable whatever the current culture is.
            foreach (var (code, name) in new[] { ("en", "English"), ("ru", "Русский"), ("tr", "Türkçe"), ("tk", "Türkmen") })
            {
                var item = new NativeMenuItem { Header = name };
                // A new variable is created on each foreach pass, so each lambda keeps its own
                // code; clicking "Русский" passes "ru".
                item.Click += (s, e) => ChangeLanguage(code);
                languageItem.Menu.Add(item);
            }
            menu.Add(languageItem);

            var settingsItem = new NativeMenuItem { Header = trayLoc["TraySettings"] };
            settingsItem.Click += ShowSettings;
            menu.Add(settingsItem);

            var aboutItem = new NativeMenuItem { Header = trayLoc["About"] };
            aboutItem.Click += ShowAbout;
            menu.Add(aboutItem);

            menu.Add(new NativeMenuItemSeparator());

            var exitItem = new NativeMenuItem { Header = trayLoc["TrayExit"] };
            exitItem.Click += ExitApplication;
            menu.Add(exitItem);

            _trayIcon.Menu = menu;

            Console.WriteLine( $"✓ Tray menu updated to language: {LocalizationManager.Instance.CurrentLanguageName}");
        }


        private void ChangeLanguage(string languageCode)
        {
            Console.WriteLine($"🌍 Changing language from tray menu to: {languageCode}");
            // The code becomes a CultureInfo; assigning it raises PropertyChanged, which the
            // handler set up at startup reacts to.
            LocalizationManager.Instance.CurrentCulture = new CultureInfo(languageCode);
            // UpdateTrayMenu() will be called automatically via PropertyChanged event
        }


        private void ShowWindow(object? sender, EventArgs e)
        {
            if (_mainWindow != null)
            {
                // Show makes a hidden window visible and Activate brings it to the front; calling
                // only one may leave it hidden or behind other windows.
                _mainWindow.Show();
                _mainWindow.Activate();
            }
        }

        private void ShowSettings(object? sender, EventArgs e)
        {
            // Each click opens a new, separate settings window; open ones are not reused.
            var settingsWindow = new SettingsWindow();
            settingsWindow.Show();
        }


        private void ShowAbout(object? sender, EventArgs e)
        {
            // Create custom about window with localized text and favicon
            var iconUri = new System.Uri("avares://ZalraTor/Assets/favicon.ico");
            // The stream is disposed when the method returns; by then WindowIcon has been built
            // from it.
            using var iconStream = Avalonia.Platform.AssetLoader.Open(iconUri);

            var aboutWindow = new Window
            {
                Title = LocalizationManager.Instance["About"],
                Width = 400,
                Height = 300,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                CanResize = false,
                Icon = new WindowIcon(iconStream)
            };

            var stackPanel = new StackPanel
            {
                Margin = new Avalonia.Thickness(30),
                Spacing = 15,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };

            stackPanel.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Instance["AppVersion"],
                FontSize = 20,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            });

            stackPanel.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Instance["AppDescription"],
                FontSize = 14,
                Foreground = Avalonia.Media.Brushes.Gray,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            });

            var urlLink = new TextBlock
            {
                Text = "\nhttps://vendor.example/",
                FontSize = 12,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Foreground = Avalonia.Media.Brushes.Blue,
                TextDecorations = Avalonia.Media.TextDecorations.Underline,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            urlLink.PointerPressed += (s, e) =>
            {
                // Any failure to start the browser is logged and swallowed, so the About window
                // stays open.
                try
                {
                    // Open URL in default browser (cross-platform)
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "https://vendor.example/products/zalrator-desktop/",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Could not open URL: {ex.Message}");
                }
            };
            stackPanel.Children.Add(urlLink);

            var okButton = new Button
            {
                Content = LocalizationManager.Instance["OK"],
                Width = 100,
                Margin = new Avalonia.Thickness(0, 20, 0, 0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            // Closes only this About window, which the lambda captured.
            okButton.Click += (s, e) => aboutWindow.Close();
            stackPanel.Children.Add(okButton);

            aboutWindow.Content = stackPanel;
            aboutWindow.Show();
        }


        private void ExitApplication(object? sender, EventArgs e)
        {
            Console.WriteLine("👋 Application exiting...");
            // Hooks are disposed before Shutdown; the null-conditional covers a mouse hook that
            // was never enabled or was already toggled off.
            _hotkeyManager?.Dispose();
            _mouseHookManager?.Dispose();

            // Outside the desktop lifetime the hooks are disposed but the app is not shut down.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
        }
    }
}
