/*
 * Writes new trainings, users, user groups, course infos, tracks, cool-down phases and
 * continued-training rows into the SQLite connection held by this DB object. Every direct write
 * first checks that sqlCon exists and is open, then takes sqlConMutex and releases it in a finally
 * block. Most single-record inserts then reuse the same command to read back the table's highest
 * ID into the object; setCoolDown, setContinuedTrainings, addCoolDown and addContinuedTraining
 * write no ID back. Booleans are written as 0/1 and timestamps as "yyyy-MM-dd HH:mm:ss" text.
 * Training samples are not written here at all but only tagged and enqueued.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using System.Data;
using System.Data.SQLite;

using PELLERIX.Common;

namespace GARVATRO.Database
{
    public partial class DB : System.IDisposable
    {
        #region OBJECTS
        /// <summary>
        /// Inserts one Training row and writes the new row ID back into training.ID. If sqlCon is
        /// null or not open, the method does nothing and training.ID is left untouched.
        /// </summary>
        public void newTraining(Training training)
        {
            if (sqlCon != null)
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    // -1 is the result callers see when the insert does not report exactly one
                    // affected row. It is also the result when the ID cannot be read back.
                    training.ID = -1;
                    try
                    {
                        // The mutex is held across both the INSERT and the following SELECT
                        // MAX(ID). No other command guarded by sqlConMutex can run between them,
                        // so the highest ID is taken to be the row just added.
                        sqlConMutex.WaitOne();

                        using SQLiteCommand cmd = sqlCon.CreateCommand();
                        // The column list and the @-placeholder list must stay in the same order
                        // and count. Adding a column means extending both halves and adding a
                        // matching AddWithValue below.
                        cmd.CommandText = "INSERT INTO Training (PID, Created, Distance, Duration, EnergyUse, Name, DeviceID, CourseID, ";
                        cmd.CommandText += "CourseType, WithPWC, StepHeight, StepWidth, TargetPulse, MaxPulse, ResultMode, PWCResult, UserWeight, ";
                        cmd.CommandText += "UserAge, RecoveryAvailable, RecoveryStartPulse, RecoveryEndPulse, RecoveryDifference, RecoveryNote, ";
                        cmd.CommandText += "realisticCalculation, PowerFactor, UseGeoCoord, GearSet, UseAutoPower, RaceDatabaseID, StartPosition, ";
                        cmd.CommandText += "TargetPosition, WithIPN, SoftwareVersion, UploadedToKettFit, DeviceKI, DeviceCA, CreatedUTC, DeviceSN, DeviceVE, GUID, SyncVersion, Strokes) VALUES (";
                        cmd.CommandText += "@PID, @Created, @Distance, @Duration, @EnergyUse, @Name, @DeviceID, @CourseID, ";
                        cmd.CommandText += "@CourseType, @WithPWC, @StepHeight, @StepWidth, @TargetPulse, @MaxPulse, @ResultMode, @PWCResult, @UserWeight, ";
                        cmd.CommandText += "@UserAge, @RecoveryAvailable, @RecoveryStartPulse, @RecoveryEndPulse, @RecoveryDifference, @RecoveryNote, ";
                        cmd.CommandText += "@realisticCalculation, @PowerFactor, @UseGeoCoord, @GearSet, @UseAutoPower, @RaceDatabaseID, @StartPosition, ";
                        cmd.CommandText += "@TargetPosition, @WithIPN, @SoftwareVersion, @UploadedToKettFit, @DeviceKI, @DeviceCA, @CreatedUTC, @DeviceSN, @DeviceVE, @GUID, @syncVersion, @strokes)";

                        cmd.Parameters.AddWithValue("PID", training.ParentID);
                        // Timestamps are stored as sortable text in 24-hour form without
                        // fractional seconds, so two trainings created within the same second
                        // store the same value.
                        cmd.Parameters.AddWithValue("Created", training.Created.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("Distance", training.Distance);
                        cmd.Parameters.AddWithValue("Duration", training.Duration);
                        cmd.Parameters.AddWithValue("EnergyUse", training.EnergyUse);
                        cmd.Parameters.AddWithValue("Name", training.Name);
                        cmd.Parameters.AddWithValue("DeviceID", training.DeviceID);
                        cmd.Parameters.AddWithValue("CourseID", training.CourseID);
                        cmd.Parameters.AddWithValue("CourseType", (int)training.CourseType);
                        int sqlHelperValue;
                        // Booleans are stored as integers, 1 for true and 0 for false. The same
                        // pattern is repeated for each flag below.
                        if (training.WithPWC) { sqlHelperValue = 1; } else { sqlHelperValue = 0; }
                        cmd.Parameters.AddWithValue("WithPWC", sqlHelperValue);
                        cmd.Parameters.AddWithValue("StepHeight", training.StepHeight);
                        cmd.Parameters.AddWithValue("StepWidth", training.StepWidth);
                        cmd.Parameters.AddWithValue("TargetPulse", training.TargetPulse);
                        cmd.Parameters.AddWithValue("MaxPulse", training.MaxPulse);
                        cmd.Parameters.AddWithValue("ResultMode", (int)training.ResultMode);
                        cmd.Parameters.AddWithValue("PWCResult", training.PWCResult);
                        cmd.Parameters.AddWithValue("UserWeight", training.UserWeight);
                        cmd.Parameters.AddWithValue("UserAge", training.UserAge);
                        int recoveryAvailable;
                        if (training.HasRecoveryValues) { recoveryAvailable = 1; } else { recoveryAvailable = 0; }
                        cmd.Parameters.AddWithValue("RecoveryAvailable", recoveryAvailable);
                        cmd.Parameters.AddWithValue("RecoveryStartPulse", training.RecoveryStart);
                        cmd.Parameters.AddWithValue("RecoveryEndPulse", training.RecoveryEnd);
                        cmd.Parameters.AddWithValue("RecoveryDifference", training.RecoveryDiff);
                        cmd.Parameters.AddWithValue("RecoveryNote", training.RecoveryNote);
                        int realisticCalculation;
                        if (training.RealisticCalculation) { realisticCalculation = 1; } else { realisticCalculation = 0; }
                        cmd.Parameters.AddWithValue("realisticCalculation", realisticCalculation);
                        cmd.Parameters.AddWithValue("PowerFactor", training.PowerFactor);
                        int useGeoCoord;
                        if (training.UseGeoCoord) { useGeoCoord = 1; } else { useGeoCoord = 0; }
                        cmd.Parameters.AddWithValue("UseGeoCoord", useGeoCoord);
                        cmd.Parameters.AddWithValue("GearSet", (int)training.GearSet);
                        int useAutoGear;
                        if (training.UseAutoPower) { useAutoGear = 1; } else { useAutoGear = 0; }
                        cmd.Parameters.AddWithValue("UseAutoPower", useAutoGear);
                        cmd.Parameters.AddWithValue("RaceDatabaseID", training.RaceDatabaseID);
                        cmd.Parameters.AddWithValue("StartPosition", training.StartPosition);
                        cmd.Parameters.AddWithValue("TargetPosition", training.TargetPosition);
                        int withIPN;
                        if (training.WithIPN) { withIPN = 1; } else { withIPN = 0; }
                        cmd.Parameters.AddWithValue("WithIPN", withIPN);
                        cmd.Parameters.AddWithValue("SoftwareVersion", training.SoftwareVersion);
                        int uploadedToKettFit;
                        if (training.UploadedToKettFit) { uploadedToKettFit = 1; } else { uploadedToKettFit = 0; }
                        cmd.Parameters.AddWithValue("UploadedToKettFit", uploadedToKettFit);
                        cmd.Parameters.AddWithValue("DeviceKI", training.DeviceKI);
                        cmd.Parameters.AddWithValue("DeviceCA", training.DeviceCA);
                        cmd.Parameters.AddWithValue("CreatedUTC", training.CreatedUTC.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("DeviceSN", training.DeviceSN);
                        cmd.Parameters.AddWithValue("DeviceVE", training.DeviceVE);
                        cmd.Parameters.AddWithValue("GUID", training.GUID);
                        cmd.Parameters.AddWithValue("syncVersion", training.SyncVersion);
                        cmd.Parameters.AddWithValue("strokes", training.Strokes);

                        // ExecuteNonQuery returns the affected row count. Anything other than 1
                        // skips the ID lookup and leaves training.ID at -1.
                        if (cmd.ExecuteNonQuery() == 1)
                        {
                            // The insert parameters are cleared before reusing the command for the
                            // ID query, which takes no parameters.
                            cmd.CommandText = "SELECT MAX(ID) FROM Training";
                            cmd.Parameters.Clear();
                            using SQLiteDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                            if (r.Read())
                            {
                                // GetInt32 assumes the highest ID fits into an int. The track
                                // insert instead reads its ID with GetInt64.
                                training.ID = r.GetInt32(0);
                            }
                            r.Close();
                        }
                    }
                    finally
                    {
                        // Released in finally, so an exception from any command above still frees
                        // the mutex for other callers.
                        sqlConMutex.ReleaseMutex();
                    }
                }
            }
        }
        /// <summary>
        /// Derives a unique folder name for the user, stores it in user.FolderName and sets user.ID
        /// to -1. It inserts the user only when no existing user has the same GUID; otherwise
        /// user.ID stays -1. A null user.Name throws at name.Length before anything is written.
        /// </summary>
        public void newUser(User user)
        {
            if (sqlCon != null)
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    // Ordnername vorbereiten
                    string name = user.Name;
                    // Strips every character that is not an ASCII digit or letter. For example,
                    // "Jo-Ann Ö." becomes "JoAnn". The index only advances when a character is
                    // kept, because Remove shifts the following characters left.
                    for (int i = 0; i < name.Length; )
                    {
                        // The range checks use ASCII bounds only, so accented and other non-ASCII
                        // letters are removed as well.
                        if (((name[i] < '0') || (name[i] > '9')) && ((name[i] < 'A') || (name[i] > 'Z')) && ((name[i] < 'a') || (name[i] > 'z')))
                        {
                            name = name.Remove(i, 1);
                        }
                        else
                        {
                            i++;
                        }
                    }
                    // Neuen Ordnernamen finden
                    List<User> users = getAllUsers();
                    // no is the numeric suffix appended to the raw name when the folder name is
                    // already taken.
                    int no = 0;
                    // The guard is needed because the search below reads users[0] before checking
                    // the bounds. With no users, the stripped name is used directly.
                    if (users.Count > 0)
                    {
                        int i;
                        do
                        {
                            i = 0;
                            // The comparison ignores case. With existing folders "Anna" and
                            // "anna1", "Anna" matches, so no becomes 1. "Anna1" then matches
                            // "anna1", so no becomes 2. "Anna2" finds no match, the inner loop
                            // ends with i == users.Count, and the do-while exits.
                            while (String.Compare(users[i].FolderName, name, true) != 0)
                            {
                                i++;
                                if (i >= users.Count)
                                    break;
                            }
                            // If i stopped short of users.Count, a match was found and the next
                            // suffix is tried.
                            if (i < users.Count)
                            {
                                no++;
                                // The suffix is appended to the original user.Name, not to the
                                // previous candidate, and the whole string is stripped again. This
                                // yields "Anna2" rather than "Anna12".
                                name = user.Name + no.ToString();
                                for (int j = 0; j < name.Length; )
                                {
                                    if (((name[j] < '0') || (name[j] > '9')) && ((name[j] < 'A') || (name[j] > 'Z')) && ((name[j] < 'a') || (name[j] > 'z')))
                                    {
                                        name = name.Remove(j, 1);
                                    }
                                    else
                                    {
                                        j++;
                                    }
                                }
                            }
                        }
                        while (i < users.Count);
                    }
                    // The folder name is assigned even when the GUID check below skips the insert.
                    user.FolderName = name;

                    // -1 is what callers see when the user was not inserted: a duplicate GUID, a
                    // failed insert, or no ID read back.
                    user.ID = -1;

                    // The duplicate check runs against the list fetched before the mutex is taken.
                    // The folder-name search also runs outside the mutex.
                    if(!users.Any(x => x.GUID == user.GUID)){
                    try
                    {
                        // The mutex covers the INSERT and the SELECT MAX(ID) together, the same as
                        // in newTraining.
                        sqlConMutex.WaitOne();
                        SQLiteCommand cmd = sqlCon.CreateCommand();
                        cmd.CommandText = "INSERT INTO User (PID, Name, FirstName, City, Street, Birthday, ";
                        cmd.CommandText += "EnergyUnit, ExportDir, Gender, Height, MemorySlot, Password, RouteUnit, Weight, ";
                        cmd.CommandText += "LimitPower, LimitPulse, realisticCalculation, PowerFactor, LimitSpeed, ";
                        cmd.CommandText += "FolderName, MinLimitPower, EnableGradeFromPitchCross, PortalUsername, PortalPassword, ";
                        cmd.CommandText += "GearSet, UseAutoGear, MaxAutoGearPower, LimitPowerCross, realisticCalculationCross, ";
                        cmd.CommandText += "PowerFactorCross, MinLimitPowerCross, UseAutoGearCross, MaxAutoGearPowerCross, MaxPulse, SpeedUnit, WeightInputReminder, ";
                        cmd.CommandText += "SportType, IdlePulse, KettFitUsername, KettFitPassword, ExternalKey, AliasName,GUID,SyncVersion,LastSyncVersion, SyncUser, HeartRateDevice) VALUES (";
                        cmd.CommandText += "@PID, @Name, @FirstName, @City, @Street, @Birthday, ";
                        cmd.CommandText += "@EnergyUnit, @ExportDir, @Gender, @Height, @MemorySlot, @Password, @RouteUnit, @Weight, ";
                        cmd.CommandText += "@LimitPower, @LimitPulse, @realisticCalculation, @PowerFactor, @LimitSpeed, ";
                        cmd.CommandText += "@FolderName, @MinLimitPower, @EnableGradeFromPitchCross, @PortalUsername, @PortalPassword, ";
                        cmd.CommandText += "@GearSet, @UseAutoGear, @MaxAutoGearPower, @LimitPowerCross, @realisticCalculationCross, ";
                        cmd.CommandText += "@PowerFactorCross, @MinLimitPowerCross, @UseAutoGearCross, @MaxAutoGearPowerCross, @MaxPulse,@SpeedUnit, @WeightInputReminder, ";
                        cmd.CommandText += "@SportType, @IdlePulse, @KettFitUsername, @KettFitPassword, @ExternalKey, @AliasName,@GUID,@SyncVersion,@LastSyncVersion,@SyncUser, @HeartRateDevice)";

                        cmd.Parameters.AddWithValue("PID", user.ParentID);
                        cmd.Parameters.AddWithValue("Name", user.Name);
                        cmd.Parameters.AddWithValue("FirstName", user.FirstName);
                        cmd.Parameters.AddWithValue("City", user.City);
                        cmd.Parameters.AddWithValue("Street", user.Street);
                        // The birthday is stored as date-only text, so any time part of
                        // user.Birthday is dropped.
                        cmd.Parameters.AddWithValue("Birthday", user.Birthday.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("EnergyUnit", (int)user.EnergyUnit);
                        cmd.Parameters.AddWithValue("ExportDir", user.ExportDir);
                        cmd.Parameters.AddWithValue("Gender", (int)user.Gender);
                        cmd.Parameters.AddWithValue("Height", user.Height);
                        cmd.Parameters.AddWithValue("MemorySlot", (int)user.MemorySlot);
                        // The password column is filled from getPasswordDB() rather than a plain
                        // property. The value written is whatever that method returns.
                        cmd.Parameters.AddWithValue("Password", user.getPasswordDB());
                        cmd.Parameters.AddWithValue("RouteUnit", (int)user.RouteUnit);
                        cmd.Parameters.AddWithValue("Weight", user.Weight);

                        cmd.Parameters.AddWithValue("LimitPower", user.LimitPower);
                        cmd.Parameters.AddWithValue("LimitPulse", user.LimitPulse);
                        // Written as constant true regardless of any setting on user. The same
                        // applies to realisticCalculationCross below.
                        cmd.Parameters.AddWithValue("realisticCalculation", true);
                        cmd.Parameters.AddWithValue("PowerFactor", user.PowerFactor);
                        cmd.Parameters.AddWithValue("LimitSpeed", user.LimitSpeed);

                        cmd.Parameters.AddWithValue("FolderName", user.FolderName);

                        cmd.Parameters.AddWithValue("MinLimitPower", user.MinLimitPower);
                        cmd.Parameters.AddWithValue("EnableGradeFromPitchCross", user.EnableGradeFromPitchCross);

                        cmd.Parameters.AddWithValue("PortalUsername", user.PortalUsername);
                        cmd.Parameters.AddWithValue("PortalPassword", user.PortalPassword);

                        cmd.Parameters.AddWithValue("GearSet", (int)user.GearSet);
                        cmd.Parameters.AddWithValue("UseAutoGear", user.UseAutoGear);
                        cmd.Parameters.AddWithValue("MaxAutoGearPower", user.MaxPowerAutoGear);

                        //Limitbetrag für Gradient aus Pitch
                        cmd.Parameters.AddWithValue("LimitPowerCross", user.LimitPowerCross);
                        // Constant true, matching realisticCalculation above. Unlike newTraining,
                        // these flags are passed as values without 0/1 mapping.
                        cmd.Parameters.AddWithValue("realisticCalculationCross", true);
                        cmd.Parameters.AddWithValue("PowerFactorCross", user.PowerFactorCross);
                        cmd.Parameters.AddWithValue("MinLimitPowerCross", user.MinLimitPowerCross);
                        cmd.Parameters.AddWithValue("UseAutoGearCross", user.UseAutoGearCross);
                        cmd.Parameters.AddWithValue("MaxAutoGearPowerCross", user.MaxAutoGearPowerCross);

                        cmd.Parameters.AddWithValue("MaxPulse", user.CustomMaxPulse);
                        cmd.Parameters.AddWithValue("SpeedUnit", (int)user.SpeedUnit);

                        cmd.Parameters.AddWithValue("WeightInputReminder", user.WeightInputReminder);
                        cmd.Parameters.AddWithValue("SportType", (int)user.SportType);
                        cmd.Parameters.AddWithValue("IdlePulse", user.IdlePulse);
                        cmd.Parameters.AddWithValue("KettFitUsername", user.KettFitUsername);
                        cmd.Parameters.AddWithValue("KettFitPassword", user.KettFitPassword);
                        cmd.Parameters.AddWithValue("ExternalKey", user.ExternalKey);
                        
                        cmd.Parameters.AddWithValue("AliasName", user.Alias);

                        cmd.Parameters.AddWithValue("GUID", user.GUID);
                        cmd.Parameters.AddWithValue("SyncVersion", user.SyncVersion);
                        cmd.Parameters.AddWithValue("LastSyncVersion", user.LastSyncVersion);
                        // SyncUser is the one flag in this insert mapped explicitly to 1/0. The
                        // other flag-like properties are passed through as they are.
                        int syncUser=user.SyncUser?1:0;
                        cmd.Parameters.AddWithValue("SyncUser", syncUser);
                        cmd.Parameters.AddWithValue("HeartRateDevice", user.HeartRateDevice);
                        // Only a single affected row triggers the ID read-back. Otherwise user.ID
                        // stays -1.
                        if (cmd.ExecuteNonQuery() == 1)
                        {
                            cmd.Parameters.Clear();
                            // This relies on the same highest-ID assumption as the Training
                            // insert, guarded by the held mutex.
                            cmd.CommandText = "SELECT MAX(ID) FROM User";
                            SQLiteDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                            if (r.Read())
                            {
                                user.ID = r.GetInt32(0);
                            }
                            r.Close();
                        }
                    }
                    finally
                    {
                        sqlConMutex.ReleaseMutex();
                    }
                }}
            }
        }
        /// <summary>
        /// Inserts a UserGroup with only its name and parent ID. It writes the new row ID into
        /// group.ID, or -1 if the insert does not affect exactly one row.
        /// </summary>
        public void newUserGroup(UserGroup group)
        {
            if (sqlCon != null)
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    // Set only when the connection is open. With no open connection, group.ID
                    // keeps its previous value.
                    group.ID = -1;
                    try
                    {
                        sqlConMutex.WaitOne();

                        SQLiteCommand cmd = sqlCon.CreateCommand();
                        cmd.CommandText = "INSERT INTO UserGroup (Name, PID) VALUES (@Name,@PID)";
                        cmd.Parameters.AddWithValue("Name", group.Name);
                        cmd.Parameters.AddWithValue("PID", group.ParentID);
                        if (cmd.ExecuteNonQuery() == 1)
                        {
                            cmd.Parameters.Clear();
                            // The same read-back as the other inserts: the highest UserGroup ID is
                            // taken as the new group's ID while the mutex is still held.
                            cmd.CommandText = "SELECT MAX(ID) FROM UserGroup";
                            SQLiteDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                            if (r.Read())
                            {
                                group.ID = r.GetInt32(0);
                            }
                            r.Close();
                        }
                    }
                    finally
                    {
                        sqlConMutex.ReleaseMutex();
                    }
                }
            }
        }
        /// <summary>
        /// Inserts a CourseInfo row and reads its ID back into info.ID. Unlike the other inserts,
        /// info.ID is not reset to -1 first, so a failed insert leaves the previous value in place.
        /// </summary>
        public void newInfo(CourseInfo info)
        {
            if (sqlCon != null)
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    try
                    {
                        sqlConMutex.WaitOne();

                        SQLiteCommand cmd = sqlCon.CreateCommand();
                        // The CourseInfo table links to its owner through a column named User, not
                        // PID.
                        cmd.CommandText = "INSERT INTO CourseInfo (User, CourseID, LastUse, Finished, LastPoint, LastTime, LastTraining) VALUES (";
                        cmd.CommandText += "@User, @CourseID, @LastUse, @Finished, @LastPoint, @LastTime, @LastTraining)";
                        // The User column is filled from info.ParentID, and LastTraining is filled
                        // from info.LastTrainingID.
                        cmd.Parameters.AddWithValue("User", info.ParentID);
                        cmd.Parameters.AddWithValue("CourseID", info.CourseID);
                        cmd.Parameters.AddWithValue("LastUse", info.LastUse.ToString("yyyy-MM-dd HH:mm:ss"));
                        int finished;
                        if (info.Finished) { finished = 1; } else { finished = 0; }
                        cmd.Parameters.AddWithValue("Finished",finished);
                        cmd.Parameters.AddWithValue("LastPoint", info.LastPoint);
                        cmd.Parameters.AddWithValue("LastTime", info.LastTime);
                        cmd.Parameters.AddWithValue("LastTraining", info.LastTrainingID);
                        // As elsewhere, only an affected-row count of exactly 1 triggers reading
                        // the new ID.
                        if (cmd.ExecuteNonQuery() == 1)
                        {
                            cmd.Parameters.Clear();
                            cmd.CommandText = "SELECT MAX(ID) FROM CourseInfo";
                            SQLiteDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                            if (r.Read())
                            {
                                info.ID = r.GetInt32(0);
                            }
                            r.Close();
                        }
                    }
                    finally
                    {
                        sqlConMutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a Track and stores the new TrackID. A null track, or a closed or missing
        /// connection, returns without writing anything. track.TrackID is not reset before the
        /// insert.
        /// </summary>
        public void newTrack(Track track)
        {
            if (sqlCon != null)
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    // The null check comes after the connection checks and before the mutex, so a
                    // null track never takes the lock.
                    if (track != null)
                    {
                        {
                            try
                            {
                                sqlConMutex.WaitOne();

                                SQLiteCommand cmd = sqlCon.CreateCommand();
                                cmd.CommandText = "INSERT INTO Tracks (CourseID, UserID, Name, Type, Length, Comment1, Comment2, FilePath, StartX, StartY, Modified, OnlineCourse, VirtualDirectory, Customizable, HasRLV, Country, MinGrade, MaxGrade, HeightDiff, HeightUp,HeightDown,GUID) ";
                                cmd.CommandText += " VALUES (";
                                cmd.CommandText += "@CourseID, @UserID, @Name, @Type, @Length, @Comment1, @Comment2, @FilePath, @StartX, @StartY, @Modified, @OnlineCourse, @VirtualDirectory, @Customizable, @HasRLV, @Country, @MinGrade, @MaxGrade, @HeightDiff, @HeightUp,@HeightDown,@GUID)";
                                cmd.Parameters.AddWithValue("CourseID", track.CourseID);
                                cmd.Parameters.AddWithValue("UserID", track.UserID);
                                cmd.Parameters.AddWithValue("Name", track.Name);
                                cmd.Parameters.AddWithValue("Type", (int)track.CourseType);
                                cmd.Parameters.AddWithValue("Length", track.Length);
                                cmd.Parameters.AddWithValue("Comment1", track.Comment1);
                                cmd.Parameters.AddWithValue("Comment2", track.Comment2);
                                cmd.Parameters.AddWithValue("FilePath", track.FilePath);
                                cmd.Parameters.AddWithValue("StartX", track.Start.X);
                                cmd.Parameters.AddWithValue("StartY", track.Start.Y);
                                cmd.Parameters.AddWithValue("Modified", track.Modified.ToString("yyyy-MM-dd HH:mm:ss"));
                                int onlineCourse;
                                if (track.OnlineCourse) { onlineCourse = 1; } else { onlineCourse = 0; }
                                cmd.Parameters.AddWithValue("OnlineCourse", onlineCourse);
                                cmd.Parameters.AddWithValue("VirtualDirectory", track.VirtualDirectory);
                                int customizable;
                                if (track.Customizable) { customizable = 1; } else { customizable = 0; }
                                cmd.Parameters.AddWithValue("Customizable", customizable);
                                int hasRLV;
                                if (track.HasRLV) { hasRLV = 1; } else { hasRLV = 0; }
                                cmd.Parameters.AddWithValue("HasRLV", hasRLV);
                                cmd.Parameters.AddWithValue("Country", track.Country);
                                cmd.Parameters.AddWithValue("MinGrade", track.MinGrade);
                                cmd.Parameters.AddWithValue("MaxGrade", track.MaxGrade);
                                cmd.Parameters.AddWithValue("HeightDiff", track.HeightDifference);
                                cmd.Parameters.AddWithValue("HeightUp", track.HeightUp);
                                cmd.Parameters.AddWithValue("HeightDown", track.HeightDown);
                                cmd.Parameters.AddWithValue("GUID", track.GUID);

                                if (cmd.ExecuteNonQuery() == 1)
                                {
                                    cmd.Parameters.Clear();
                                    // Tracks use TrackID as the key column. The highest value is
                                    // read while the mutex is still held.
                                    cmd.CommandText = "SELECT MAX(TrackID) FROM Tracks";
                                    SQLiteDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                                    if (r.Read())
                                    {
                                        // The ID is read as a 64-bit value, unlike the int IDs
                                        // read for the other tables.
                                        track.TrackID = r.GetInt64(0);
                                    }
                                    r.Close();
                                }
                            }
                            finally
                            {
                                sqlConMutex.ReleaseMutex();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does not touch the database directly. It marks the sample as an insert and adds it to
        /// queue, and only when the connection is open; otherwise the data is dropped silently.
        /// </summary>
        public void addTrainingData(TrainingData data)
        {
            if (sqlCon != null)
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    // The operation tag is set before Enqueue, so the object already carries it
                    // when it becomes visible in queue.
                    data.Operation = QueueObject.QueueOperation.qoInsert;
                    FunctionDebug.BeginFunction("DB::enqueue");
                    queue.Enqueue(data);
                    FunctionDebug.EndFunction("DB::enqueue");
                }
            }
        }
        /// <summary>
        /// Queues the sample tagged as an update. As with addTrainingData, nothing is queued when
        /// the connection is missing or closed.
        /// </summary>
        public void updateTrainingData(TrainingData data)
        {
            if (sqlCon != null)
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    data.Operation = QueueObject.QueueOperation.qoUpdate;
                    FunctionDebug.BeginFunction("DB::enqueue");
                    queue.Enqueue(data);
                    FunctionDebug.EndFunction("DB::enqueue");
                }
            }
        }
        /// <summary>
        /// Queues the sample tagged as a delete. No mutex is taken here because no SQL runs in this
        /// method.
        /// </summary>
        public void deleteTrainingData(TrainingData data)
        {
            if (sqlCon != null)
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    data.Operation = QueueObject.QueueOperation.qoDelete;
                    FunctionDebug.BeginFunction("DB::enqueue");
                    queue.Enqueue(data);
                    FunctionDebug.EndFunction("DB::enqueue");
                }
            }
        }

        /// <summary>
        /// Replaces all cool-down phases of a training with the given list: it first deletes every
        /// existing row for trainingID, then inserts one row per list entry. An empty list just
        /// removes the existing phases.
        /// </summary>
        public void setCoolDown(int trainingID, List<TrainingCoolDown> cd)
        {
            if (sqlCon != null)
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    try
                    {
                        sqlConMutex.WaitOne();

                        // Alte Cool-Down-Phasen mit dieser Training-ID löschen
                        SQLiteCommand cmd = sqlCon.CreateCommand();
                        // The delete runs before the inserts under the same mutex hold, so no
                        // other sqlConMutex user sees a mix of old and new phases between
                        // statements.
                        cmd.CommandText = "DELETE FROM TrainingCoolDown WHERE PID = @pid";
                        cmd.Parameters.AddWithValue("pid", trainingID);
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "INSERT INTO TrainingCoolDown (PID, Start, End, Title, Color) VALUES (@PID, @Start, @End, @Title, @Color)";

                        // The command text is set once and reused for every element. Only the
                        // parameters change per iteration.
                        for (int i = 0; i < cd.Count; i++)
                        {
                            TrainingCoolDown cc = cd[i];
                            // Clearing is needed because AddWithValue appends. Without it, the
                            // second iteration would add duplicate parameter names. The first
                            // Clear also removes the "pid" parameter left over from the DELETE.
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("PID", trainingID);
                            cmd.Parameters.AddWithValue("Start", cc.Start);
                            cmd.Parameters.AddWithValue("End", cc.End);
                            cmd.Parameters.AddWithValue("Title", cc.Title);
                            // The colour is stored as the 32-bit ARGB integer from ToArgb, so
                            // alpha is kept along with red, green and blue.
                            cmd.Parameters.AddWithValue("Color", cc.MarkerColor.ToArgb());
                            cmd.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        sqlConMutex.ReleaseMutex();
                    }
                }
            }
        }
        /// <summary>
        /// Appends a single cool-down row for trainingID without deleting existing ones. It writes
        /// no ID back to the object.
        /// </summary>
        public void addCoolDown(int trainingID, TrainingCoolDown cd)
        {
            if (sqlCon != null)
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    try
                    {
                        sqlConMutex.WaitOne();

                        SQLiteCommand cmd = sqlCon.CreateCommand();
                        // The statement is identical to the insert in setCoolDown. Both must be
                        // changed together if the TrainingCoolDown columns change.
                        cmd.CommandText = "INSERT INTO TrainingCoolDown (PID, Start, End, Title, Color) VALUES (@PID, @Start, @End, @Title, @Color)";
                        cmd.Parameters.AddWithValue("PID", trainingID);
                        cmd.Parameters.AddWithValue("Start", cd.Start);
                        cmd.Parameters.AddWithValue("End", cd.End);
                        cmd.Parameters.AddWithValue("Title", cd.Title);
                        cmd.Parameters.AddWithValue("Color", cd.MarkerColor.ToArgb());
                        cmd.ExecuteNonQuery();
                    }
                    finally
                    {
                        sqlConMutex.ReleaseMutex();
                    }
                }
            }
        }
        /// <summary>
        /// Replaces all ContinuedTraining rows of a training: it deletes those with PID =
        /// trainingID, then inserts one row per list entry under the same mutex hold. An empty list
        /// leaves the training with none.
        /// </summary>
        public void setContinuedTrainings(int trainingID, List<ContinuedTraining> cts)
        {
            if (sqlCon != null)
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    try
                    {
                        sqlConMutex.WaitOne();

                        // Alte Continued-Phasen mit dieser Training-ID löschen
                        SQLiteCommand cmd = sqlCon.CreateCommand();
                        // The delete runs unconditionally, so rows are removed even if an insert
                        // later throws. The mutex is still released in finally.
                        cmd.CommandText = "DELETE FROM ContinuedTraining WHERE PID = @pid";
                        cmd.Parameters.AddWithValue("pid", trainingID);
                        cmd.ExecuteNonQuery();

                        // Both local and UTC creation times are stored as separate text columns in
                        // the same format.
                        cmd.CommandText = "INSERT INTO ContinuedTraining (PID, Created, StartIndex, StartDistance, CreatedUTC) VALUES (@PID, @Created, @StartIndex, @StartDistance, @CreatedUTC)";

                        for (int i = 0; i < cts.Count; i++)
                        {
                            ContinuedTraining ct = cts[i];
                            // Parameters are rebuilt per entry, for the same reason as in
                            // setCoolDown.
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("PID", trainingID);
                            cmd.Parameters.AddWithValue("Created", ct.Created.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmd.Parameters.AddWithValue("StartIndex", ct.StartIndex);
                            cmd.Parameters.AddWithValue("StartDistance", ct.StartDistance);
                            cmd.Parameters.AddWithValue("CreatedUTC", ct.CreatedUTC.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    finally
                    {
                        sqlConMutex.ReleaseMutex();
                    }
                }
            }
        }
        /// <summary>
        /// Appends one ContinuedTraining row for trainingID and leaves existing rows in place. The
        /// column list matches the insert in setContinuedTrainings.
        /// </summary>
        public void addContinuedTraining(int trainingID, ContinuedTraining ct)
        {
            if (sqlCon != null)
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    try
                    {
                        sqlConMutex.WaitOne();

                        SQLiteCommand cmd = sqlCon.CreateCommand();
                        cmd.CommandText = "INSERT INTO ContinuedTraining (PID, Created, StartIndex, StartDistance, CreatedUTC) VALUES (@PID, @Created, @StartIndex, @StartDistance, @CreatedUTC)";
                        cmd.Parameters.AddWithValue("PID", trainingID);
                        cmd.Parameters.AddWithValue("Created", ct.Created.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("StartIndex", ct.StartIndex);
                        cmd.Parameters.AddWithValue("StartDistance", ct.StartDistance);
                        cmd.Parameters.AddWithValue("CreatedUTC", ct.CreatedUTC.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.ExecuteNonQuery();
                    }
                    finally
                    {
                        sqlConMutex.ReleaseMutex();
                    }
                }
            }
        }

        #endregion OBJECTS
    }
}
