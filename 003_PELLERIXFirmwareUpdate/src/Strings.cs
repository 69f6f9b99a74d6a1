using System.Globalization;
using System.Resources;

namespace PELLERIX.FirmwareUpdate
{
    /// <summary>
    /// The texts App.xaml puts into the application resources. English is in Strings.resx,
    /// German in Strings.de.resx; the ResourceManager picks them by the current UI culture,
    /// which App() sets to "de" or "en" before App.xaml is loaded.
    /// </summary>
    public class Strings
    {
        private static ResourceManager resourceMan;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("PELLERIX.FirmwareUpdate.Strings", typeof(Strings).Assembly);
                return resourceMan;
            }
        }

        /// <summary>{0} is the program's version.</summary>
        public static string LABEL_VERSION
        {
            get { return ResourceManager.GetString("LABEL_VERSION", CultureInfo.CurrentUICulture); }
        }

        /// <summary>Shown instead of the device ID when the console reports inconsistent firmware.</summary>
        public static string ERROR_INCONSISTENCE_FIRMWARE
        {
            get { return ResourceManager.GetString("ERROR_INCONSISTENCE_FIRMWARE", CultureInfo.CurrentUICulture); }
        }

        public static string APP_TITLE
        {
            get { return ResourceManager.GetString("APP_TITLE", CultureInfo.CurrentUICulture); }
        }

        /// <summary>{0} is the result the console reported for the update.</summary>
        public static string ERROR_FIRMWARE
        {
            get { return ResourceManager.GetString("ERROR_FIRMWARE", CultureInfo.CurrentUICulture); }
        }
    }
}
