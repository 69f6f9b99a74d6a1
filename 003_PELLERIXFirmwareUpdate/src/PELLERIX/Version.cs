using System;

namespace PELLERIX
{
    class Version
    {
        public const string Company = "Sample Software Studio";
        public const string Copyright_2018 = "Copyright © 2018 Jane Sample";
        public const string Copyright_2017 = "Copyright © 2017-2018 Jane Sample";
        public const string Copyright_2016 = "Copyright © 2016-2018 Jane Sample";
        public const string Copyright_2015 = "Copyright © 2015-2018 Jane Sample";
        public const string Copyright_2014 = "Copyright © 2014-2018 Jane Sample";
        public const string Copyright_2013 = "Copyright © 2013-2018 Jane Sample";
        public const string Copyright_2012 = "Copyright © 2012-2018 Jane Sample";
        public const string Copyright_2011 = "Copyright © 2011-2018 Jane Sample";
        public const string Copyright_2010 = "Copyright © 2010-2018 Jane Sample";
        public const string Copyright_2009 = "Copyright © 2009-2018 Jane Sample";

        /// <summary>
        /// Being const strings, these parts can be joined into other constant expressions at
        /// compile time.
        /// </summary>
        public const string LibraryBuildVersion = "155";

        public const string FirmwareUpdateVersion = "85";

        public const string GARVATROVersion = "15";
        /// <summary>
        /// Some tools carry an integer form next to their string parts, for use where numbers must
        /// be compared.
        /// </summary>
        public const int GARVATROIntVersion = 20515;

        public const string GARVATRO3Version = "0";
        public const int GARVATRO3IntVersion = 30000;

        public const string GARVATROServerVersion = "32";

        public const string RaceViewerSubVersion = "6";
        public const string RaceViewerBuildNumber = "28";

        public const string ControlPointVersion = "6";

        public const string CBWSubVersion = "2";
        public const string CBWBuildNumber = "7";

        public const string KWTremoteSubVersion = "2";
        public const string KWTremoteBuildNumber = "6";
        public const int KWTremoteIntVersion = 10206;

        public const string KWTmobileSubVersion = "0";
        public const string KWTmobileBuildNumber = "1";
        public const int KWTmobileIntVersion = 30001;

        public const string KWTDBUtilSubVersion = "4";
        public const string KWTDBUtilBuildNumber = "4";

        public const string RLVToolSubVersion = "1";
        public const string RLVToolBuildNumber = "1";

        public const string MTSSupportToolSubVersion = "0";
        public const string MTSSupportToolBuildNumber = "9";

    }
}
