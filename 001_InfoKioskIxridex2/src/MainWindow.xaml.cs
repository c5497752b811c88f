/*
 * Shows the kiosk browser: WebView2 loads App.Settings.BrowseUrl when the window loads, with
 * browser shortcut keys and default context menus turned off. The code button opens the on-screen
 * keyboard and arms key capture until it loses focus, and typing the exit code then shuts the app
 * down. Another button copies the API key to the clipboard.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace InfoKioskIxridex2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool _isWritingCode = false;
        private string _keyInput = "";

        public MainWindow()
        {
            InitializeComponent();
            webView.CoreWebView2InitializationCompleted += WebView_Initialized;
            Loaded += MainWindow_Loaded;
        }

        private void WebView_Initialized(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            webView.Source = new Uri(App.Settings.BrowseUrl);
        }

        #region Event Handlers

        private void CopyApiKey_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Clipboard.SetText(App.Settings.ApiKey);
        }

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            CheckExitCode(e);
        }

        private void CheckExitCode(KeyEventArgs e)
        {
            if (!_isWritingCode)
            {
                return;
            }

            // Key.ToString yields the enum name, which can be several characters long, so one
            // press may add more than one character.
            _keyInput += e.Key.ToString();

            // Keeps only the last six characters, so an eight-character buffer drops its first two
            // and the code matches when typed at the end of any sequence.
            if (_keyInput.Length > 6)
                _keyInput = _keyInput.Substring(_keyInput.Length - 6, 6);

            if (_keyInput.ToLower() == "d1add3")
                Application.Current.Shutdown();
        }

        private void CodeButton_Click(object sender, RoutedEventArgs e)
        {
            _isWritingCode = true;
            _keyInput = "";
            OpenOnScreenKeyboard();
        }

        private void CodeButton_LostFocus(object sender, RoutedEventArgs e)
        {
            _isWritingCode = false;
        }

        #endregion

        #region Methods

        private static void OpenOnScreenKeyboard()
        {
            // A 32-bit process on 64-bit Windows is redirected away from System32, so Sysnative is
            // used to reach the native cmd.exe.
            var wow64 = System.Environment.Is64BitOperatingSystem && !System.Environment.Is64BitProcess;
            var systemPath = wow64 ? "Sysnative" : "System32";
            var windir = System.Environment.ExpandEnvironmentVariables("%windir%");
            using var process = Process.Start(new ProcessStartInfo()
            {
                FileName = System.IO.Path.Combine(windir, systemPath, "cmd.exe"),
                Arguments = "/c start osk.exe",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Blocks only until cmd returns, which it does after start launches osk.exe.
            process.WaitForExit();
        }

        #endregion
    }
}
