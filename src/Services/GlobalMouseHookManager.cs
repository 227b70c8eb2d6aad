using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Threading;

namespace ZalraTor.Services
{
    /// <summary>
    /// Double-click look-up on X11: listens to every mouse button press (XInput2 raw events on the
    /// root window, without grabbing the pointer) and, after a left double-click, passes the selected
    /// text to the callback on the UI thread.
    /// </summary>
    public class GlobalMouseHookManager : IDisposable
    {
        private const int GenericEvent = 35, XI_RawButtonPress = 15, XIAllMasterDevices = 1;
        private const int DoubleClickMilliseconds = 500, DoubleClickDistance = 5;

        private readonly Action<string> _callback;
        private readonly GlobalHotkeyManager? _hotkeyManager;
        private IntPtr _display;
        private int _xiOpcode;
        private Thread? _thread;
        private volatile bool _running;
        private ulong _lastPressTime;
        private int _lastX, _lastY;

        public GlobalMouseHookManager(Action<string> callback, GlobalHotkeyManager? hotkeyManager)
        {
            _callback = callback;
            _hotkeyManager = hotkeyManager;
        }

        /// <summary>
        /// Starts listening; returns false where there is no X display or no XInput2.
        /// </summary>
        public bool Register()
        {
            _display = NativeMethods.XOpenDisplay(IntPtr.Zero);
            if (_display == IntPtr.Zero) return false;

            int major = 2, minor = 2;
            if (!NativeMethods.XQueryExtension(_display, "XInputExtension", out _xiOpcode, out _, out _) ||
                NativeMethods.XIQueryVersion(_display, ref major, ref minor) != 0)
            {
                NativeMethods.XCloseDisplay(_display);
                _display = IntPtr.Zero;
                Console.WriteLine("⚠️ Failed to start double-click look-up: no XInput2");
                return false;
            }

            var maskBytes = Marshal.AllocHGlobal(2);
            Marshal.WriteInt16(maskBytes, unchecked((short)(1 << XI_RawButtonPress)));
            var mask = new NativeMethods.XIEventMask { DeviceId = XIAllMasterDevices, MaskLength = 2, Mask = maskBytes };
            NativeMethods.XISelectEvents(_display, NativeMethods.XDefaultRootWindow(_display), ref mask, 1);
            NativeMethods.XFlush(_display);
            Marshal.FreeHGlobal(maskBytes);

            _running = true;
            _thread = new Thread(WatchMouse) { IsBackground = true, Name = "GlobalMouseHook" };
            _thread.Start();
            Console.WriteLine("✓ Double-click look-up started");
            return true;
        }

        private void WatchMouse()
        {
            var xEvent = Marshal.AllocHGlobal(NativeMethods.XEventSize);
            while (_running)
            {
                while (_running && NativeMethods.XPending(_display) > 0)
                {
                    NativeMethods.XNextEvent(_display, xEvent);
                    // XGenericEventCookie: type, then extension at 32 and evtype at 36.
                    if (Marshal.ReadInt32(xEvent) != GenericEvent || Marshal.ReadInt32(xEvent, 32) != _xiOpcode ||
                        Marshal.ReadInt32(xEvent, 36) != XI_RawButtonPress || !NativeMethods.XGetEventData(_display, xEvent))
                    {
                        continue;
                    }
                    // XIRawEvent: time at 40, detail (the button) at 56.
                    var data = Marshal.ReadIntPtr(xEvent, 48);
                    var time = (ulong)Marshal.ReadInt64(data, 40);
                    var button = Marshal.ReadInt32(data, 56);
                    NativeMethods.XFreeEventData(_display, xEvent);
                    if (button == 1)
                    {
                        OnLeftPress(time);
                    }
                }
                Thread.Sleep(20);
            }
            Marshal.FreeHGlobal(xEvent);
        }

        private void OnLeftPress(ulong time)
        {
            NativeMethods.XQueryPointer(_display, NativeMethods.XDefaultRootWindow(_display), out _, out _, out var x, out var y, out _, out _, out _);
            bool isDoubleClick = time - _lastPressTime <= DoubleClickMilliseconds &&
                                 Math.Abs(x - _lastX) <= DoubleClickDistance && Math.Abs(y - _lastY) <= DoubleClickDistance;
            // A third press starts a new pair.
            _lastPressTime = isDoubleClick ? 0 : time;
            _lastX = x;
            _lastY = y;
            if (!isDoubleClick) return;

            // Gives the program under the pointer time to select the word.
            Thread.Sleep(150);
            var text = _hotkeyManager?.GetSelectedText();
            if (!string.IsNullOrWhiteSpace(text))
            {
                Dispatcher.UIThread.Post(() => _callback(text));
            }
        }

        /// <summary>
        /// Stops listening and ends the thread.
        /// </summary>
        public void Dispose()
        {
            _running = false;
            _thread?.Join();
            if (_display != IntPtr.Zero)
            {
                NativeMethods.XCloseDisplay(_display);
                _display = IntPtr.Zero;
            }
        }
    }
}
