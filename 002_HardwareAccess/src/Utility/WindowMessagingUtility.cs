/*
 * Finds another program's top-level window by its exact title and sends it WM_CLOSE, or a
 * WM_COMMAND that acts as if its OK or Cancel button were pressed. A request that cannot be
 * mapped, a missing user32 or a title with no window throws SoftwareOperationException.
 */
using System;
using System.Runtime.InteropServices;
using HardwareAccess.Domain.Enum;
using HardwareAccess.Exceptions;

namespace HardwareAccess.Utility
{
    /// <summary>
    /// Sends window messages to other programs' top-level windows (user32).
    /// </summary>
    public static class WindowMessagingUtility
    {
        private const uint WM_CLOSE = 0x0010;
        private const uint WM_COMMAND = 0x0111;
        private const int IDOK = 1;
        private const int IDCANCEL = 2;

        [DllImport("user32", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Closes the window with that title, or presses its dialog's OK or Cancel button.
        /// </summary>
        public static void SendWindowMessage(string windowTitle, WindowMessage message)
        {
            // The tuple is the message and its wParam. WM_CLOSE takes 0, while WM_COMMAND carries
            // the button ID, 1 for OK or 2 for Cancel.
            var (msg, command) = message switch
            {
                WindowMessage.CloseWindow => (WM_CLOSE, 0),
                WindowMessage.ButtonOk => (WM_COMMAND, IDOK),
                WindowMessage.ButtonCancel => (WM_COMMAND, IDCANCEL),
                _ => throw new SoftwareOperationException($"There is nothing to send for the window message {message}.")
            };

            IntPtr window;
            try
            {
                // A null class name matches a window of any class whose title equals windowTitle.
                window = FindWindow(null, windowTitle);
            }
            catch (DllNotFoundException e)
            {
                throw new SoftwareOperationException("Window messages cannot be sent on this system.", e);
            }
            if (window == IntPtr.Zero)
                throw new SoftwareOperationException($"No window titled '{windowTitle}' was found.");

            // SendMessage waits until the target window has handled the message, and its result is
            // ignored.
            SendMessage(window, msg, (UIntPtr)command, IntPtr.Zero);
        }
    }
}
