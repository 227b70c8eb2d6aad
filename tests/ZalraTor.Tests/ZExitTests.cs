using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalraTor.Services;

namespace ZalraTor.Tests
{
    /// <summary>
    /// Runs last: Exit ends the App that the other tests share.
    /// </summary>
    public class ZExitTests
    {
        [AvaloniaFact]
        public void Hotkey_looks_up_the_selection_until_Exit_releases_it()
        {
            var window = TestApp.MainWindow;
            var searchBox = window.FindControl<TextBox>("SearchBox")!;
            window.Hide();
            TestApp.Sh("printf kitap | xclip -selection primary; xdotool key ctrl+alt+d");
            TestApp.WaitFor(() => window.IsVisible && searchBox.Text == "kitap");

            // While App holds the grab, another one is refused; Exit releases it and ends the App.
            using var second = new GlobalHotkeyManager(_ => { });
            Assert.False(second.Register());
            bool exited = false;
            TestApp.Lifetime.Exit += (s, e) => exited = true;
            TestApp.ClickTray("Exit");
            Assert.True(exited);
            Assert.True(second.Register());
        }
    }
}
