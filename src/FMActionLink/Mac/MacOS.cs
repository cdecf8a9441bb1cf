using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace FMActionLink.Mac
{
    // The one place that knows the game runs on macOS.
    internal static partial class MacOS
    {
        private const string LibObjc = "/usr/lib/libobjc.A.dylib";
        private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
        private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        private const string LibSystem = "/usr/lib/libSystem.B.dylib";

        public static readonly bool Running = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        // The arm64 calling convention is not the x86_64 one: a struct result arrives in
        // registers and is sent by objc_msgSend, while on x86_64 it is written through
        // a hidden pointer argument, which objc_msgSend_stret handles.
        // One import per convention, chosen once here.
        private static readonly bool X64 = RuntimeInformation.ProcessArchitecture == Architecture.X64;

        // The user's real folder. Prefer $HOME over the OS profile.
        private static string Home
        {
            get
            {
                var home = Environment.GetEnvironmentVariable("HOME");
                // An unset or empty HOME falls back to the OS profile.
                return !string.IsNullOrEmpty(home) ? home : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
        }

        public static string Documents => Path.Combine(Home, "Documents");

        public static string SportsInteractive => Path.Combine(
            Home, "Library", "Application Support", "Sports Interactive");

        /// <summary>
        /// Only "~" or a "~/" prefix is expanded, so "~/Music" becomes Home + "/Music". "~other"
        /// and null pass through unchanged.
        /// </summary>
        public static string ExpandHome(string path) =>
            path != null && (path == "~" || path.StartsWith("~/", StringComparison.Ordinal))
                ? Home + path.Substring(1)
                : path;

        public static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

        /// <summary>
        /// The trailing slash is trimmed so "Game.app/" still counts as a bundle.
        /// </summary>
        private static bool IsAppBundle(string path) =>
            Directory.Exists(path) && path.TrimEnd('/').EndsWith(".app", StringComparison.OrdinalIgnoreCase);

        // Without arguments the target goes to `open`. With arguments, an .app bundle
        // goes through `open -a ... --args`, while a loose executable is started directly
        // from its own folder.
        public static void Open(string target, string arguments = null)
        {
            if (string.IsNullOrWhiteSpace(arguments))
            {
                Start("/usr/bin/open", Quote(target), null);
            }
            else if (IsAppBundle(target))
            {
                // Arguments are passed verbatim, unquoted, after --args.
                Start("/usr/bin/open", "-a " + Quote(target) + " --args " + arguments, null);
            }
            else
            {
                // Runs with the executable's own folder as working directory. A null or empty
                // folder leaves the default.
                Start(target, arguments, Path.GetDirectoryName(target));
            }
        }

        private static void Start(string program, string arguments, string folder)
        {
            // Edits to Environment only reach the child when UseShellExecute is false.
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
            if (!string.IsNullOrEmpty(folder)) start.WorkingDirectory = folder;

            // Loader variables (DYLD_*) and whatever Doorstop injects into the game
            // must not be inherited by the launched process.
            foreach (var variable in new List<string>(start.Environment.Keys))
            {
                if (variable.StartsWith("DYLD_", StringComparison.Ordinal) ||
                    variable.StartsWith("DOORSTOP_", StringComparison.Ordinal))
                {
                    start.Environment.Remove(variable);
                }
            }

            // Only the Process handle is disposed. The child is not waited on.
            using (Process.Start(start)) { }
        }

        /// <summary>
        /// Embedded double quotes are dropped so the path cannot close the quoted argument early. A
        /// path that really contains a quote is passed altered.
        /// </summary>
        private static string Quote(string path) => "\"" + path.Replace("\"", "") + "\"";

        // --- Cursor and window geometry, for fullscreen detection --------------------
        //
        // This drives the Objective-C runtime directly through P/Invoke.
        // Every call returns null on any failure, so failure degrades to "unknown"
        // and never to an error.
        private static uint task;
        /// <summary>
        /// Zero means not fetched yet. The port is asked for once and then cached.
        /// </summary>
        private static uint Task => task != 0 ? task : (task = mach_task_self());

        // Null when the memory cannot be read.
        public static byte[] ReadMemory(long address, int length)
        {
            // Returns null before allocating for a zero or negative length.
            if (length <= 0) return null;
            var into = new byte[length];
            return ReadMemory(address, into, length) ? into : null;
        }

        // Scratch-buffer form, so repeated reads do not allocate.
        public static bool ReadMemory(long address, byte[] into, int length)
        {
            // The length > into.Length check keeps the kernel write inside the array.
            if (!Running || address <= 0 || length <= 0 || into == null || length > into.Length) return false;
            // Pinned so the GC cannot move the array while the kernel writes into its address.
            var handle = GCHandle.Alloc(into, GCHandleType.Pinned);
            try
            {
                ulong read;
                // Zero is KERN_SUCCESS. A short read counts as failure, so callers never get a
                // partly filled buffer.
                return mach_vm_read_overwrite(Task, (ulong)address, (ulong)length, handle.AddrOfPinnedObject(), out read) == 0 && (long)read == length;
            }
            catch (Exception) { return false; }
            finally { handle.Free(); }
        }

        /// <summary>
        /// Doubles match CGFloat on both 64-bit architectures. Field order and types must mirror
        /// the native layout.
        /// </summary>
        private struct CGPoint { public double X, Y; }
        private struct CGRect  { public double X, Y, Width, Height; }

        [DllImport(LibObjc, EntryPoint = "objc_getClass")] private static extern nint objc_getClass(string name);
        [DllImport(LibObjc, EntryPoint = "sel_registerName")] private static extern nint sel_registerName(string name);

        private static nint Class(string name) => objc_getClass(name);
        private static nint Sel(string name) => sel_registerName(name);

        // objc_msgSend for void returns, BOOLs, integers, pointers and doubles: the same
        // entry point under any signature, which is why the struct-returning ones are
        // spelled out separately below.
        [DllImport(LibObjc, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector);
        [DllImport(LibObjc, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector, nuint index);
        [DllImport(LibObjc, EntryPoint = "objc_msgSend")] private static extern void SendVoid(nint receiver, nint selector);
        [DllImport(LibObjc, EntryPoint = "objc_msgSend")] private static extern void SendVoid(nint receiver, nint selector, nint argument);
        [DllImport(LibObjc, EntryPoint = "objc_msgSend")] private static extern void SendVoid(nint receiver, nint selector, byte flag);
        [DllImport(LibObjc, EntryPoint = "objc_msgSend")] private static extern byte SendBool(nint receiver, nint selector);
        [DllImport(LibObjc, EntryPoint = "objc_msgSend")] private static extern byte SendBool(nint receiver, nint selector, nint argument);
        [DllImport(LibObjc, EntryPoint = "objc_msgSend")] private static extern double SendDouble(nint receiver, nint selector);

        [DllImport(LibObjc, EntryPoint = "objc_msgSend")]
        private static extern CGRect SendRectArm(nint receiver, nint selector);

        [DllImport(LibObjc, EntryPoint = "objc_msgSend")]
        private static extern CGRect SendRectArm(nint receiver, nint selector, CGRect argument);

        [DllImport(LibObjc, EntryPoint = "objc_msgSend_stret")]
        private static extern CGRect SendRectX64(nint receiver, nint selector);

        [DllImport(LibObjc, EntryPoint = "objc_msgSend_stret")]
        private static extern CGRect SendRectX64(nint receiver, nint selector, CGRect argument);

        private static CGRect Rect(nint receiver, string selector) =>
            X64 ? SendRectX64(receiver, Sel(selector)) : SendRectArm(receiver, Sel(selector));

        private static CGRect Rect(nint receiver, string selector, CGRect argument) =>
            X64
                ? SendRectX64(receiver, Sel(selector), argument)
                : SendRectArm(receiver, Sel(selector), argument);

        [DllImport(LibSystem, EntryPoint = "mach_task_self")] private static extern uint mach_task_self();

        [DllImport(LibSystem, EntryPoint = "mach_vm_read_overwrite")]
        private static extern int mach_vm_read_overwrite(uint task, ulong address, ulong size, nint into, out ulong read);

        [DllImport(LibSystem, EntryPoint = "_dyld_image_count")] private static extern uint _dyld_image_count();
        [DllImport(LibSystem, EntryPoint = "_dyld_get_image_name")] private static extern nint _dyld_get_image_name(uint index);
        [DllImport(LibSystem, EntryPoint = "_dyld_get_image_header")] private static extern nint _dyld_get_image_header(uint index);

        [DllImport(CoreGraphics, EntryPoint = "CGEventCreate")] private static extern nint CGEventCreate(nint source);
        [DllImport(CoreGraphics, EntryPoint = "CGEventGetLocation")] private static extern CGPoint CGEventGetLocation(nint mouseEvent);
        [DllImport(CoreFoundation, EntryPoint = "CFRelease")] private static extern void CFRelease(nint value);

        private static bool OnMainThread() => SendBool(Class("NSThread"), Sel("isMainThread")) != 0;

        // The game's own window: the application's main window, else its key window; zero when it
        // has neither, as while it starts.
        private static nint GameWindow()
        {
            var app = Send(Class("NSApplication"), Sel("sharedApplication"));
            if (app == IntPtr.Zero) return IntPtr.Zero;
            var window = Send(app, Sel("mainWindow"));
            return window != IntPtr.Zero ? window : Send(app, Sel("keyWindow"));
        }

        // The cursor's position in global display coordinates, read from a freshly
        // created event that is released afterwards. Null on any failure.
        public static (int X, int Y)? CursorOnScreen()
        {
            if (!Running) return null;
            try
            {
                // A null source gives an event carrying the current cursor location.
                var evt = CGEventCreate(IntPtr.Zero);
                if (evt == IntPtr.Zero) return null;

                try
                {
                    var point = CGEventGetLocation(evt);
                    // Math.Round uses banker's rounding, so 2.5 becomes 2.
                    return ((int)Math.Round(point.X), (int)Math.Round(point.Y));
                }
                finally { CFRelease(evt); }
            }
            catch (Exception) { return null; }
        }

        // The game window's content area: X/Y is its origin measured from the top-left
        // of the main screen, Ratio converts points to Unity's screen units.
        // Returns null rather than guessing whenever the answer is not trustworthy.
        public static (double X, double Y, double Ratio)? GameArea(int unityScreenWidth)
        {
            if (!Running) return null;

            try
            {
                // NSWindow must be messaged on the main thread.
                if (!OnMainThread()) return null;

                var window = GameWindow();
                if (window == IntPtr.Zero) return null;

                // Miniaturized = closed from the player's point of view.
                if (SendBool(window, Sel("isMiniaturized")) != 0) return null;

                // The content rect excludes the title bar, so the origin is where drawing starts.
                var contentRect = Rect(window, "contentRectForFrameRect:", Rect(window, "frame"));

                // No screen means position unknown: refuse rather than guess.
                var screens = Send(Class("NSScreen"), Sel("screens"));
                // Send returns the count as nint, so zero screens compares equal to IntPtr.Zero.
                if (screens == IntPtr.Zero || Send(screens, Sel("count")) == IntPtr.Zero) return null;

                // Flip Y against the main screen's frame.
                var main = Rect(Send(screens, Sel("objectAtIndex:"), UIntPtr.Zero), "frame");
                // Cocoa measures from the bottom-left of the main screen, so Y is flipped to
                // measure from its top. Example: main frame Y 0 and height 1080, content Y 100 and
                // height 800, gives y = 1080 - 900 = 180.
                var y = main.Y + main.Height - (contentRect.Y + contentRect.Height);

                // Derive the ratio from the window itself whenever Unity's width is known,
                // otherwise from the window's backing scale factor.
                var ratio = unityScreenWidth > 0
                    ? contentRect.Width / unityScreenWidth
                    : 1.0 / Math.Max(1.0, SendDouble(window, Sel("backingScaleFactor")));

                return (contentRect.X, y, ratio);
            }
            catch (Exception) { return null; }
        }
    }
}
