using System;
using System.Text;
using System.Security.Cryptography;

namespace GARVATRO.Database
{
    /// <summary>
    /// Shared values of the database library: the enums stored (as integers) in SQLite, XML and
    /// binary exports, the licence state, the binary export version and the password hash.
    /// </summary>
    public class Common
    {
        public enum CourseType { ctUnknown, ctFitness, ctHeightProfile, ctHeightProfile2 };
        public enum PWCResultMode { rm130 };
        public enum GearSet { gsRennrad, gsTourenrad };
        public enum ViewMode { vmUnknown };
        public enum ElementType { etUnknown };
        public enum ValueKey { vkName };
        public enum EnergyUnit { euJ, euKCal };
        // Imports that carry no gender take 1, the value of ugMale, the default of a new user.
        public enum UserGender { ugMale = 1 };
        public enum MemorySlot { msGuest };
        public enum RouteUnit { ruKM, ruMeilen };
        public enum SpeedUnit { suRoutePerHour, suMinutePerRoute, suSecondsPerRoute };
        public enum SportTypeEnum { stNone };

        /// <summary>
        /// Layout version written at the head of every binary export: 10001 added strokes and
        /// brake level, 10002 the start brake level of the settings, 10003 the user's heart-rate
        /// device.
        /// </summary>
        public const short BinaryExportVersion = 10003;

        /// <summary>
        /// Stands for "no password": an empty password is stored as the hash of this text.
        /// </summary>
        public const string EMPTY_PASSWORD = "<EMPTY>";

        /// <summary>
        /// The library is usable only once the binary library has passed its licence check.
        /// </summary>
        public static bool Initialized
        {
            get { return PELLERIX.Binary.Common.Initialized; }
        }

        /// <summary>
        /// MD5 hash of the UTF-8 text, as 32 lower-case hex digits.
        /// </summary>
        public static string createMD5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
