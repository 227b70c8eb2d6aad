using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using System.Linq;
using Avalonia.Headless;
using Avalonia.Threading;
using Xunit;
using Xunit.Abstractions;
using ZalraTor.Services;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ZalraTor.Tests.TestApp))]
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ZalraTor.Tests.ByName", "ZalraTor.Tests")]

namespace ZalraTor.Tests
{
    /// <summary>
    /// The real App on Avalonia's headless platform, with its settings in a folder of its own and the
    /// stand-in dictionary server on a port of its own.
    /// </summary>
    public static class TestApp
    {
        public const string ServerUrl = "http://127.0.0.1:5157/api/search";

        public static AppBuilder BuildAvaloniaApp()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
            var server = Assembly.Load("DictionaryServer").EntryPoint!;
            new Thread(() => server.Invoke(null, new object[] { new[] { "--urls", "http://127.0.0.1:5157" } })) { IsBackground = true }.Start();
            SettingsManager.Instance.DictionaryApiUrl = ServerUrl;
            // App starts with a desktop lifetime, as SetupWithLifetime gives it under Program's start.
            var builder = Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
            typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
            return builder;
        }

        private static bool _shown;

        /// <summary>
        /// App's main window, shown once as the desktop lifetime's start shows it.
        /// </summary>
        public static MainWindow MainWindow
        {
            get
            {
                if (!_shown)
                {
                    _shown = true;
                    Lifetime.MainWindow!.Show();
                }
                return (MainWindow)Lifetime.MainWindow!;
            }
        }

        public static IClassicDesktopStyleApplicationLifetime Lifetime =>
            (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

        /// <summary>
        /// The items of App's tray menu, then those of its Language submenu.
        /// </summary>
        public static NativeMenuItem[] TrayItems()
        {
            var trayIcon = (TrayIcon)typeof(App).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Application.Current)!;
            var items = trayIcon.Menu!.Items.OfType<NativeMenuItem>().Where(i => i is not NativeMenuItemSeparator).ToArray();
            return items.Concat(items.SelectMany(i => i.Menu?.Items.OfType<NativeMenuItem>() ?? [])).ToArray();
        }

        public static void ClickTray(string header) =>
            ((INativeMenuItemExporterEventsImplBridge)TrayItems().First(i => i.Header == header)).RaiseClicked();

        /// <summary>
        /// The texts that the look-up window shows, links included.
        /// </summary>
        public static string[] Shown(MainWindow window) => window.FindControl<StackPanel>("DictionaryContentPanel")!.Children
            .OfType<SelectableTextBlock>().Select(t => t.Text ?? string.Concat(t.Inlines!.Select(i => i is Run run ? run.Text : ((TextBlock)((InlineUIContainer)i).Child).Text))).ToArray();

        /// <summary>
        /// Runs a shell command on the X display, such as xclip or xdotool.
        /// </summary>
        public static void Sh(string command) => Process.Start("bash", new[] { "-c", command }).WaitForExit();

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }
    }

    /// <summary>
    /// Runs the test classes in the order of their names, so that ZExitTests, which ends the App, runs last.
    /// </summary>
    public class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName);
    }
}
