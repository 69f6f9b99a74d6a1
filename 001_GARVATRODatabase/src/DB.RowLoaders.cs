/*
 * Fills User and Track objects from the current row of a SQLite data reader. Each column is read
 * by a fixed ordinal and assigned only when it is not NULL, so a property whose column is NULL
 * keeps whatever value the object already held. The caller must already have moved the reader onto
 * a row, and its query must return the columns in the positions these ordinals assume. Integer
 * columns become enums by a direct cast and become booleans by comparing with 1. The same partial
 * class also holds static settings and the disposal path, which hands cleanup to terminate.
 */
using System;
using System.Text;
using System.Data.SQLite;
using static GARVATRO.Database.Common;
using System.Data;
using PELLERIX.Common;
using System.Linq.Expressions;
using System.Collections.Concurrent;

namespace GARVATRO.Database
{
    public partial class DB : IDisposable
    {
        /// <summary>
        /// Copies columns 0 to 47 of the current row into the given user, changing it in place.
        /// Ordinals 17 and 29 are not read, but the others keep their fixed positions, so any query
        /// feeding this method must keep every column where it is. The method returns true on every
        /// path that finishes; a value a reader Get call cannot convert ends the load with an
        /// exception instead.
        /// </summary>
        private bool loadUser(User user, SQLiteDataReader reader)
        {
            if (!reader.IsDBNull(0))
            {
                user.ID = reader.GetInt32(0);
            }

            if (!reader.IsDBNull(1))
            {
                user.Name = reader.GetString(1);
            }

            if (!reader.IsDBNull(2))
            {
                user.ParentID = reader.GetInt32(2);
            }

            if (!reader.IsDBNull(3))
            {
                // Convert.ToDateTime parses the text with the current culture. Text it cannot
                // parse throws FormatException out of loadUser, unlike the Modified column in
                // loadTrack, where the exception is caught.
                DateTime dt = Convert.ToDateTime(reader.GetString(3));
                user.Birthday = dt;
            }

            if (!reader.IsDBNull(4))
            {
                user.City = reader.GetString(4);
            }

            if (!reader.IsDBNull(5))
            {
                // The cast does no range check. A stored 7 becomes (EnergyUnit)7 even if no member
                // of the enum has that value, and the same holds for the other enum columns here.
                user.EnergyUnit = (EnergyUnit)reader.GetInt32(5);
            }

            if (!reader.IsDBNull(6))
            {
                user.ExportDir = reader.GetString(6);
            }

            if (!reader.IsDBNull(7))
            {
                user.FirstName = reader.GetString(7);
            }

            if (!reader.IsDBNull(8))
            {
                user.Gender = (UserGender)reader.GetInt32(8);
            }

            if (!reader.IsDBNull(9))
            {
                user.Height = reader.GetDouble(9);
            }

            if (!reader.IsDBNull(10))
            {
                user.MemorySlot = (MemorySlot)reader.GetInt32(10);
            }

            if (!reader.IsDBNull(11))
            {
                user.setPasswordDB(reader.GetString(11));
            }

            if (!reader.IsDBNull(12))
            {
                user.RouteUnit = (RouteUnit)reader.GetInt32(12);
            }

            if (!reader.IsDBNull(13))
            {
                user.Street = reader.GetString(13);
            }

            if (!reader.IsDBNull(14))
            {
                user.Weight = reader.GetDouble(14);
            }

            if (!reader.IsDBNull(15))
            {
                user.LimitPower = reader.GetInt32(15);
            }

            if (!reader.IsDBNull(16))
            {
                user.LimitPulse = reader.GetInt32(16);
            }

            if (!reader.IsDBNull(18))
            {
                user.PowerFactor = reader.GetInt32(18);
            }

            if (!reader.IsDBNull(19))
            {
                user.LimitSpeed = reader.GetInt32(19);
            }

            if (!reader.IsDBNull(20))
            {
                user.FolderName = reader.GetString(20);
            }

            if (!reader.IsDBNull(21))
            {
                user.MinLimitPower = reader.GetInt32(21);
            }

            if (!reader.IsDBNull(22))
            {
                // Only an exact 1 gives true: 1 becomes true, while 0, 2 or -1 become false. Every
                // flag column in both loaders follows this rule.
                user.EnableGradeFromPitchCross = reader.GetInt32(22) == 1;
            }

            if (!reader.IsDBNull(23))
            {
                user.PortalUsername = reader.GetString(23);
            }

            if (!reader.IsDBNull(24))
            {
                user.PortalPassword = reader.GetString(24);
            }

            if (!reader.IsDBNull(25))
            {
                user.GearSet = (GearSet)reader.GetInt32(25);
            }

            if (!reader.IsDBNull(26))
            {
                user.UseAutoGear = reader.GetInt32(26) == 1;
            }

            if (!reader.IsDBNull(27))
            {
                user.MaxPowerAutoGear = reader.GetInt32(27);
            }

            if (!reader.IsDBNull(28))
            {
                user.LimitPowerCross = reader.GetInt32(28);
            }

            if (!reader.IsDBNull(30))
            {
                user.PowerFactorCross = reader.GetInt32(30);
            }

            if (!reader.IsDBNull(31))
            {
                user.MinLimitPowerCross = reader.GetInt32(31);
            }

            if (!reader.IsDBNull(32))
            {
                user.UseAutoGearCross = reader.GetInt32(32) == 1;
            }

            if (!reader.IsDBNull(33))
            {
                user.MaxAutoGearPowerCross = reader.GetInt32(33);
            }

            if (!reader.IsDBNull(34))
            {
                user.CustomMaxPulse = reader.GetInt32(34);
            }

            if (!reader.IsDBNull(35))
            {
                user.SpeedUnit = (SpeedUnit)reader.GetInt32(35);
            }

            if (!reader.IsDBNull(36))
            {
                user.WeightInputReminder = reader.GetInt32(36);
            }

            if (!reader.IsDBNull(37))
            {
                user.SportType = (SportTypeEnum)reader.GetInt32(37);
            }
        
            if (!reader.IsDBNull(38))
            {
                user.IdlePulse = reader.GetInt32(38);
            }

            if (!reader.IsDBNull(39))
            {
                user.KettFitUsername = reader.GetString(39);
            }

            if (!reader.IsDBNull(40))
            {
                user.KettFitPassword = reader.GetString(40);
            }

            if (!reader.IsDBNull(41))
            {
                user.ExternalKey = reader.GetString(41);
            }

            if (!reader.IsDBNull(42))
            {
                user.Alias = reader.GetString(42);
            }

            if (!reader.IsDBNull(43))
            {
                user.GUID = reader.GetString(43);
            }

            if (!reader.IsDBNull(44))
            {
                // Both sync version columns are read as 64-bit integers, so values above the Int32
                // range load without overflow.
                user.SyncVersion = reader.GetInt64(44);
            }

            if (!reader.IsDBNull(45))
            {
                user.LastSyncVersion = reader.GetInt64(45);
            }

            if (!reader.IsDBNull(46))
            {
                user.SyncUser = reader.GetInt32(46) == 1;
            }

            if (!reader.IsDBNull(47))
            {
                user.HeartRateDevice = reader.GetString(47);
            }

            return true;
        }

        /// <summary>
        /// Copies columns 0 to 22 of the current row into the given track, with the same rule that
        /// NULL leaves a property untouched. The three ID columns are read as Int64, whereas
        /// loadUser reads the user ID as Int32. The method returns true on every path that
        /// finishes.
        /// </summary>
        private bool loadTrack(Track track, SQLiteDataReader reader)
        {
            if (!reader.IsDBNull(0))
            {
                track.TrackID = reader.GetInt64(0);
            }

            if (!reader.IsDBNull(1))
            {
                track.CourseID = reader.GetInt64(1);
            }

            if (!reader.IsDBNull(2))
            {
                track.UserID = reader.GetInt64(2);
            }

            if (!reader.IsDBNull(3))
            {
                track.Name = reader.GetString(3);
            }

            if (!reader.IsDBNull(4))
            {
                track.CourseType = (CourseType)reader.GetInt32(4);
            }

            if (!reader.IsDBNull(5))
            {
                track.Length = reader.GetDouble(5);
            }

            if (!reader.IsDBNull(6))
            {
                track.Comment1 = reader.GetString(6);
            }

            if (!reader.IsDBNull(7))
            {
                track.Comment2 = reader.GetString(7);
            }

            if (!reader.IsDBNull(8))
            {
                track.FilePath = reader.GetString(8);
            }

            // A start point is built only when both coordinates are present. If either one is
            // NULL, Start keeps its previous value rather than receiving half a point.
            if (!reader.IsDBNull(9) && !reader.IsDBNull(10))
            {
                DBPoint2D dbp = new DBPoint2D(reader.GetDouble(9), reader.GetDouble(10));
                track.Start = dbp;
            }

            if (!reader.IsDBNull(11))
            {
                // A date text that fails to parse is swallowed here. Modified then keeps its
                // previous value, and the remaining columns still load.
                try
                {
                    DateTime dt = Convert.ToDateTime(reader.GetString(11));
                    track.Modified = dt;
                }
                catch (Exception)
                {
                }
            }
            if (!reader.IsDBNull(12))
            {
                track.OnlineCourse = reader.GetInt32(12) == 1;
            }

            if (!reader.IsDBNull(13))
            {
                track.VirtualDirectory = reader.GetString(13);
            }
            if (!reader.IsDBNull(14))
            {
                track.Customizable = reader.GetInt32(14) == 1;
            }
            if (!reader.IsDBNull(15))
            {
                track.HasRLV = reader.GetInt32(15) == 1;
            }
            if (!reader.IsDBNull(16))
            {
                track.Country = reader.GetString(16);
            }
            if (!reader.IsDBNull(17))
            {
                track.MinGrade = reader.GetDouble(17);
            }
            if (!reader.IsDBNull(18))
            {
                track.MaxGrade = reader.GetDouble(18);
            }
            if (!reader.IsDBNull(19))
            {
                track.HeightDifference = reader.GetDouble(19);
            }
            if (!reader.IsDBNull(20))
            {
                track.HeightUp = reader.GetDouble(20);
            }
            if (!reader.IsDBNull(21))
            {
                track.HeightDown = reader.GetDouble(21);
            }
            if (!reader.IsDBNull(22))
            {
                track.GUID = reader.GetString(22);
            }

            // Reaching this line means every present column was assigned. Conversion errors, other
            // than the caught date error, have already left the method as exceptions.
            return true;

        }



        /// <summary>
        /// These fields are static, so every DB object shares one copy of each. None of them is
        /// readonly, so any code in the class can change them while the program runs.
        /// </summary>
        private static int TABLE_COUNT = 21;
        private static int INDEX_COUNT = 13;
        private static double CURRENT_DB_VERSION = 2.41;
        private static int VALUETYPE_INTEGER = 1;
        private static int VALUETYPE_FLOAT = 2;
        private static int VALUETYPE_TEXT = 3;
        /// <summary>
        /// Because this label is public, static and not readonly, code outside the class can
        /// reassign it. Every later reader then sees the new text.
        /// </summary>
        public static string LABEL_IMPORTED_USERS = "Importierte Benutzer";
        
        /// <summary>
        /// Both fields are static and start out as false and null. Their state is therefore shared
        /// by all DB objects, not held per connection.
        /// </summary>
        private static bool killed = false;
        private static DB instance = null;

        /// <summary>
        /// Stops the background worker (after the jobs already queued) and closes the connection.
        /// </summary>
        private void ReleaseResources()
        {
            terminate();
        }

        /// <summary>
        /// This is the standard dispose pattern. When disposing is true, ReleaseResources runs;
        /// when it is false, nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            // Resources are released first, and finalization is suppressed only afterwards. If
            // ReleaseResources throws, SuppressFinalize is not reached.
            Dispose(true);
            // GC.SuppressFinalize tells the runtime that this object needs no finalization. It has
            // an effect only when the type or a subclass declares a finalizer.
            GC.SuppressFinalize(this);
        }
    }

    
}
