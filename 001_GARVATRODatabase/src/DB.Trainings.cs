/*
 * Reads and writes the rows behind trainings, tracks, track-sync records, portal tracks and the
 * queue of deleted trainings, all through one shared SQLite connection held in sqlCon. Each method
 * that reaches the database first checks that sqlCon exists and is open, and returns an empty
 * list, zero, null or nothing if it does not. It then takes sqlConMutex, runs one or two commands,
 * and releases the mutex in a finally block, so threads that share the connection run their
 * commands one at a time. Readers that build each row inside their own try/catch skip any row
 * whose conversion throws, so one bad row only shortens the list. The training readers all select
 * the same column list in the same order and pass each row to loadTraining, which reads them by
 * position. indexTraining does not query at all; it only hands the training ID to a queue that is
 * processed on another thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SQLite;

namespace GARVATRO.Database
{
    /// <summary>
    /// Database interface between our custom code and the SQLite internals
    /// </summary>
    public partial class DB
    {
        /// <summary>
        /// Delete a list of tracks from the database
        /// </summary>
        /// <param name="trackIDs">ID's of the tracks to delete</param>
        public void deleteTracks(List<long> trackIDs)
        {
            // A closed or missing connection makes the call return at once, and nothing is deleted
            // from either table.
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return;

            try
            {
                // The IDs are joined into a comma-separated list for the IN clause. For example,
                // [3, 7, 12] becomes "3,7,12". An empty list leaves the string empty.
                string query = "";
                foreach (long trackID in trackIDs)
                {                    
                    // A comma goes before every ID except the first. An empty string means no ID
                    // has been written yet.
                    query += (query != "") ? "," : "";
                    query += trackID;                    
                }

                // Lock the database connection
                sqlConMutex.WaitOne();

                // Delete all languages of the tracks
                SQLiteCommand dcmd = sqlCon.CreateCommand();                
                // The language strings are removed before the tracks they belong to. Both
                // statements use the same ID list, so the two deletes cover the same tracks.
                dcmd.CommandText = "DELETE FROM TrackLangStrings WHERE TrackID IN (" + query + ")";
                dcmd.ExecuteNonQuery();

                // Delete all tracks itself
                dcmd.Parameters.Clear();
                dcmd.CommandText = "DELETE FROM Tracks WHERE TrackID IN (" + query + ")";
                dcmd.ExecuteNonQuery();
                
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Get a list of all sub groups inside the specified group ID
        /// </summary>
        /// <param name="groupID">Group ID to search for sub groups</param>
        /// <returns>The group list</returns>
        public List<UserGroup> getSubGroups(int groupID)
        {
            // The list is created before the connection check, so a closed connection returns an
            // empty list. This holds even for the root ID -1: the Import group is not added in
            // that case.
            List<UserGroup> result = new List<UserGroup>();
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return result;

            // Add "Import" Group always at the beginning at root
            if (groupID == -1)
            {
                // For the root ID -1 only, the Import group is placed first, ahead of every group
                // read from the database. It is fetched before the mutex is taken.
                UserGroup ig = this.getImportRoot("");
                result.Add(ig);
            }

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                // Create the command to read the sub groups for the specified group ID
                SQLiteCommand cmd = sqlCon.CreateCommand();
                // Only direct children are returned, meaning rows whose PID equals groupID. With
                // no ORDER BY, rows come back in whatever order SQLite gives them.
                cmd.CommandText = "SELECT ID,Name,PID FROM UserGroup WHERE PID = @id";
                cmd.Parameters.AddWithValue("id", groupID);
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        // A NULL Name or a non-integer ID makes GetString or GetInt32 throw. The
                        // empty catch then drops that group and goes on to the next row. The group
                        // gets a reference to this DB.
                        UserGroup group = new UserGroup(dr.GetInt32(0), dr.GetString(1), dr.GetInt32(2),this);
                        result.Add(group);
                    }
                    catch (Exception) { }
                }
                // The reader is closed before the mutex is released in the finally block.
                dr.Close();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }

            return result;
        }
        /// <summary>
        /// Get the training for the specified ID
        /// </summary>
        public void getTraining(int trainingID, Training training)
        {
            // This method fills an object the caller supplies instead of returning one. If the
            // connection is closed, the object is left untouched, including its ID.
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                // The column order here must match what loadTraining reads by position. The same
                // list is repeated in getTrainingByGUID, getUserTrainings and
                // getChangedUserTrainings.
                cmd.CommandText = "SELECT ID, Name, PID, Created, Distance, Duration, EnergyUse, ";
                cmd.CommandText += "DeviceID, CourseID, CourseType, WithPWC, StepHeight, StepWidth, ";
                cmd.CommandText += "TargetPulse, MaxPulse, ResultMode, PWCResult, UserWeight, UserAge, ";
                cmd.CommandText += "RecoveryAvailable, RecoveryStartPulse, RecoveryEndPulse, ";
                cmd.CommandText += "RecoveryDifference, RecoveryNote, realisticCalculation, PowerFactor, ";
                cmd.CommandText += "UseGeoCoord, GearSet, UseAutoPower, RaceDatabaseID, StartPosition, ";
                cmd.CommandText += "TargetPosition, WithIPN, SoftwareVersion, UploadedToKettFit, DeviceKI, DeviceCA, CreatedUTC, DeviceSN, DeviceVE, GUID, SyncVersion, Strokes FROM Training WHERE ID = @id";
                cmd.Parameters.AddWithValue("id", trainingID);
                // SingleRow is enough because ID picks out at most one training.
                SQLiteDataReader dr = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                // ID is set to -1 before the read. If no row matches, the caller gets ID -1 as the
                // not-found signal. If a row matches, the value comes from loadTraining.
                training.ID = -1;
                if (dr.Read()) 
                { 
                    // The success flag from loadTraining is ignored here. Any fields it managed to
                    // fill stay on the object.
                    this.loadTraining(training, dr);                    
                }
                dr.Close();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }            
        }
        /// <summary>
        /// Get the training for the specified GUID
        /// </summary>
        public Training getTrainingByGUID(string guid)
        {
            // The result is null when the connection is closed and also when no training has that
            // GUID.
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return null;

            Training tr = null;
            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                cmd.CommandText = "SELECT ID, Name, PID, Created, Distance, Duration, EnergyUse, ";
                cmd.CommandText += "DeviceID, CourseID, CourseType, WithPWC, StepHeight, StepWidth, ";
                cmd.CommandText += "TargetPulse, MaxPulse, ResultMode, PWCResult, UserWeight, UserAge, ";
                cmd.CommandText += "RecoveryAvailable, RecoveryStartPulse, RecoveryEndPulse, ";
                cmd.CommandText += "RecoveryDifference, RecoveryNote, realisticCalculation, PowerFactor, ";
                cmd.CommandText += "UseGeoCoord, GearSet, UseAutoPower, RaceDatabaseID, StartPosition, ";
                // Same column list as getTraining, filtered on the GUID text instead of the
                // numeric ID.
                cmd.CommandText += "TargetPosition, WithIPN, SoftwareVersion, UploadedToKettFit, DeviceKI, DeviceCA, CreatedUTC, DeviceSN, DeviceVE, GUID, SyncVersion, Strokes FROM Training WHERE GUID = @id";                
                cmd.Parameters.AddWithValue("id", guid);
                SQLiteDataReader dr = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                if (dr.Read())
                {
                    // The object is created only when a row exists, using the parameterless
                    // constructor. It is returned whatever loadTraining reports.
                    tr = new Training();
                    this.loadTraining(tr, dr);
                }
                dr.Close();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }

            return tr;
        }
        /// <summary>
        /// Get the deleted training (but not synced) training GUIDs for the user
        /// </summary>
        public List<string> getDeletedTrainings(int userID)
        {
            // Returns the GUIDs queued in DeleteTrainingQueue for one user, where PID holds the
            // user ID. The list is empty when the connection is closed or nothing is queued.
            List<string> deletedTrainingGUIDs = new List<string>();
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return deletedTrainingGUIDs;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                cmd.CommandText = "SELECT GUID FROM DeleteTrainingQueue WHERE PID = @uid";
                cmd.Parameters.AddWithValue("uid", userID);
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        // A NULL GUID makes GetString throw, and that entry is skipped.
                        deletedTrainingGUIDs.Add(dr.GetString(0));
                    }
                    catch (Exception) { }
                }
                dr.Close();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }

            return deletedTrainingGUIDs;
        }
        /// <summary>
        /// Get count of deleted training with not the server synced delete state
        /// </summary>
        public int getDeletedTrainingsCount(int userID)
        {
            // Zero is returned both for a closed connection and for a user with nothing queued.
            // Callers cannot tell these two cases apart.
            int count = 0;
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return count;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM DeleteTrainingQueue WHERE PID = @uid";
                cmd.Parameters.AddWithValue("uid", userID);
                // COUNT(*) comes back from ExecuteScalar as a 64-bit value. Convert.ToInt32
                // narrows it to int.
                count = Convert.ToInt32(cmd.ExecuteScalar());
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }

            return count;
        }
        /// <summary>
        /// Remove the deleted training after the deletion is synced with the server
        /// </summary>
        public void removeDeletedTraining(string guid)
        {
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                // Every queue row with this GUID is removed. A GUID that is not queued changes
                // nothing and raises no error.
                cmd.CommandText = "DELETE FROM DeleteTrainingQueue WHERE GUID = @guid";
                cmd.Parameters.AddWithValue("guid", guid);
                cmd.ExecuteNonQuery();               
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }            
        }
        /// <summary>
        /// Get a list of all track sync objects of the specified user
        /// </summary>
        /// <param name="userID">Unique UID of the user</param>
        /// <returns>The track sync list</returns>
        public List<TrackSync> getTrackSync(int userID)
        {
            // Returns the sync records of one user. The list is empty when the connection is
            // closed.
            List<TrackSync> result = new List<TrackSync>();
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return result;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                // The columns are read by position below, so this order must match the index used
                // for each property.
                cmd.CommandText = "SELECT ID, PID, CourseID, GUID, Version, Modified, Deleted FROM TrackSync WHERE PID = @id";
                cmd.Parameters.AddWithValue("id", userID);
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        TrackSync ts = new TrackSync();
                        // Any NULL here makes the typed getter throw. The whole record is then
                        // skipped.
                        ts.ID = dr.GetInt64(0);
                        ts.PID = dr.GetInt32(1);
                        ts.CourseID = dr.GetInt64(2);
                        ts.GUID = dr.GetString(3);
                        ts.Version = dr.GetInt64(4);
                        // Modified is stored as text and parsed with Convert.ToDateTime.
                        // addTrackSync and updateTrackSync write it as "yyyy-MM-dd HH:mm:ss".
                        ts.Modified = Convert.ToDateTime(dr.GetString(5));
                        // Deleted is true only when the stored value is exactly 1. Any other
                        // number reads as false.
                        ts.Deleted = dr.GetInt32(6) == 1;
                        result.Add(ts);
                    }
                    catch (Exception) { }
                }
                dr.Close();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }

            return result;
        }
        /// <summary>
        /// Add a new track sync object to the database for internal sync of the tracks on the computer
        /// </summary>
        /// <param name="ts">Track Sync object to insert</param>
        public void addTrackSync(TrackSync ts)
        {
            // A closed connection makes the insert a silent no-op.
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                // ID is not in the column list, so the table supplies it. ts.ID is not updated, so
                // the record must be re-read through getTrackSync before updateTrackSync or
                // deleteTrackSync can find it by ID.
                cmd.CommandText = "INSERT INTO TrackSync (PID, CourseID, GUID, Version, Modified, Deleted) VALUES (@PID, @CourseID, @GUID, @Version, @Modified, @Deleted)";
                cmd.Parameters.AddWithValue("PID", ts.PID);
                cmd.Parameters.AddWithValue("CourseID", ts.CourseID);
                cmd.Parameters.AddWithValue("GUID", ts.GUID);
                cmd.Parameters.AddWithValue("Version", ts.Version);
                // The timestamp is written with second precision in 24-hour form, so a time of
                // 2:05:09.750 PM is stored as 14:05:09. The milliseconds are dropped.
                cmd.Parameters.AddWithValue("Modified", ts.Modified.ToString("yyyy-MM-dd HH:mm:ss"));
                // Deleted is passed as a bool. getTrackSync treats it as set only when the stored
                // value reads back as 1.
                cmd.Parameters.AddWithValue("Deleted", ts.Deleted);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Update a track sync object in the database for internal sync of the tracks on the computer
        /// </summary>
        /// <param name="ts">Track Sync object to update</param>
        public void updateTrackSync(TrackSync ts)
        {
            // A closed connection makes the update a silent no-op.
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                // Only Version, Modified and Deleted change. PID, CourseID and GUID keep their
                // stored values. The row is found by ts.ID, so an ID that matches nothing updates
                // nothing.
                cmd.CommandText = "UPDATE TrackSync SET Version = @Version, Modified = @Modified, Deleted = @Deleted WHERE ID = @id";
                cmd.Parameters.AddWithValue("Version", ts.Version);
                // Same text format as addTrackSync, so getTrackSync can parse both.
                cmd.Parameters.AddWithValue("Modified", ts.Modified.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("Deleted", ts.Deleted);
                cmd.Parameters.AddWithValue("id", ts.ID);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Delete a track sync object from the database for internal sync of the tracks on the computer
        /// </summary>
        /// <param name="ts">Track Sync object to delete</param>
        public void deleteTrackSync(TrackSync ts)
        {
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                // Removes the single record with ts.ID. An unknown ID deletes nothing.
                cmd.CommandText = "DELETE FROM TrackSync WHERE ID = @id";                
                cmd.Parameters.AddWithValue("id", ts.ID);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Mark a track sync object for a user and course as deleted
        /// </summary>
        /// <param name="userID">Unique UID of the user</param>
        /// <param name="courseID">Unique ID of the course</param>
        public void markTrackSyncDeleted(int userID, long courseID)
        {
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                // Flags every record of this user and course, whether there are none, one or
                // several. Version and Modified are left as they are.
                cmd.CommandText = "UPDATE TrackSync SET Deleted = 1 WHERE PID = @pid AND CourseID = @cid";
                cmd.Parameters.AddWithValue("pid", userID);
                cmd.Parameters.AddWithValue("cid", courseID);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Get all portal tracks from the database
        /// </summary>
        public List<PortalTrack> getPortalTracks()
        {
            // Returns all portal tracks. The list is empty when the connection is closed.
            List<PortalTrack> result = new List<PortalTrack>();
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return result;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                // There is no filter or parameter, and the tracks are sorted by Title. Columns are
                // read by index below, from 0 for CourseID to 31 for Changed.
                cmd.CommandText = "SELECT CourseID, AuthorID, AuthorUsername, AuthorTeamID, AuthorTeamShortName, Title, Type, Length, ";
                cmd.CommandText += "Description, DownloadURL, StartX, StartY, TitleEN, DescriptionEN, Country, HeightDiff, MaxGrade, MinGrade, HasRLV, ";
                cmd.CommandText += "CountryUID, CountryISO2, CountryISO3, CountryISONr, CountryParentTrISONr, CountryCapital, CountryShortEN, CountryShortDE, ";
                cmd.CommandText += "HeightUp, HeightDown, HasMap, GUID, Changed FROM PortalTracks ORDER BY Title";
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        PortalTrack tr = new PortalTrack(this);
                        // The stored signed 64-bit value is cast to the unsigned CourseID type.
                        tr.CourseID = (UInt64)dr.GetInt64(0);
                        // Author details are read only when AuthorID is present and positive.
                        // Otherwise all four author properties keep the defaults PortalTrack gives
                        // them. Inside the block, each one is checked for NULL separately.
                        if (!dr.IsDBNull(1) && (dr.GetInt32(1) > 0))
                        {
                            tr.AuthorID = dr.GetInt32(1);
                            if (!dr.IsDBNull(2))
                                tr.AuthorUsername = dr.GetString(2);
                            if (!dr.IsDBNull(3))
                                tr.AuthorTeamID = dr.GetInt64(3);
                            if (!dr.IsDBNull(4))
                                tr.AuthorTeamShortName = dr.GetString(4);
                        }
                        // From here the core columns are read with no NULL checks. A NULL in any
                        // of them throws, and the catch below logs it and skips the track.
                        tr.Title = dr.GetString(5);                        
                        tr.Type = (UInt32)dr.GetInt32(6);
                        tr.Length = dr.GetDouble(7);
                        tr.Description = dr.GetString(8);
                        tr.DownloadURL = dr.GetString(9);
                        tr.StartX = dr.GetDouble(10);
                        tr.StartY = dr.GetDouble(11);
                        tr.TitleEN = dr.GetString(12); 
                        tr.DescriptionEN = dr.GetString(13); 
                        tr.Country = dr.GetString(14);
                        tr.HeightDiff = dr.GetDouble(15);
                        tr.MaxGrade = dr.GetDouble(16);
                        tr.MinGrade = dr.GetDouble(17);
                        // HasRLV, like HasMap below, is true only for a stored 1.
                        tr.HasRLV = dr.GetInt32(18) == 1;

                        // The country block is read only when CountryUID is present and above
                        // zero. Inside it, none of the seven fields is NULL-checked, so one
                        // missing value drops the whole track.
                        if (!dr.IsDBNull(19) && (dr.GetInt32(19) > 0))
                        {
                            tr.CountryUID = dr.GetInt32(19);
                            tr.CountryISO2 = dr.GetString(20);
                            tr.CountryISO3 = dr.GetString(21);
                            tr.CountryISONr = dr.GetInt32(22);
                            tr.CountryParentTrISONr = dr.GetInt32(23);
                            tr.CountryCapital = dr.GetString(24);
                            tr.CountryShortEN = dr.GetString(25);
                            tr.CountryShortDE = dr.GetString(26);
                        }

                        tr.HeightUp = dr.GetDouble(27);
                        tr.HeightDown = dr.GetDouble(28);
                        tr.HasMap = dr.GetInt32(29) == 1;                        
                        tr.GUID = dr.GetString(30);
                        // Changed is stored as text and parsed with Convert.ToDateTime.
                        tr.Changed = Convert.ToDateTime(dr.GetString(31));
                        result.Add(tr);
                    }
                    catch (Exception ex)
                    {
                        // Unlike the other readers in this class, this one writes the message and
                        // stack trace of each skipped row to the trace output.
                        System.Diagnostics.Trace.WriteLine("DB::getPortalTracks() -> " + ex.Message + "\r\n" + ex.StackTrace);
                    }
                }
                dr.Close();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }

            return result;
        }



        #region Indexer

        /// <summary>
        /// Queue the training for indexing of its searchable data.
        /// The indexing itself is done from the queue in its own thread.
        /// </summary>
        /// <param name="tID">ID of the training to index</param>
        public void indexTraining(int tID)
        {
            // The queue itself does not use the connection. Even so, nothing is queued while the
            // connection is closed.
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return;

            // The work item carries only the training ID, and WantTX is cleared on it before
            // queuing.
            IndexerObject indexer = new IndexerObject(tID);
            indexer.WantTX = false;

            // The enqueue sits between debug begin and end markers. It happens without
            // sqlConMutex, so it does not wait for database work.
            PELLERIX.Common.FunctionDebug.BeginFunction("DB::enqueue");
            queue.Enqueue(indexer);
            PELLERIX.Common.FunctionDebug.EndFunction("DB::enqueue");
        }

        /// <summary>
        /// Get the training data for the specified training
        /// </summary>
        /// <param name="trainingID">Training ID</param>
        public List<TrainingData> getTrainingData(int trainingID)
        {
            // Returns the recorded samples of one training. PID in TrainingData holds the training
            // ID.
            List<TrainingData> result = new List<TrainingData>();
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return result;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                // Results are ordered by ID so the samples come back in ascending row order.
                // Column indexes 0 to 31 below follow this select list exactly.
                cmd.CommandText = "SELECT PointInTime, Distance, Speed, Power, Energy, Grade, RPM, ";
                cmd.CommandText += "Pulse, Gear, PulsePercent, Strokes, AvPower, MaxPower, StrokesPerMinute, ";
                cmd.CommandText += "CoordX, CoordY, GeoCoordX, GeoCoordY, Height, WithPulseArea, PulseAreaMin, ";
                cmd.CommandText += "PulseAreaMax, WithMaxPulse, MaxPulse, WithRPMArea, RPMAreaMin, RPMAreaMax, ";
                cmd.CommandText += "AutoPower, RangeType, InShadow, ID, BrakeLevel FROM TrainingData WHERE PID = @pid ORDER BY ID";
                cmd.Parameters.AddWithValue("pid", trainingID);
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        TrainingData td = new TrainingData(this);
                        // Attention! the order of data extraction from SQLite data reader is really important!
                        // Getting the order wrong will create random wrong reads and bad exceptions!
                        // Attention!
                        if (!dr.IsDBNull(0))
                            td.PointInTime = dr.GetInt32(0);
                        // Each column is checked for NULL on its own. A NULL leaves that property
                        // at the default TrainingData gives it, rather than dropping the sample.
                        if (!dr.IsDBNull(1))
                            td.Distance = dr.GetDouble(1);
                        if (!dr.IsDBNull(2))
                            td.Speed = dr.GetDouble(2);
                        if (!dr.IsDBNull(3))
                            td.Power = dr.GetDouble(3);
                        if (!dr.IsDBNull(4))
                            td.Energy = dr.GetDouble(4);
                        if (!dr.IsDBNull(5))
                            td.Grade = dr.GetDouble(5);
                        if (!dr.IsDBNull(6))
                            td.RPM = dr.GetDouble(6);
                        if (!dr.IsDBNull(7))
                            td.Pulse = dr.GetDouble(7);
                        if (!dr.IsDBNull(8))
                            td.Gear = dr.GetInt32(8);
                        if (!dr.IsDBNull(9))
                            td.PulsePercent = dr.GetDouble(9);
                        if (!dr.IsDBNull(10))
                            td.Strokes = dr.GetInt32(10);
                        if (!dr.IsDBNull(11))
                            td.AvPower = dr.GetDouble(11);
                        if (!dr.IsDBNull(12))
                            td.MaxPower = dr.GetDouble(12);
                        if (!dr.IsDBNull(13))
                            td.StrokesPerMinute = dr.GetInt32(13);
                        // Position is set only when both X and Y are present. A row with just one
                        // of them gets no position at all.
                        if (!dr.IsDBNull(14) && !dr.IsDBNull(15))
                        {
                            DBPoint2D the2DPoint = new DBPoint2D(dr.GetDouble(14), dr.GetDouble(15));
                            td.Position = the2DPoint;
                        }
                        // The geographic position follows the same rule: both coordinates or
                        // nothing.
                        if (!dr.IsDBNull(16) && !dr.IsDBNull(17))
                        {
                            DBPoint2D the2DGeoPoint = new DBPoint2D(dr.GetDouble(16), dr.GetDouble(17));
                            td.PositionGeo = the2DGeoPoint;
                        }
                        if (!dr.IsDBNull(18))
                            td.Height = dr.GetDouble(18);
                        if (!dr.IsDBNull(19))
                        {
                            // Stored flags count as true only when they equal 1.
                            bool withPulseArea = dr.GetInt32(19) == 1;
                            td.WithPulseArea = withPulseArea;
                        }
                        if (!dr.IsDBNull(20))
                            td.PulseAreaMin = dr.GetDouble(20);
                        if (!dr.IsDBNull(21))
                            td.PulseAreaMax = dr.GetDouble(21);
                        if (!dr.IsDBNull(22))
                        {
                            bool withMaxPulse = dr.GetInt32(22) == 1;
                            td.WithMaxPulse = withMaxPulse;
                        }
                        if (!dr.IsDBNull(23))
                            td.MaxPulse = dr.GetDouble(23);                        
                        if (!dr.IsDBNull(24))
                        {
                            bool withRPMArea = dr.GetInt32(24) == 1;
                            td.WithRPMArea = withRPMArea;
                        }
                        if (!dr.IsDBNull(25))
                            td.RPMAreaMin = dr.GetDouble(25);
                        if (!dr.IsDBNull(26))
                            td.RPMAreaMax = dr.GetDouble(26);
                        if (!dr.IsDBNull(27))
                            td.AutoPower = dr.GetInt32(27);
                        if (!dr.IsDBNull(28))
                            td.RangeType = dr.GetInt32(28);
                        if (!dr.IsDBNull(29))
                        {
                            bool inShadow = dr.GetInt32(29) == 1;
                            td.InShadow = inShadow;
                        }
                        // ID is selected near the end of the list, so it is read at index 30, not
                        // at index 0.
                        if (!dr.IsDBNull(30))
                            td.ID = dr.GetInt64(30);
                        if (!dr.IsDBNull(31))
                            td.BrakeLevel = dr.GetInt32(31);

                        result.Add(td);
                    }
                    catch (Exception) { }
                }
                dr.Close();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }

            return result;
        }
        /// <summary>
        /// Get all cool down marks for the specified training session
        /// </summary>
        /// <param name="trainingID">ID of the training to search the cool down for</param>
        public List<TrainingCoolDown> getCoolDown(int trainingID)
        {
            // Returns the cool-down ranges of one training in ID order. The list is empty when the
            // connection is closed.
            List<TrainingCoolDown> result = new List<TrainingCoolDown>();
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return result;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                cmd.CommandText = "SELECT Start, End, Title, Color FROM TrainingCoolDown WHERE PID = @pid ORDER BY ID";
                cmd.Parameters.AddWithValue("pid", trainingID);
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        TrainingCoolDown tm = new TrainingCoolDown();
                        if (!dr.IsDBNull(0))
                            tm.Start = dr.GetInt32(0);
                        if (!dr.IsDBNull(1))
                            tm.End = dr.GetInt32(1);
                        if (!dr.IsDBNull(2))
                            tm.Title = dr.GetString(2);
                        if (!dr.IsDBNull(3))
                        {
                            // The color is stored as one packed ARGB integer, with alpha in the
                            // high byte. For example, -65536 (0xFFFF0000) becomes opaque red.
                            System.Drawing.Color tmpColor = System.Drawing.Color.FromArgb(dr.GetInt32(3));
                            tm.MarkerColor = tmpColor;
                        }
                        result.Add(tm);
                    }
                    catch (Exception) { }
                }
                dr.Close();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }

            return result;
        }
        /// <summary>
        /// Get a list of all trainings that where continued
        /// </summary>
        /// <param name="trainingID">Search for this training id</param>
        public List<ContinuedTraining> getContinuedTraining(int trainingID)
        {
            // Returns the continuation records of one training in ID order. The list is empty when
            // the connection is closed.
            List<ContinuedTraining> result = new List<ContinuedTraining>();
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return result;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                cmd.CommandText = "SELECT Created,StartIndex,StartDistance, CreatedUTC FROM ContinuedTraining WHERE PID = @pid ORDER BY ID";
                cmd.Parameters.AddWithValue("pid", trainingID);
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    try
                    {
                        ContinuedTraining ct = new ContinuedTraining();
                        if (!dr.IsDBNull(0))
                        {
                            // The local creation time is parsed from text and passed to
                            // setCreatedRaw.
                            ct.setCreatedRaw(Convert.ToDateTime(dr.GetString(0)));
                        }
                        if (!dr.IsDBNull(1))
                            ct.StartIndex = dr.GetInt32(1);
                        if (!dr.IsDBNull(2))
                            ct.StartDistance = dr.GetDouble(2);
                        if (!dr.IsDBNull(3))
                        {
                            // When CreatedUTC is stored, it is used as parsed.
                            ct.setCreatedUTCRaw(Convert.ToDateTime(dr.GetString(3)));
                        }
                        else 
                        {
                            // Backward compatible - derive the UTC time from the local creation time
                            DateTime createdUTC = ct.Created.ToUniversalTime();
                            // Convert.ToDateTime yields an unspecified kind, which ToUniversalTime
                            // treats as local time. On a machine at UTC+2, for example, 10:00
                            // becomes 08:00. If Created was NULL as well, this converts whatever
                            // default ct.Created holds.
                            ct.setCreatedUTCRaw(createdUTC);
                        }
                        result.Add(ct);
                    }
                    catch (Exception) { }
                }
                dr.Close();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }

            return result;
        }
        #endregion

        #region "UserManagment"
        /// <summary>
        /// Get all trainings for a specific user
        /// </summary>
        public List<Training> getUserTrainings(int userID, string orderBy)
        {
            // Returns every training of one user, where PID is the user ID. The list is empty when
            // the connection is closed.
            List<Training> result = new List<Training>();
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return result;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                cmd.CommandText = "SELECT ID, Name, PID, Created, Distance, Duration, EnergyUse, ";
                cmd.CommandText += "DeviceID, CourseID, CourseType, WithPWC, StepHeight, StepWidth, ";
                cmd.CommandText += "TargetPulse, MaxPulse, ResultMode, PWCResult, UserWeight, UserAge, ";
                cmd.CommandText += "RecoveryAvailable, RecoveryStartPulse, RecoveryEndPulse, ";
                cmd.CommandText += "RecoveryDifference, RecoveryNote, realisticCalculation, PowerFactor, ";
                cmd.CommandText += "UseGeoCoord, GearSet, UseAutoPower, RaceDatabaseID, StartPosition, ";
                cmd.CommandText += "TargetPosition, WithIPN, SoftwareVersion, UploadedToKettFit, DeviceKI, DeviceCA, CreatedUTC, DeviceSN, DeviceVE, GUID, SyncVersion, Strokes FROM Training WHERE PID = @pid";
                // Only plain column lists are accepted for the ordering
                if ((orderBy != null) && (orderBy != "") && Regex.IsMatch(orderBy, @"^[A-Za-z0-9_ ,]+$"))
                    cmd.CommandText += " ORDER BY " + orderBy;
                // For example, "Created DESC, Name" passes the pattern. "Created; Name" fails
                // because of the semicolon, and the list then comes back without any ORDER BY and
                // without an error. A null or empty value has the same effect.
                cmd.Parameters.AddWithValue("pid", userID);
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // Each row gets a Training bound to this DB and is kept only if loadTraining
                    // returns true. There is no per-row catch here, so an exception from
                    // loadTraining reaches the caller after the mutex is released.
                    Training td = new Training(this);
                    if (this.loadTraining(td, dr))
                        result.Add(td);
                }
                dr.Close();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }

            return result;
        }
        /// <summary>
        /// Get all trainings for a specific user
        /// </summary>
        public List<Training> getUserTrainings(int userID)
        {
            // Passing null skips the ORDER BY clause, so the rows arrive in database order.
            return getUserTrainings(userID, null);
        }

        /// <summary>
        /// Get the Training that are not synced yet => SyncVersion <= 0!
        /// </summary>
        /// <param name="userID">UID of the user</param>
        public List<Training> getChangedUserTrainings(int userID)
        {
            // Returns the user's trainings that have not been synced yet. The list is empty when
            // the connection is closed.
            List<Training> result = new List<Training>();
            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return result;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                cmd.CommandText = "SELECT ID, Name, PID, Created, Distance, Duration, EnergyUse, ";
                cmd.CommandText += "DeviceID, CourseID, CourseType, WithPWC, StepHeight, StepWidth, ";
                cmd.CommandText += "TargetPulse, MaxPulse, ResultMode, PWCResult, UserWeight, UserAge, ";
                cmd.CommandText += "RecoveryAvailable, RecoveryStartPulse, RecoveryEndPulse, ";
                cmd.CommandText += "RecoveryDifference, RecoveryNote, realisticCalculation, PowerFactor, ";
                cmd.CommandText += "UseGeoCoord, GearSet, UseAutoPower, RaceDatabaseID, StartPosition, ";
                // SyncVersion <= 0 matches both 0 and negative values.
                // getChangedUserTrainingsCount uses the same filter.
                cmd.CommandText += "TargetPosition, WithIPN, SoftwareVersion, UploadedToKettFit, DeviceKI, DeviceCA, CreatedUTC, DeviceSN, DeviceVE, GUID, SyncVersion, Strokes FROM Training WHERE PID = @pid AND SyncVersion <= 0";
                cmd.Parameters.AddWithValue("pid", userID);
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    Training td = new Training(this);
                    if (this.loadTraining(td, dr))
                        result.Add(td);
                }
                dr.Close();
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }

            return result;
        }
        /// <summary>
        /// Count changed trainings that are not synced => SyncVersion <= 0
        /// </summary>
        public int getChangedUserTrainingsCount(int userID)
        {
            // Zero is returned both for a closed connection and when nothing is waiting to sync.
            int count = 0;

            if ((sqlCon == null) || (sqlCon.State != System.Data.ConnectionState.Open))
                return count;

            try
            {
                // Lock the database connection
                sqlConMutex.WaitOne();

                SQLiteCommand cmd = sqlCon.CreateCommand();
                // This counts with the same condition as getChangedUserTrainings, so the number
                // matches that list's length unless rows change between the two calls.
                cmd.CommandText = "SELECT COUNT(*) FROM Training WHERE PID = @pid AND SyncVersion <= 0";
                cmd.Parameters.AddWithValue("pid", userID);
                count = Convert.ToInt32(cmd.ExecuteScalar());
            }
            finally
            {
                // Free the lock
                sqlConMutex.ReleaseMutex();
            }

            return count;
        }
        #endregion
    }
}
