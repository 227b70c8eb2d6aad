using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using System.Linq;
using Avalonia.Headless;
using Avalonia.Threading;
using Xunit;
using ZalraTor.Services;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ZalraTor.Tests.TestApp))]
[assembly: Avalonia.Headless.AvaloniaTestIsolation(Avalonia.Headless.AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

        public static MainWindow MainWindow =>
            (MainWindow)((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow!;

        /// <summary>
        /// Clicks the item of App's tray menu, or of its Language submenu, whose header is given.
        /// </summary>
        public static void ClickTray(string header)
        {
            var trayIcon = (TrayIcon)typeof(App).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Application.Current)!;
            var items = trayIcon.Menu!.Items.OfType<NativeMenuItem>();
            var item = items.Concat(items.SelectMany(i => i.Menu?.Items.OfType<NativeMenuItem>() ?? [])).First(i => i.Header == header);
            ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
        }

        /// <summary>
        /// The texts that the look-up window shows, links included.
        /// </summary>
        public static string[] Shown(MainWindow window) => window.FindControl<StackPanel>("DictionaryContentPanel")!.Children
            .OfType<SelectableTextBlock>().Select(t => t.Text ?? string.Concat(t.Inlines!.Select(i => i is Run run ? run.Text : ((TextBlock)((InlineUIContainer)i).Child).Text))).ToArray();

        /// <summary>
        /// Runs a shell command on the X display, such as xclip or xdotool.
        /// </summary>
        public static void Sh(string command) => Process.Start("bash", new[] { "-c", command }).WaitForExit();

        public static async Task WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(50);
            }
            Assert.True(condition());
        }
    }
}
