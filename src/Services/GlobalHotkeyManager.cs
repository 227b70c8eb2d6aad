/*
 * Catches Ctrl+Alt+D anywhere on an X11 desktop and hands the PRIMARY selection to a callback.
 * Register grabs the key on the root window over its own display connection and starts a
 * background thread that polls that connection. Each key press seen there reads the selection and
 * posts it to the UI thread. GetSelectedText opens a short-lived connection on each call, so both
 * the polling thread and the mouse hook can call it. Dispose stops the thread before the grab is
 * released, because the thread reads that same connection.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Threading;

namespace ZalraTor.Services
{
    /// <summary>
    /// The global hotkey Ctrl+Alt+D on X11: a press passes the selected text (the PRIMARY
    /// selection) to the callback on the UI thread.
    /// </summary>
    public class GlobalHotkeyManager : IDisposable
    {
        private const int ControlMask = 1 << 2, Mod1Mask = 1 << 3, LockMask = 1 << 1, Mod2Mask = 1 << 4;
        private const int KeyPress = 2, SelectionNotify = 31;
        /// <summary>
        /// A key grab matches the modifier state exactly, so Ctrl+Alt+D is grabbed once for each of
        /// these four lock states; that way it still fires with CapsLock or NumLock on.
        /// </summary>
        private static readonly int[] _lockCombinations = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
        /// <summary>
        /// Held in a static field so the delegate lives as long as the native pointer Xlib keeps to
        /// it. Any X error while it is installed sets the flag, such as a key already grabbed by
        /// another client.
        /// </summary>
        private static readonly NativeMethods.XErrorHandler _errorHandler = (display, error) => { _grabFailed = true; return 0; };
        private static bool _grabFailed;

        private readonly Action<string> _callback;
        private IntPtr _display;
        private IntPtr _rootWindow;
        private int _keycode;
        private Thread? _thread;
        /// <summary>
        /// Volatile so the waiting thread sees Dispose's false without a lock.
        /// </summary>
        private volatile bool _running;

        public GlobalHotkeyManager(Action<string> callback)
        {
            _callback = callback;
        }

        /// <summary>
        /// Grabs Ctrl+Alt+D on the root window, also with NumLock or CapsLock on. Returns false
        /// where there is no X display or the grab is refused.
        /// </summary>
        public bool Register()
        {
            // A null name connects to the display named by the DISPLAY environment variable; zero
            // means no X server could be reached.
            _display = NativeMethods.XOpenDisplay(IntPtr.Zero);
            if (_display == IntPtr.Zero) return false;

            _rootWindow = NativeMethods.XDefaultRootWindow(_display);
            _keycode = NativeMethods.XKeysymToKeycode(_display, 0x64); // XK_d
            _grabFailed = false;
            var previousHandler = NativeMethods.XSetErrorHandler(Marshal.GetFunctionPointerForDelegate(_errorHandler));
            foreach (var locks in _lockCombinations)
            {
                // Modes 1 are GrabModeAsync, so other input keeps flowing while the grab is held.
                NativeMethods.XGrabKey(_display, _keycode, ControlMask | Mod1Mask | locks, _rootWindow, false, 1, 1);
            }
            // Grab errors come back asynchronously. XSync waits until the server has handled every
            // grab, so any error reaches this handler before the previous one is restored.
            NativeMethods.XSync(_display, false);
            NativeMethods.XSetErrorHandler(previousHandler);

            if (_grabFailed)
            {
                // Undoes whichever grabs did succeed and closes the connection, leaving _display
                // zero so Dispose does nothing more.
                Release();
                return false;
            }

            _running = true;
            // Background so it never keeps the process alive at exit.
            _thread = new Thread(WaitForHotkey) { IsBackground = true, Name = "GlobalHotkey" };
            _thread.Start();
            return true;
        }

        private void WaitForHotkey()
        {
            var xEvent = Marshal.AllocHGlobal(NativeMethods.XEventSize);
            while (_running)
            {
                // Polling XPending with short sleeps, instead of blocking in XNextEvent, lets the
                // loop notice _running turn false after its current pass.
                while (_running && NativeMethods.XPending(_display) > 0)
                {
                    NativeMethods.XNextEvent(_display, xEvent);
                    if (Marshal.ReadInt32(xEvent) == KeyPress)
                    {
                        // Read here on the waiting thread, so any wait on the selection owner
                        // never blocks the UI.
                        var text = GetSelectedText();
                        Dispatcher.UIThread.Post(() => _callback(text));
                    }
                }
                Thread.Sleep(20);
            }
            Marshal.FreeHGlobal(xEvent);
        }

        /// <summary>
        /// Reads the PRIMARY selection as UTF-8 text through a connection of its own, so any thread
        /// may call it. Gives an empty string when nothing is selected or its owner does not answer.
        /// </summary>
        public string GetSelectedText()
        {
            // A connection of its own, closed in finally on every path, so no connection is shared
            // between threads.
            var display = NativeMethods.XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero) return string.Empty;

            var xEvent = Marshal.AllocHGlobal(NativeMethods.XEventSize);
            try
            {
                // An unmapped 1x1 window serves as the requestor that the selection owner writes
                // to; closing the connection removes it again.
                var window = NativeMethods.XCreateSimpleWindow(display, NativeMethods.XDefaultRootWindow(display), 0, 0, 1, 1, 0, 0, 0);
                var property = NativeMethods.XInternAtom(display, "ZALRATOR_SELECTION", false);
                NativeMethods.XConvertSelection(display, NativeMethods.XInternAtom(display, "PRIMARY", false),
                    NativeMethods.XInternAtom(display, "UTF8_STRING", false), property, window, IntPtr.Zero);
                // Sends the request now, because the loop below only checks events already
                // received.
                NativeMethods.XFlush(display);

                // The owner has a second to answer.
                for (int i = 0; i < 50; i++)
                {
                    // SelectionNotify reaches the requestor whatever its event mask, so the window
                    // needs no input selection.
                    if (NativeMethods.XCheckTypedWindowEvent(display, window, SelectionNotify, xEvent))
                    {
                        // XSelectionEvent.property is None when there is no selection.
                        if (Marshal.ReadIntPtr(xEvent, 56) == IntPtr.Zero) return string.Empty;

                        // Length counts 32-bit units, so 1 << 16 reads at most 65536 × 4 = 262144
                        // bytes and longer text is cut. Delete true removes the property after
                        // reading, and IntPtr.Zero accepts any type.
                        NativeMethods.XGetWindowProperty(display, window, property, 0, 1 << 16, true, IntPtr.Zero,
                            out _, out _, out var itemCount, out _, out var data);
                        if (data == IntPtr.Zero) return string.Empty;
                        // In 8-bit format itemCount is the byte count, so exactly those bytes are
                        // decoded.
                        var text = Marshal.PtrToStringUTF8(data, (int)itemCount);
                        NativeMethods.XFree(data);
                        return text;
                    }
                    Thread.Sleep(20);
                }
                return string.Empty;
            }
            finally
            {
                Marshal.FreeHGlobal(xEvent);
                NativeMethods.XCloseDisplay(display);
            }
        }

        /// <summary>
        /// Removes the same four grabs that Register made and closes the connection; zeroing
        /// _display keeps it from being closed twice.
        /// </summary>
        private void Release()
        {
            foreach (var locks in _lockCombinations)
            {
                NativeMethods.XUngrabKey(_display, _keycode, ControlMask | Mod1Mask | locks, _rootWindow);
            }
            NativeMethods.XCloseDisplay(_display);
            _display = IntPtr.Zero;
        }

        /// <summary>
        /// Ends the waiting thread and releases the grab.
        /// </summary>
        public void Dispose()
        {
            // Cleared before Join so the thread leaves its loop; the connection it polls is closed
            // only after the thread has stopped.
            _running = false;
            _thread?.Join();
            if (_display != IntPtr.Zero)
            {
                Release();
            }
        }
    }

    /// <summary>
    /// The calls into libX11 and libXi that the hotkey and the mouse hook make.
    /// </summary>
    internal static class NativeMethods
    {
        private const string LibX11 = "libX11.so.6", LibXi = "libXi.so.6";
        /// <summary>
        /// Xlib's XEvent union is 24 longs, which is 192 bytes on 64-bit systems.
        /// </summary>
        public const int XEventSize = 192;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

        [DllImport(LibX11)] public static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport(LibX11)] public static extern int XCloseDisplay(IntPtr display);
        [DllImport(LibX11)] public static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport(LibX11)] public static extern byte XKeysymToKeycode(IntPtr display, nint keysym);
        [DllImport(LibX11)] public static extern int XGrabKey(IntPtr display, int keycode, int modifiers, IntPtr window, bool ownerEvents, int pointerMode, int keyboardMode);
        [DllImport(LibX11)] public static extern int XUngrabKey(IntPtr display, int keycode, int modifiers, IntPtr window);
        [DllImport(LibX11)] public static extern IntPtr XSetErrorHandler(IntPtr handler);
        [DllImport(LibX11)] public static extern int XSync(IntPtr display, bool discard);
        [DllImport(LibX11)] public static extern int XFlush(IntPtr display);
        [DllImport(LibX11)] public static extern int XPending(IntPtr display);
        [DllImport(LibX11)] public static extern int XNextEvent(IntPtr display, IntPtr xEvent);
        [DllImport(LibX11)] public static extern bool XCheckTypedWindowEvent(IntPtr display, IntPtr window, int eventType, IntPtr xEvent);
        [DllImport(LibX11)] public static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint borderWidth, IntPtr border, IntPtr background);
        [DllImport(LibX11)] public static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport(LibX11)] public static extern int XConvertSelection(IntPtr display, IntPtr selection, IntPtr target, IntPtr property, IntPtr requestor, IntPtr time);
        [DllImport(LibX11)] public static extern int XGetWindowProperty(IntPtr display, IntPtr window, IntPtr property, nint offset, nint length, bool delete, IntPtr requestedType,
            out IntPtr actualType, out int actualFormat, out IntPtr itemCount, out IntPtr bytesAfter, out IntPtr data);
        [DllImport(LibX11)] public static extern int XFree(IntPtr data);
        [DllImport(LibX11)] public static extern bool XQueryPointer(IntPtr display, IntPtr window, out IntPtr root, out IntPtr child, out int rootX, out int rootY, out int windowX, out int windowY, out uint mask);
        [DllImport(LibX11)] public static extern bool XQueryExtension(IntPtr display, string name, out int opcode, out int firstEvent, out int firstError);
        [DllImport(LibX11)] public static extern bool XGetEventData(IntPtr display, IntPtr cookie);
        [DllImport(LibX11)] public static extern void XFreeEventData(IntPtr display, IntPtr cookie);
        [DllImport(LibXi)] public static extern int XIQueryVersion(IntPtr display, ref int major, ref int minor);
        [DllImport(LibXi)] public static extern int XISelectEvents(IntPtr display, IntPtr window, ref XIEventMask masks, int count);

        /// <summary>
        /// Same layout as XInput2's XIEventMask: device id, mask length in bytes, and a pointer to
        /// the mask bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct XIEventMask
        {
            public int DeviceId;
            public int MaskLength;
            public IntPtr Mask;
        }
    }
}
