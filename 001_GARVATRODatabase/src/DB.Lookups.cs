/*
 * Reads and writes SQLite rows for users, user groups, screen and status views, course progress,
 * tracks, track translations and body-weight entries, either building new objects or filling
 * objects the caller passes in. Each method that queries sqlCon directly first checks that the
 * connection exists and is open, then holds sqlConMutex while it works and releases it in a
 * finally block, so threads sharing the connection take turns. List readers put each row in its
 * own try/catch, so a row that fails to convert is left out and the other rows are still returned.
 * Single-object readers set the target's ID to -1 before reading, and it stays -1 when no row
 * matches. Weight and course-info times are stored as text in both local time and UTC, and a
 * missing UTC value is derived from the local one.
 */
using System.Diagnostics;
using System.Collections.Generic;

using System.Data.SQLite;
using System;


namespace GARVATRO.Database {
	public partial class DB : IDisposable {

		/// <summary>
		/// Returns the layout elements saved for one user and view mode, sorted by LineNum and then
		/// by ColNum within each line. The result is an empty list when the connection is missing
		/// or closed, or when no rows match.
		/// </summary>
		public List<UserView> getUserView(int userID, Common.ViewMode mode) {
			SQLiteDataReader reader;
			UserView view;
			
			// The list is created before the connection check, so a closed connection gives the
			// caller an empty list rather than null.
			List<UserView> views = new List<UserView>();
			
			// The open check runs before the mutex is taken, so it only covers a missing or closed
			// connection at the moment of the call.
			if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open) {

                try
                {

                    // The mutex is held from command creation until the reader is closed. If the
                    // query throws, the finally block still releases it, and the exception then
                    // reaches the caller because this method has no outer catch.
                    sqlConMutex.WaitOne();

                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    // The mode is both a filter and a selected column, so each row read back
                    // carries the mode that was asked for, unless that column is null.
                    cmd.CommandText = "SELECT ViewMode, ElementType, LineHeight, LineNum, ColNum, ColWidth, Visible FROM UserView WHERE PID = @pid AND ViewMode = @vm ORDER BY LineNum,ColNum";

                    cmd.Parameters.AddWithValue("pid", userID);
                    cmd.Parameters.AddWithValue("vm", (int)mode);

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {

                        // Each row is built inside its own try. If any getter throws, for example
                        // on a stored value of the wrong type, that row is skipped and the loop
                        // goes on to the next one.
                        try
                        {
                            view = new UserView();

                            // A null column is skipped, so the matching field keeps the value a
                            // new UserView starts with.
                            if (!reader.IsDBNull(0))
                                view.ViewMode = (Common.ViewMode)reader.GetInt32(0);

                            if (!reader.IsDBNull(1))
                                view.ElementType = (Common.ElementType)reader.GetInt32(1);

                            if (!reader.IsDBNull(2))
                                view.LineHeight = reader.GetDouble(2);

                            if (!reader.IsDBNull(3))
                                view.LineNum = reader.GetInt32(3);

                            if (!reader.IsDBNull(4))
                                view.ColNum = reader.GetInt32(4);

                            if (!reader.IsDBNull(5))
                                view.ColWidth = reader.GetDouble(5);

                            if (!reader.IsDBNull(6))
                            {
                                // Only the integer 1 counts as visible. A value of 0, 2 or any
                                // other number gives false.
                                bool visible = (reader.GetInt32(6) == 1);
                                view.Visible = visible;
                            }

                            // Add is inside the try, so a view whose later column failed is never
                            // added half-filled.
                            views.Add(view);

                        }
                        catch (Exception) { }
                    }

                    reader.Close();

                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
			}

			return views;

		}

        /// <summary>
        /// Returns one user's status elements sorted by Position. Unlike getUserView, no column is
        /// checked for null, so a null in any of the three columns makes the getter throw and the
        /// per-row catch drops that row.
        /// </summary>
        public List<UserStatusView> getUserStatusView(int userID)
        {
            SQLiteDataReader reader;

            List<UserStatusView> views = new List<UserStatusView>();

            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {

                try
                {

                    sqlConMutex.WaitOne();

                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT Position, ElementType, Visible FROM UserStatusView WHERE PID = @pid ORDER BY Position";

                    cmd.Parameters.AddWithValue("pid", userID);

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {

                        try
                        {
                            UserStatusView view;

                            bool visible = (reader.GetInt32(2) == 1);
                            // The element column is read with GetInt16 and cast to
                            // Common.ValueKey. Visible is true only for 1.
                            view = new UserStatusView(reader.GetInt32(0), (Common.ValueKey)reader.GetInt16(1), visible);
                            
                            views.Add(view);

                        }
                        catch (Exception) { }
                    }

                    reader.Close();

                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }

            return views;

        }

        /// <summary>
        /// Returns every track in the table sorted by CourseID. Each track is constructed with a
        /// reference to this DB and filled by loadTrack from the current reader row.
        /// </summary>
        public List<Track> getTracks()
        {
            SQLiteDataReader reader;
            Track track;

            List<Track> tracks = new List<Track>();

            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {

                try
                {
                    sqlConMutex.WaitOne();

                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    // getTrack, getTrackByCourseID and getTrackByGUID select these same columns in
                    // the same order and also pass their rows to loadTrack. A change to this
                    // column list belongs in all four queries.
                    cmd.CommandText = "SELECT TrackID, CourseID, UserID, Name, Type, Length, Comment1, Comment2, FilePath, StartX, StartY, Modified, OnlineCourse, VirtualDirectory, Customizable, HasRLV, Country, MinGrade, MaxGrade, HeightDiff, HeightUp,HeightDown, GUID FROM Tracks ORDER BY CourseID";

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {

                        try
                        {

                            track = new Track(this);

                            // If loadTrack throws, the track is not added and the loop moves on to
                            // the next row.
                            loadTrack(track, reader);

                            tracks.Add(track);

                        }
                        catch (Exception) { }

                    }

                    reader.Close();

                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }

            return tracks;

        }

        /// <summary>
        /// Returns the translated texts stored for one track, one entry per matching row. The query
        /// has no ORDER BY, so the entries come in whatever order SQLite returns them. Null columns
        /// leave the TrackLangString defaults in place.
        /// </summary>
        public List<TrackLangString> getTrackLangStrings(long trackID)
        {
            SQLiteDataReader reader;
            TrackLangString lstr;

            List<TrackLangString> lstrings = new List<TrackLangString>();

            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {

                try
                {

                    sqlConMutex.WaitOne();

                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT ID, TrackID, LangID, Name, Comment1, Comment2, VirtualDirectory FROM TrackLangStrings WHERE TrackID = @tid";

                    cmd.Parameters.AddWithValue("tid", trackID);

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {

                        try
                        {

                            lstr = new TrackLangString();

                            if (!reader.IsDBNull(0))
                                lstr.ID = reader.GetInt64(0);

                            if (!reader.IsDBNull(1))
                                lstr.TrackID = reader.GetInt64(1);

                            if (!reader.IsDBNull(2))
                                lstr.LangID = reader.GetInt32(2);

                            if (!reader.IsDBNull(3))
                                lstr.Name = reader.GetString(3);

                            if (!reader.IsDBNull(4))
                                lstr.Comment1 = reader.GetString(4);

                            if (!reader.IsDBNull(5))
                                lstr.Comment2 = reader.GetString(5);

                            if (!reader.IsDBNull(6))
                                lstr.VirtualDirectory = reader.GetString(6);

                            // An entry is added only after all seven columns were read without an
                            // exception.
                            lstrings.Add(lstr);

                        }
                        catch (Exception) { }
                    }

                    reader.Close();

                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }

            return lstrings;

        }

        /// <summary>
        /// Returns all weight entries of one user sorted by ID. getLastWeight treats the last
        /// element of this list as the latest entry.
        /// </summary>
        public List<UserWeight> getUserWeights(int userID)
        {
            SQLiteDataReader reader;
            UserWeight weight;

            List<UserWeight> weights = new List<UserWeight>();

            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {

                try
                {

                    sqlConMutex.WaitOne();

                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT ID,PID,Time,Weight,TimeUTC FROM UserWeight WHERE PID = @userID ORDER BY ID";

                    cmd.Parameters.AddWithValue("userID", userID);

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {

                        try
                        {

                            weight = new UserWeight();
                            // ID, UserID, Time and Weight are read without null checks, so a null
                            // in any of them throws and the entry is left out of the list.
                            weight.ID = reader.GetInt32(0);
                            weight.UserID = reader.GetInt32(1);

                            // Time is stored as text and parsed with Convert.ToDateTime under the
                            // current culture. A string it cannot parse throws, and the row is
                            // dropped.
                            DateTime dt1 = Convert.ToDateTime(reader.GetString(2));
                            weight.setTimeRaw(dt1);

                            weight.Weight = reader.GetDouble(3);

                            if (!reader.IsDBNull(4))
                            {
                                DateTime dtutc = Convert.ToDateTime(reader.GetString(4));
                                weight.setTimeUTCRaw(dtutc);
                            }
                            else
                            {
                                // With no stored UTC value, the UTC time is derived from Time as
                                // read after setTimeRaw. If Time has no time-zone kind, as a
                                // string parsed without an offset does, ToUniversalTime treats it
                                // as local. At UTC+2, for example, a stored 12:00:00 becomes
                                // 10:00:00.
                                DateTime dtlocal = weight.Time;
                                DateTime dt2 = dtlocal.ToUniversalTime();
                                weight.setTimeUTCRaw(dt2);
                            }

                            weights.Add(weight);

                        }
                        catch (Exception) { }

                    }

                    reader.Close();
                    
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }

            return weights;

        }

        /// <summary>
        /// Inserts one weight entry for a time the caller gives in UTC, storing both that time and
        /// its local equivalent as text. Errors are written to Trace and not rethrown, so the
        /// caller cannot tell whether the insert happened.
        /// </summary>
        public void addUserWeight(int userID, DateTime dtutc, double weight)
        {
            SQLiteCommand cmd;

            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {

                try
                {

                    sqlConMutex.WaitOne();

                    cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "INSERT INTO UserWeight (PID,Time,Weight,TimeUTC) VALUES (@PID,@Time,@Weight,@TimeUTC)";
                    cmd.Parameters.AddWithValue("PID", userID);

                    // ToLocalTime returns a value whose Kind is Local unchanged, and converts Utc
                    // and Unspecified values as if they were UTC. dtutc therefore needs Kind Utc
                    // or Unspecified for Time and TimeUTC to differ by the local offset.
                    DateTime dtl = dtutc.ToLocalTime();
                    // This custom format uses a 24-hour clock and drops fractions of a second and
                    // any offset. A reading 750 ms past a second is stored at the whole second.
                    cmd.Parameters.AddWithValue("Time", dtl.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("Weight", weight);
                    cmd.Parameters.AddWithValue("TimeUTC", dtutc.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();

                }
                catch (Exception e)
                {
                    Trace.WriteLine("DB:addUserWeight: " + e.Message);
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Inserts one weight entry stamped with the current time. Local time goes to Time and its
        /// UTC conversion to TimeUTC, both in the same text format. Failures are only written to
        /// Trace.
        /// </summary>
        public void addUserWeight(int userID, double weight)
        {
            SQLiteCommand cmd;

            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {

                try
                {

                    sqlConMutex.WaitOne();

                    cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "INSERT INTO UserWeight (PID,Time,Weight,TimeUTC) VALUES (@PID,@Time,@Weight,@TimeUTC)";
                    cmd.Parameters.AddWithValue("PID", userID);

                    DateTime dt1 = DateTime.Now;
                    cmd.Parameters.AddWithValue("Time", dt1.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("Weight", weight);
                    // Time and TimeUTC come from the same DateTime.Now reading, so both name the
                    // same instant.
                    DateTime dt2 = dt1.ToUniversalTime();
                    cmd.Parameters.AddWithValue("TimeUTC", dt2.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();

                }
                catch (Exception e)
                {
                    Trace.WriteLine("DB:addUserWeight: " + e.Message);
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Returns the Time of the user's last weight entry in ID order. When the user has no
        /// entries it returns a time 30 days before now, and the same happens when the connection
        /// is closed, because getUserWeights then returns an empty list.
        /// </summary>
        public DateTime getLastWeight(int userID)
        {

            DateTime retVal;

            // getUserWeights takes and releases the mutex itself; this method never holds it.
            List<UserWeight> weights = getUserWeights(userID);

            if (weights.Count > 0)
            {
                retVal = weights[weights.Count - 1].Time;
            }
            else
            {
                TimeSpan  t = TimeSpan.FromDays(30);
                retVal = DateTime.Now - t;
            }

            return retVal;
        }

        /// <summary>
        /// Deletes one weight entry by its ID. An ID with no row deletes nothing. Any exception
        /// from the command is discarded without logging, while both addUserWeight overloads write
        /// theirs to Trace.
        /// </summary>
        public void deleteUserWeight(int weightID)
        {
            SQLiteCommand cmd;

            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {

                try
                {

                    sqlConMutex.WaitOne();

                    cmd = sqlCon.CreateCommand();
                    cmd.Parameters.Clear();
                    cmd.CommandText = "DELETE FROM UserWeight WHERE ID = @id";
                    cmd.Parameters.AddWithValue("id", weightID);
                    cmd.ExecuteNonQuery();

                }
                catch (Exception) { }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Fills the caller's User from the row whose GUID matches, changing that object in place.
        /// When no row matches, the only change is ID set to -1.
        /// </summary>
        public void getUser(string guid, User user)
        {
            SQLiteCommand cmd;
            SQLiteDataReader reader = null;

            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {

                try
                {

                    sqlConMutex.WaitOne();

                    cmd = sqlCon.CreateCommand();
                    // getUser by ID and getUsers select this same column list and also pass rows
                    // to loadUser. Keep the three lists alike so loadUser always sees the same row
                    // shape.
                    cmd.CommandText = "SELECT ID, Name, PID, Birthday, City, EnergyUnit,ExportDir,Firstname,";
                    cmd.CommandText += "Gender,Height,MemorySlot,Password,RouteUnit,Street,Weight,";
                    cmd.CommandText += "LimitPower, LimitPulse, realisticCalculation, PowerFactor, LimitSpeed, FolderName, ";
                    cmd.CommandText += "MinLimitPower, EnableGradeFromPitchCross, PortalUsername, PortalPassword, ";
                    cmd.CommandText += "GearSet, UseAutoGear, MaxAutoGearPower, LimitPowerCross, ";
                    cmd.CommandText += "realisticCalculationCross, PowerFactorCross, MinLimitPowerCross, UseAutoGearCross, ";
                    cmd.CommandText += "MaxAutoGearPowerCross, MaxPulse, SpeedUnit, WeightInputReminder, SportType, IdlePulse, ";
                    cmd.CommandText += "KettFitUsername, KettFitPassword, ExternalKey, AliasName, GUID, SyncVersion, LastSyncVersion, SyncUser, HeartRateDevice FROM User WHERE GUID = @guid";

                    cmd.Parameters.AddWithValue("guid", guid);

                    user.ID = -1;
                    // SingleRow reads at most one row. If several users share a GUID, only the
                    // first one SQLite returns is loaded.
                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                    if (reader.Read())
                    {
                        loadUser(user, reader);
                    }

                    reader.Close();

                }
                finally
                {
                    // On the normal path the reader was already closed in the try. This closes it
                    // only when an exception left it open, and does so before the mutex is
                    // released.
                    if (reader != null && !reader.IsClosed)
                        reader.Close();
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Same as the GUID lookup but keyed on the ID column. Exceptions from the query or from
        /// loadUser are not caught here; they reach the caller after the reader is closed and the
        /// mutex released.
        /// </summary>
        public void getUser(int id, User user) {
			SQLiteCommand cmd;
			SQLiteDataReader reader = null;
			
			if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open) {

                try
                {

                    sqlConMutex.WaitOne();

                    cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT ID, Name, PID, Birthday, City, EnergyUnit,ExportDir,Firstname,";
                    cmd.CommandText += "Gender,Height,MemorySlot,Password,RouteUnit,Street,Weight,";
                    cmd.CommandText += "LimitPower, LimitPulse, realisticCalculation, PowerFactor, LimitSpeed, FolderName, ";
                    cmd.CommandText += "MinLimitPower, EnableGradeFromPitchCross, PortalUsername, PortalPassword, ";
                    cmd.CommandText += "GearSet, UseAutoGear, MaxAutoGearPower, LimitPowerCross, ";
                    cmd.CommandText += "realisticCalculationCross, PowerFactorCross, MinLimitPowerCross, UseAutoGearCross, ";
                    cmd.CommandText += "MaxAutoGearPowerCross, MaxPulse, SpeedUnit, WeightInputReminder, SportType, IdlePulse, ";
                    cmd.CommandText += "KettFitUsername, KettFitPassword, ExternalKey, AliasName, GUID, SyncVersion, LastSyncVersion, SyncUser, HeartRateDevice FROM User WHERE ID = @id";

                    cmd.Parameters.AddWithValue("id", id);

                    user.ID = -1;
                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                    if (reader.Read()) {
                        loadUser(user, reader);
                    }

                    reader.Close();

                }
                finally
                {
                    if (reader != null && !reader.IsClosed)
                        reader.Close();
                    sqlConMutex.ReleaseMutex();
                }
			}
		}
		
		/// <summary>
		/// Fills the caller's UserGroup from the row with this ID, copying ID, Name and PID into
		/// ParentID, each only when not null. ID is set to -1 only after ExecuteReader returns, so
		/// if the query throws, the group's ID is left as it was.
		/// </summary>
		public void getUserGroup(int id, UserGroup group) {
			SQLiteDataReader reader;
			SQLiteCommand cmd;
			
			if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open) {

                try
                {

                    sqlConMutex.WaitOne();

                    cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT ID, Name, PID FROM UserGroup WHERE ID = @id";
                    cmd.Parameters.AddWithValue("id", id);

                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);

                    group.ID = -1;
                    if (reader.Read())
                    {

                        if (!reader.IsDBNull(0))
                            group.ID = reader.GetInt32(0);

                        if (!reader.IsDBNull(1))
                            group.Name = reader.GetString(1);

                        if (!reader.IsDBNull(2))
                            group.ParentID = reader.GetInt32(2);

                    }

                    reader.Close();

                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
			}
			
		}
		
		/// <summary>
		/// Fills the caller's CourseInfo from the row with this ID, with the User column going to
		/// ParentID. Dates are parsed with TryParse, so an unreadable date is skipped instead of
		/// stopping the read. Other exceptions reach the caller.
		/// </summary>
		public void getInfo(int id, CourseInfo info) {
			SQLiteDataReader reader;
			SQLiteCommand cmd;
			
			if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open) {

                try
                {

                    sqlConMutex.WaitOne();

                    cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT ID, User, CourseID, LastUse, Finished, LastPoint, LastTime, LastTraining, LastUseUTC FROM CourseInfo WHERE ID = @id";
                    cmd.Parameters.AddWithValue("id", id);

                    info.ID = -1;
                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                    if (reader.Read())
                    {

                        if (!reader.IsDBNull(0))
                            info.ID = reader.GetInt32(0);

                        if (!reader.IsDBNull(1))
                            info.ParentID = reader.GetInt32(1);

                        if (!reader.IsDBNull(2))
                            info.CourseID = reader.GetString(2);

                        // An empty or unreadable LastUse is skipped, so LastUse keeps its earlier value
                        // and the rest of the row is still read.
                        if (!reader.IsDBNull(3) && DateTime.TryParse(reader.GetString(3), out DateTime dt1))
                        {
                            info.setLastUseRaw(dt1);
                        }

                        // 1 means finished; any other number means not finished.
                        if (!reader.IsDBNull(4))
                        {
                            bool finished = (reader.GetInt32(4) == 1);
                            info.Finished = finished;
                        }

                        if (!reader.IsDBNull(5))
                            info.LastPoint = reader.GetInt32(5);

                        if (!reader.IsDBNull(6))
                            info.LastTime = reader.GetInt32(6);

                        if (!reader.IsDBNull(7))
                            info.LastTrainingID = reader.GetInt32(7);

                        // When LastUseUTC is null or does not parse, the UTC time is derived from
                        // LastUse. If LastUse was also skipped, this uses whatever LastUse held
                        // before the call.
                        if (!reader.IsDBNull(8) && DateTime.TryParse(reader.GetString(8), out DateTime dtutc))
                        {
                            info.setLastUseUTCRaw(dtutc);
                        }
                        else
                        {
                            DateTime dtlocal = info.LastUse;
                            DateTime dt2 = dtlocal.ToUniversalTime();
                            info.setLastUseUTCRaw(dt2);
                        }


                    }

                    reader.Close();

                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
			}
				
		}

        /// <summary>
        /// Looks up the course-progress row for one course and one user. Unlike getInfo, errors
        /// never reach the caller: a failed query and a failed row conversion both end with info.ID
        /// set to -1. Fields set before the failure keep their new values.
        /// </summary>
        public void getInfoByCourseAndUser(string courseID, int userID, CourseInfo info)
        {
            SQLiteDataReader reader = null;
            SQLiteCommand cmd;
            string dtStr;

            // A null info skips the whole method, since there is no object to fill.
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open && info != null)
            {

                try
                {

                    sqlConMutex.WaitOne();

                    cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT ID, User, CourseID, LastUse, Finished, LastPoint, LastTime, LastTraining, LastUseUTC FROM CourseInfo WHERE CourseID = @courseID AND User = @userID";
                    cmd.Parameters.AddWithValue("courseID", courseID);
                    cmd.Parameters.AddWithValue("userID", userID);

                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);

                    info.ID = -1;
                    if (reader.Read())
                    {

                        try
                        {

                            if (!reader.IsDBNull(0))
                                info.ID = reader.GetInt32(0);

                            if (!reader.IsDBNull(1))
                                info.ParentID = reader.GetInt32(1);

                            if (!reader.IsDBNull(2))
                                info.CourseID = reader.GetString(2);

                            // An empty LastUse string is skipped. A non-empty one that
                            // Convert.ToDateTime cannot parse throws and goes to the catch below,
                            // which marks the whole result as not found.
                            if (!reader.IsDBNull(3))
                            {

                                dtStr = reader.GetString(3);
                                if (dtStr != "")
                                {
                                    DateTime dt1 = Convert.ToDateTime(dtStr);
                                    info.setLastUseRaw(dt1);
                                }
                            }

                            if (!reader.IsDBNull(4))
                            {
                                bool finished = (reader.GetInt32(4) == 1);
                                info.Finished = finished;
                            }

                            if (!reader.IsDBNull(5))
                                info.LastPoint = reader.GetInt32(5);

                            if (!reader.IsDBNull(6))
                                info.LastTime = reader.GetInt32(6);

                            if (!reader.IsDBNull(7))
                                info.LastTrainingID = reader.GetInt32(7);

                            // LastUseUTC is parsed with Convert.ToDateTime rather than TryParse,
                            // so an unreadable value also ends in ID -1. A null value is replaced
                            // by LastUse converted from local time to UTC.
                            if (!reader.IsDBNull(8))
                            {
                                DateTime dtutc = Convert.ToDateTime(reader.GetString(8));
                                info.setLastUseUTCRaw(dtutc);
                            }
                            else
                            {
                                DateTime dtlocal = info.LastUse;
                                DateTime dt2 = dtlocal.ToUniversalTime();
                                info.setLastUseUTCRaw(dt2);
                            }

                        }
                        catch (Exception)
                        {
                            info.ID = -1;
                        }

                    }

                    reader.Close();

                }
                catch (Exception)
                {
                    // This catch handles failures outside the row conversion, such as the query
                    // itself. The exception is dropped, and ID -1 tells the caller nothing was
                    // found.
                    info.ID = -1;
                }
                finally
                {
                    // The reader is still open here only if an exception skipped the Close above;
                    // it is closed while the mutex is still held.
                    if (reader != null && !reader.IsClosed)
                    {
                        reader.Close();
                    }
                    sqlConMutex.ReleaseMutex();
                }
            }

        }
		
		/// <summary>
		/// Fills the caller's Track from the row with this TrackID, or leaves TrackID at -1 when no
		/// row matches. Exceptions reach the caller after the reader is closed and the mutex
		/// released.
		/// </summary>
		public void getTrack(long id, Track track) {
			SQLiteDataReader reader = null;
			SQLiteCommand cmd;
			
			if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open) {

                try
                {

                    sqlConMutex.WaitOne();

                    cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT TrackID, CourseID, UserID, Name, Type, Length, Comment1, Comment2, FilePath, StartX, StartY, Modified, OnlineCourse, VirtualDirectory, Customizable, HasRLV, Country, MinGrade, MaxGrade, HeightDiff, HeightUp,HeightDown, GUID FROM Tracks WHERE TrackID = @id";
                    cmd.Parameters.AddWithValue("id", id);

                    track.TrackID = -1;
                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                    if (reader.Read())
                    {
                        loadTrack(track, reader);
                    }

                    reader.Close();

                }
                finally
                {
                    if (reader != null && !reader.IsClosed)
                        reader.Close();
                    sqlConMutex.ReleaseMutex();
                }
			}
			
		}

        /// <summary>
        /// Same as getTrack but matches the CourseID column, bound as a 64-bit parameter. When
        /// several tracks share a course, SingleRow loads only the first row SQLite returns.
        /// </summary>
        public void getTrackByCourseID(long id, Track track)
        {
            SQLiteDataReader reader = null;
            SQLiteCommand cmd;

            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {

                try
                {

                    sqlConMutex.WaitOne();

                    cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT TrackID, CourseID, UserID, Name, Type, Length, Comment1, Comment2, FilePath, StartX, StartY, Modified, OnlineCourse, VirtualDirectory, Customizable, HasRLV, Country, MinGrade, MaxGrade, HeightDiff, HeightUp,HeightDown, GUID FROM Tracks WHERE CourseID = @id";
                    cmd.Parameters.AddWithValue("id", id);

                    track.TrackID = -1;
                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                    if (reader.Read())
                    {
                        loadTrack(track, reader);
                    }

                    reader.Close();

                }
                finally
                {
                    if (reader != null && !reader.IsClosed)
                        reader.Close();
                    sqlConMutex.ReleaseMutex();
                }
            }

        }

        /// <summary>
        /// Same lookup keyed on the GUID column, with the string bound as given. As in getTrack, a
        /// TrackID of -1 afterwards means no row matched.
        /// </summary>
        public void getTrackByGUID(string guid, Track track)
        {
            SQLiteDataReader reader = null;
            SQLiteCommand cmd;

            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {

                try
                {

                    sqlConMutex.WaitOne();

                    cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT TrackID, CourseID, UserID, Name, Type, Length, Comment1, Comment2, FilePath, StartX, StartY, Modified, OnlineCourse, VirtualDirectory, Customizable, HasRLV, Country, MinGrade, MaxGrade, HeightDiff, HeightUp,HeightDown, GUID FROM Tracks WHERE GUID = @id";
                    cmd.Parameters.AddWithValue("id", guid);

                    track.TrackID = -1;
                    reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                    if (reader.Read())  {
                        loadTrack(track, reader);
                    }

                    reader.Close();
                }
                finally
                {
                    if (reader != null && !reader.IsClosed)
                        reader.Close();
                    sqlConMutex.ReleaseMutex();
                }

            }

        }

        /// <summary>
        /// Returns all users whose PID equals groupID. Each one is a new User tied to this DB and
        /// filled by loadUser. A row that makes loadUser throw is dropped and the rest are still
        /// returned. There is no ORDER BY, so the order is whatever SQLite returns.
        /// </summary>
        public List<User> getUsers(int groupID) {
			SQLiteCommand cmd;
			SQLiteDataReader reader;
			
			User user;
			
			List<User> users = new List<User>();
			
			if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open) {

                try
                {

                    sqlConMutex.WaitOne();

                    cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT ID, Name, PID, Birthday, City, EnergyUnit,ExportDir,Firstname,";
                    cmd.CommandText += "Gender,Height,MemorySlot,Password,RouteUnit,Street,Weight,";
                    cmd.CommandText += "LimitPower, LimitPulse, realisticCalculation, PowerFactor, LimitSpeed, FolderName, ";
                    cmd.CommandText += "MinLimitPower, EnableGradeFromPitchCross, PortalUsername, PortalPassword, ";
                    cmd.CommandText += "GearSet, UseAutoGear, MaxAutoGearPower, LimitPowerCross, ";
                    cmd.CommandText += "realisticCalculationCross, PowerFactorCross, MinLimitPowerCross, UseAutoGearCross, ";
                    cmd.CommandText += "MaxAutoGearPowerCross, MaxPulse, SpeedUnit, WeightInputReminder, SportType, IdlePulse, ";
                    cmd.CommandText += "KettFitUsername, KettFitPassword, ExternalKey, AliasName, GUID, SyncVersion, LastSyncVersion, SyncUser, HeartRateDevice FROM User WHERE PID = @id";

                    cmd.Parameters.AddWithValue("id", groupID);

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {

                        try
                        {

                            user = new User(this);

                            loadUser(user, reader);

                            users.Add(user);

                        }
                        catch (Exception) { }
                    }

                    reader.Close();

                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
			}
			
			return users;
		}
		
	}
}
