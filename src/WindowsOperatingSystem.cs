/*
 * Thin wrappers over Win32 calls for focus lookup, thread id, DPI awareness and mouse hooks, plus
 * a SafeHandle that owns a mouse hook on the current thread. MouseHookHandle installs the hook in
 * its constructor and removes it when released. On each mouse button press, in client or
 * non-client areas, it asks GetFocusHandle which window has focus, and when that is a text box it
 * clears the main form's ActiveControl so the text box loses focus. GetFocusHandle falls back to
 * walking WinForms controls when user32 cannot be called.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;
using PRIVARA.Core;

namespace PRIVARA
{
    [SupportedOSPlatform("windows")]
    internal static partial class WindowsOperatingSystem
    {
        internal delegate nint HookProc(int code, nint wParam, nint lParam);

        /// <summary>
        /// Cleared the first time user32 cannot be called, after which GetFocus is never attempted
        /// again.
        /// </summary>
        private static bool hasUser32 = true;

        internal static nint GetFocusHandle()
        {
            if (hasUser32)
            {
                try
                {
                    return GetFocus();
                }
                catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
                {
                    hasUser32 = false;  // Mono: no user32, follow the focus down from the form that holds it
                }
            }
            // Starts at the open form containing focus and descends through the children that
            // contain focus; the deepest one's handle is returned, or zero when no form has focus.
            Control? control = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.ContainsFocus);
            while (control?.Controls.Cast<Control>().FirstOrDefault(child => child.ContainsFocus) is Control child)
            {
                control = child;
            }
            return control?.Handle ?? IntPtr.Zero;
        }

        /// <summary>
        /// Returns the native thread id, which SetWindowsHook needs, not the managed thread id.
        /// </summary>
        internal static int GetCurrentThreadID()
        {
            return GetCurrentThreadId();
        }

        /// <summary>
        /// Returns the raw HRESULT, zero on success.
        /// </summary>
        internal static int SetProcessIsDPIAware()
        {
            // https://learn.microsoft.com/en-us/windows/win32/api/shellscalingapi/ne-shellscalingapi-process_dpi_awareness
            return SetProcessDpiAwareness (1);  // Process DPI system aware
        }

        [DllImport("Shcore.dll")]
        private static extern int SetProcessDpiAwareness(int awareness);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint SetWindowsHookExW(int code, [MarshalAs(UnmanagedType.FunctionPtr)] HookProc? func, nint hInstance, int threadID);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint CallNextHookEx(nint hhook, int code, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        private static extern int UnhookWindowsHookEx(nint hhook);

        [DllImport("user32.dll")]
        private static extern nint GetFocus();

        [DllImport("kernel32.dll")]
        private static extern int GetCurrentThreadId();

        internal static nint SetWindowsHook (int code, HookProc? func, nint hInstance, int threadID)
        {
            return SetWindowsHookExW(code, func, hInstance, threadID);
        }

        internal static nint CallNextHook (nint hhook, int code, nint wParam, nint lParam)
        {
            return CallNextHookEx(hhook, code, wParam, lParam);
        }

        internal static nint UnhookWindowsHook(nint hhook)
        {
            return UnhookWindowsHookEx(hhook);
        }
    }

    internal sealed class MouseHookHandle : SafeHandle
    {
        private struct MouseHookStruct
        {
            public int X;
            public int Y;
            public nint hwnd;
            public uint wHitTestCode;
            public nint dwExtraInfo;
        }

        private const int WH_MOUSE = 7;
        private const int WM_LBUTTONDOWN = 0x201;
        private const int WM_MBUTTONDOWN = 0x207;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_XBUTTONDOWN = 0x20B;

        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int WM_NCMBUTTONDOWN = 0x00A7;
        private const int WM_NCRBUTTONDOWN = 0x00A4; 

        /// <summary>
        /// Static, so the delegate handed to native code stays reachable and is not collected while
        /// the hook is installed.
        /// </summary>
        private static WindowsOperatingSystem.HookProc? hookProc;

        internal MouseHookHandle() : base(IntPtr.Zero, true)
        {
            hookProc = this.EndTextBoxEditOnMouseClick;

            // A zero module handle with the current thread id installs a hook local to this
            // thread.
            this.handle = WindowsOperatingSystem.SetWindowsHook (WH_MOUSE, hookProc, IntPtr.Zero, WindowsOperatingSystem.GetCurrentThreadID());

            // On failure the handle stays zero, so IsInvalid is true and ReleaseHandle has nothing
            // to remove.
            if ( this.handle == IntPtr.Zero)
            {
                PRIVARAApplication.Message("Error enabling mouse hook, error code = " + Marshal.GetLastWin32Error().ToString());
            }
        }

        public override bool IsInvalid => this.handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            try
            {
                // UnhookWindowsHookEx returns nonzero on success; any exception counts as failure,
                // and the handle is zeroed either way so it is never released twice.
                return this.handle != IntPtr.Zero && WindowsOperatingSystem.UnhookWindowsHook(this.handle) != IntPtr.Zero;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                this.handle = IntPtr.Zero;
            }
        }

        private IntPtr EndTextBoxEditOnMouseClick(int code, IntPtr wParam, IntPtr lParam)
        {
            // Only code 0 carries a message to act on; other codes go straight to the next hook.
            if (code == 0)
            {
                // For a mouse hook, wParam holds the message identifier; each case below is a
                // button-down message.
                switch ((int)wParam)
                {
                    case WM_NCLBUTTONDOWN:
                    case WM_NCRBUTTONDOWN:
                    case WM_NCMBUTTONDOWN:
                    case WM_LBUTTONDOWN:
                    case WM_RBUTTONDOWN:
                    case WM_MBUTTONDOWN:
                    case WM_XBUTTONDOWN:
                        {
                            IntPtr c = WindowsOperatingSystem.GetFocusHandle();
                            if (c != IntPtr.Zero && Control.FromHandle(c) is TextBoxBase)
                            {
                                // Clearing ActiveControl moves focus off the text box, which ends
                                // the edit.
                                PRIVARAApplication.MainForm.ActiveControl = null;
                            }
                        }
                        break;

                    default:
                        break;
                }
            }

            // Every call, handled or not, is passed on so other hooks in the chain still see it.
            return WindowsOperatingSystem.CallNextHook(this.handle, code, wParam, lParam);
        }
    }
}
