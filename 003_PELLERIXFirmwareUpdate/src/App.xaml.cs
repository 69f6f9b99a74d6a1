/*
 * Sets the thread's culture before any window is built, calls the device layer's initializeDevice
 * at startup, and at exit assigns null to DataModel.Device so that its setter disposes any open
 * device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using GARVATRO.Device;
using System.Resources;
using System.Globalization;
using System.Threading;

namespace PELLERIX.FirmwareUpdate
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private App()
        {
            string lang = "en";

            List<string> args = new List<string>();
            args.AddRange(System.Environment.GetCommandLineArgs());
            // German is chosen if any argument is exactly "/de" or a file named lang.de exists in
            // the current working directory; otherwise English stays. Both culture settings are
            // set, so formatting and resource lookup agree.
            if (args.Contains("/de") || File.Exists("lang.de"))
                lang = "de";
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(lang);
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(lang);
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {

        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            DataModel.Instance.Device = null;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            GARVATRO.Device.Common.initializeDevice();
        }
    }
}
