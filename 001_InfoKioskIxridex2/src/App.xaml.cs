/*
 * Enforces a single running instance, then loads the InfoKioskSettings section of appsettings.json
 * into the static Settings that MainWindow reads for its start URL and clipboard key.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace InfoKioskIxridex2
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Stays null if startup exits early on a duplicate instance.
        /// </summary>
        public static InfoKioskSettings Settings { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The count includes this process itself, so more than one same-named process means
            // another copy is running.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Count() > 1)
            {
                // An instance is already running.
                Console.WriteLine("Error. Application already running. Shutting down.");
                Application.Current.Shutdown();
                return;
            }
            
            var builder = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json");

            IConfiguration config = builder.Build();

            Settings = new InfoKioskSettings();
            config.GetSection("InfoKioskSettings").Bind(Settings);

            base.OnStartup(e);
        }
    }
}
