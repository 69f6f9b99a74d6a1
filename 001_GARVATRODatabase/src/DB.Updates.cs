/*
 * Persists per-user and per-training data to a SQLite database through the shared connection
 * sqlCon of the partial DB class. Every method first checks that sqlCon exists and is open, and
 * returns without doing anything otherwise. The direct writers hold sqlConMutex for their whole
 * sequence of statements and release it in a finally block, so commands from different threads do
 * not interleave on the one connection. Trainings and course infos are not written here; they are
 * tagged as updates and added to queue instead. Notices and IPN results come in load/update pairs:
 * an ID below zero means no row exists yet, so the update inserts and then calls the matching load
 * to read back the new row's ID.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using GARVATRO.Database;
using PELLERIX.Common;
using File = System.IO.File;

namespace GARVATRO.Database
{
    public partial class DB : IDisposable
    {
        /// <summary>
        /// Replaces the stored layout for one user and view mode. All rows for that PID and
        /// ViewMode are deleted, then one row per element of uv is inserted in list order. A list
        /// of three entries runs one DELETE and three INSERTs; an empty list leaves the user with
        /// no rows for that mode. No transaction is begun here, so each statement runs on its own.
        /// </summary>
        public void setUserView(int userID, Common.ViewMode mode, List<UserView> uv)
        {
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    // Taken before the first command so that the delete and all inserts run while
                    // no other DB method holds the connection.
                    sqlConMutex.WaitOne();
                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "DELETE FROM UserView WHERE PID = @pid AND ViewMode = @vm";
                    cmd.Parameters.AddWithValue("pid", userID);
                    cmd.Parameters.AddWithValue("vm", (int)mode);
                    cmd.ExecuteNonQuery();

                    // The same command object is reused: its CommandText is swapped for the insert
                    // while the delete's parameters are still attached.
                    cmd.CommandText = "INSERT INTO UserView (PID, ViewMode, ElementType, LineHeight, LineNum, ColNum, ColWidth, Visible) VALUES (";
                    cmd.CommandText += "@PID, @ViewMode, @ElementType, @LineHeight, @LineNum, @ColNum, @ColWidth, @Visible)";
                    for (int i = 0; i < uv.Count; i++)
                    {
                        // Clearing is needed on each pass. On the first pass it drops the delete's
                        // pid and vm parameters, and on later passes the previous element's
                        // values; without it, parameters from earlier statements would stay
                        // attached to the command.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("PID", userID);
                        // ViewMode and ElementType are stored as the integer values of their
                        // enums.
                        cmd.Parameters.AddWithValue("ViewMode", (int)mode);
                        cmd.Parameters.AddWithValue("ElementType", (int)uv[i].ElementType);
                        cmd.Parameters.AddWithValue("LineHeight", uv[i].LineHeight);
                        cmd.Parameters.AddWithValue("LineNum", uv[i].LineNum);
                        cmd.Parameters.AddWithValue("ColNum", uv[i].ColNum);
                        cmd.Parameters.AddWithValue("ColWidth", uv[i].ColWidth);
                        cmd.Parameters.AddWithValue("Visible", uv[i].Visible);
                        cmd.ExecuteNonQuery();
                    }
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }

            }
        }

        /// <summary>
        /// Uses the same delete-then-insert replacement as setUserView, but for the status view
        /// layout keyed only by user. Every UserStatusView row of that PID is removed, and each
        /// entry of usv is written with its Position, its element type as an integer and its
        /// Visible flag. An empty list clears the user's status layout.
        /// </summary>
        public void setUserStatusView(int userID, List<UserStatusView> usv)
        {
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    sqlConMutex.WaitOne();
                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "DELETE FROM UserStatusView WHERE PID = @pid";
                    cmd.Parameters.AddWithValue("pid", userID);
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "INSERT INTO UserStatusView (PID, Position, ElementType, Visible) VALUES (@PID, @Position, @ElementType, @Visible)";
                    for (int i = 0; i < usv.Count; i++)
                    {
                        // As in setUserView, this clears the delete's pid parameter on the first
                        // pass and the previous entry's values afterwards, before the next row is
                        // bound.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("PID", userID);
                        cmd.Parameters.AddWithValue("Position", usv[i].Position);
                        cmd.Parameters.AddWithValue("ElementType", (int)usv[i].ElementType);
                        cmd.Parameters.AddWithValue("Visible", usv[i].Visible);
                        cmd.ExecuteNonQuery();
                    }
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Does not touch the database directly: training is marked qoUpdate and added to queue, so
        /// this method returns before any row is written, and the connection lock is never taken
        /// here. The open-connection check still applies, so with no open connection the training
        /// is neither marked nor queued.
        /// </summary>
        public void updateTraining(Training training)
        {
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {
                training.Operation = QueueObject.QueueOperation.qoUpdate;
                FunctionDebug.BeginFunction("DB::enqueue");
                queue.Enqueue(training);
                FunctionDebug.EndFunction("DB::enqueue");
            }
        }

        /// <summary>
        /// Overwrites every listed column of the User row whose ID equals user.ID with the current
        /// values of user, PID included, so the same call can also move the user under another
        /// parent. Values are written as the object holds them; nothing is merged with what the row
        /// stored before.
        /// </summary>
        public void updateUser(User user)
        {
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    sqlConMutex.WaitOne();
                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    // The statement is built in pieces. Each @name here must match one
                    // AddWithValue below, and several column names differ from the property that
                    // feeds them: MaxAutoGearPower comes from MaxPowerAutoGear, MaxPulse from
                    // CustomMaxPulse and AliasName from Alias.
                    cmd.CommandText = "UPDATE User SET ";
                    cmd.CommandText += "PID = @PID, Name = @Name, FirstName = @FirstName, City = @City, Street = @Street, Birthday = @Birthday, EnergyUnit = @EnergyUnit, ";
                    cmd.CommandText += "ExportDir = @ExportDir, Gender = @Gender, Height = @Height, MemorySlot = @MemorySlot, Password = @Password, ";
                    cmd.CommandText += "RouteUnit = @RouteUnit, Weight = @Weight, ";
                    cmd.CommandText += "LimitPower = @LimitPower, LimitPulse = @LimitPulse, realisticCalculation = @realisticCalculation, PowerFactor = @PowerFactor, LimitSpeed = @LimitSpeed, ";
                    cmd.CommandText += "FolderName = @FolderName, MinLimitPower = @MinLimitPower, EnableGradeFromPitchCross = @EnableGradeFromPitchCross, PortalUsername = @PortalUsername, PortalPassword = @PortalPassword, ";
                    cmd.CommandText += "GearSet = @GearSet, UseAutoGear = @UseAutoGear, MaxAutoGearPower = @MaxAutoGearPower, ";
                    cmd.CommandText += "LimitPowerCross = @LimitPowerCross, realisticCalculationCross = @realisticCalculationCross, PowerFactorCross = @PowerFactorCross, MinLimitPowerCross = @MinLimitPowerCross, UseAutoGearCross = @UseAutoGearCross, ";
                    cmd.CommandText += "MaxAutoGearPowerCross = @MaxAutoGearPowerCross, MaxPulse = @MaxPulse, SpeedUnit = @SpeedUnit, WeightInputReminder = @WeightInputReminder, ";
                    cmd.CommandText += "SportType = @SportType, IdlePulse = @IdlePulse, KettFitUsername = @KettFitUsername, KettFitPassword = @KettFitPassword, ExternalKey = @ExternalKey, AliasName = @AliasName, GUID = @GUID, ";
                    cmd.CommandText += "SyncVersion = @SyncVersion, LastSyncVersion = @LastSyncVersion, SyncUser = @SyncUser, HeartRateDevice = @HeartRateDevice WHERE ID = @id";
                    cmd.Parameters.AddWithValue("PID", user.ParentID);
                    cmd.Parameters.AddWithValue("Name", user.Name);
                    cmd.Parameters.AddWithValue("FirstName", user.FirstName);
                    cmd.Parameters.AddWithValue("City", user.City);
                    cmd.Parameters.AddWithValue("Street", user.Street);
                    // Birthday is stored as date-only text in year-month-day order, so any time of
                    // day is dropped.
                    cmd.Parameters.AddWithValue("Birthday", user.Birthday.ToString("yyyy-MM-dd"));
                    cmd.Parameters.AddWithValue("EnergyUnit", (int)user.EnergyUnit);
                    cmd.Parameters.AddWithValue("ExportDir", user.ExportDir);
                    cmd.Parameters.AddWithValue("Gender", (int)user.Gender);
                    cmd.Parameters.AddWithValue("Height", user.Height);
                    cmd.Parameters.AddWithValue("MemorySlot", (int)user.MemorySlot);
                    // The password column receives the result of getPasswordDB, not a plain
                    // property.
                    cmd.Parameters.AddWithValue("Password", user.getPasswordDB());
                    cmd.Parameters.AddWithValue("RouteUnit", (int)user.RouteUnit);
                    cmd.Parameters.AddWithValue("Weight", user.Weight);
                    cmd.Parameters.AddWithValue("LimitPower", user.LimitPower);
                    cmd.Parameters.AddWithValue("LimitPulse", user.LimitPulse);
                    // Both realisticCalculation columns are always written as true, whatever the
                    // user object holds.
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
                    cmd.Parameters.AddWithValue("LimitPowerCross", user.LimitPowerCross);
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
                    // SyncUser is converted to 1 or 0 explicitly, while the other flags above are
                    // passed as bool values.
                    int intSyncUser = user.SyncUser ? 1 : 0;
                    cmd.Parameters.AddWithValue("SyncUser", intSyncUser);
                    cmd.Parameters.AddWithValue("HeartRateDevice", user.HeartRateDevice);
                    cmd.Parameters.AddWithValue("id", user.ID);
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Renames a group and sets its parent, matching the row by group.ID; no other UserGroup
        /// columns change.
        /// </summary>
        public void updateUserGroup(UserGroup group)
        {
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    sqlConMutex.WaitOne();
                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "UPDATE UserGroup SET Name = @name, PID = @pid WHERE ID = @id";
                    cmd.Parameters.AddWithValue("name", group.Name);
                    cmd.Parameters.AddWithValue("pid", group.ParentID);
                    cmd.Parameters.AddWithValue("id", group.ID);
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Works like updateTraining: the course info is tagged qoUpdate and queued rather than
        /// written here, and nothing happens when the connection is not open.
        /// </summary>
        public void updateInfo(CourseInfo info)
        {
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {
                info.Operation = QueueObject.QueueOperation.qoUpdate;
                FunctionDebug.BeginFunction("DB::enqueue");
                queue.Enqueue(info);
                FunctionDebug.EndFunction("DB::enqueue");
            }

        }

        /// <summary>
        /// Rewrites the Tracks row whose TrackID equals track.TrackID with the listed fields of
        /// track; TrackID itself is only used as the key and is not in the SET list.
        /// </summary>
        public void updateTrack(Track track)
        {
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    sqlConMutex.WaitOne();
                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "UPDATE Tracks SET ";
                    cmd.CommandText += "CourseID = @CourseID, UserID = @UserID, Name = @Name, Type = @Type, Length = @Length, Comment1 = @Comment1, ";
                    cmd.CommandText += "Comment2 = @Comment2, FilePath = @FilePath, StartX = @StartX, StartY = @StartY, Modified = @Modified, ";
                    cmd.CommandText += "OnlineCourse = @OnlineCourse, VirtualDirectory = @VirtualDirectory, Customizable = @Customizable, ";
                    cmd.CommandText += "HasRLV = @HasRLV, Country = @Country, MinGrade = @MinGrade, MaxGrade = @MaxGrade, HeightDiff = @HeightDiff, ";
                    cmd.CommandText += "HeightUp = @HeightUp,HeightDown = @HeightDown, GUID = @GUID WHERE TrackID = @id";
                    cmd.Parameters.AddWithValue("CourseID", track.CourseID);
                    cmd.Parameters.AddWithValue("UserID", track.UserID);
                    cmd.Parameters.AddWithValue("Name", track.Name);
                    cmd.Parameters.AddWithValue("Type", (int)track.CourseType);
                    cmd.Parameters.AddWithValue("Length", track.Length);
                    cmd.Parameters.AddWithValue("Comment1", track.Comment1);
                    cmd.Parameters.AddWithValue("Comment2", track.Comment2);
                    cmd.Parameters.AddWithValue("FilePath", track.FilePath);
                    // The start point is split into two numeric columns, StartX and StartY.
                    cmd.Parameters.AddWithValue("StartX", track.Start.X);
                    cmd.Parameters.AddWithValue("StartY", track.Start.Y);
                    // Modified is stored as year-month-day hours:minutes:seconds text, so
                    // fractions of a second are not kept.
                    cmd.Parameters.AddWithValue("Modified", track.Modified.ToString("yyyy-MM-dd HH:mm:ss"));
                    // OnlineCourse, Customizable and HasRLV are stored as 1 or 0.
                    int intOnlineCourse = track.OnlineCourse ? 1 : 0;
                    cmd.Parameters.AddWithValue("OnlineCourse", intOnlineCourse);
                    cmd.Parameters.AddWithValue("VirtualDirectory", track.VirtualDirectory);
                    int intCustomizable = track.Customizable ? 1 : 0;
                    cmd.Parameters.AddWithValue("Customizable", intCustomizable);
                    int intHasRLV = track.HasRLV ? 1 : 0;
                    cmd.Parameters.AddWithValue("HasRLV", intHasRLV);
                    cmd.Parameters.AddWithValue("Country", track.Country);
                    cmd.Parameters.AddWithValue("MinGrade", track.MinGrade);
                    cmd.Parameters.AddWithValue("MaxGrade", track.MaxGrade);
                    // The HeightDiff column takes the HeightDifference property.
                    cmd.Parameters.AddWithValue("HeightDiff", track.HeightDifference);
                    cmd.Parameters.AddWithValue("HeightUp", track.HeightUp);
                    cmd.Parameters.AddWithValue("HeightDown", track.HeightDown);
                    cmd.Parameters.AddWithValue("GUID", track.GUID);
                    cmd.Parameters.AddWithValue("id", track.TrackID);
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Fills training.NoticeObj from the TrainingNotice row whose PID is the training's ID.
        /// With SingleRow only the first match is read; if there is none, NoticeObj keeps its
        /// values, and each field is only overwritten when its column is not NULL. updateNotice
        /// calls this after an insert to learn the new row's ID.
        /// </summary>
        public void loadNotice(Training training)
        {
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    sqlConMutex.WaitOne();
                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT ID,PID,Notice FROM TrainingNotice WHERE PID = @pid";
                    cmd.Parameters.AddWithValue("pid", training.ID);
                    SQLiteDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                    if (r.Read())
                    {
                        if (!r.IsDBNull(0)) training.NoticeObj.ID = r.GetInt32(0);
                        if (!r.IsDBNull(1)) training.NoticeObj.TrainingID = r.GetInt32(1);
                        if (!r.IsDBNull(2)) training.NoticeObj.Note = r.GetString(2);
                    }
                    // Closed before the finally releases the mutex, so the reader is no longer
                    // open on the connection when another thread can use it.
                    r.Close();
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }


        /// <summary>
        /// Saves training.NoticeObj by choosing one of four cases from Note and ID: a non-empty
        /// note with ID below zero inserts, a non-empty note with an existing ID updates, an empty
        /// note with an existing ID deletes, and an empty note with no row does nothing. For
        /// example, ID -1 and Note "x" inserts a row and then reloads, so NoticeObj.ID becomes the
        /// new key and a second call updates instead of inserting again.
        /// </summary>
        public void updateNotice(Training training)
        {
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    sqlConMutex.WaitOne();
                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    if (training.NoticeObj.Note != "")
                    {
                        if (training.NoticeObj.ID < 0)
                        {
                            cmd.CommandText = "INSERT INTO TrainingNotice (PID, Notice) VALUES (@PID,@Notice)";
                            cmd.Parameters.AddWithValue("PID", training.ID);
                            cmd.Parameters.AddWithValue("Notice", training.NoticeObj.Note);
                            cmd.ExecuteNonQuery();
                            // Called while this thread still holds sqlConMutex. loadNotice waits
                            // on the same mutex, which succeeds because a Mutex can be re-entered
                            // by the thread that owns it, and its own finally releases that extra
                            // hold.
                            loadNotice(training);
                        }
                        else
                        {
                            cmd.CommandText = "UPDATE TrainingNotice SET Notice = @Notice WHERE ID = @id";
                            cmd.Parameters.AddWithValue("Notice", training.NoticeObj.Note);
                            cmd.Parameters.AddWithValue("id", training.NoticeObj.ID);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // ID > -1 is the complement of the ID < 0 test used for inserting, so a
                        // row is deleted only when an ID was loaded or inserted earlier.
                        if (training.NoticeObj.ID > -1)
                        {
                            cmd.CommandText = "DELETE FROM TrainingNotice WHERE ID = @id";
                            cmd.Parameters.AddWithValue("id", training.NoticeObj.ID);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Fills training.IPN from the first IPNTestResult row whose PID is the training's ID, the
        /// same way loadNotice fills the notice: fields change only for non-NULL columns, and
        /// nothing changes when no row exists.
        /// </summary>
        public void loadIPNResult(Training training)
        {
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    sqlConMutex.WaitOne();
                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    cmd.CommandText = "SELECT ID,PID,PulseResult,BF,PowerResult,ChainType,LastSlot,TestAfter12Weeks, RandomSeed FROM IPNTestResult WHERE PID = @pid";
                    cmd.Parameters.AddWithValue("pid", training.ID);
                    SQLiteDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                    if (r.Read())
                    {
                        if (!r.IsDBNull(0)) training.IPN.ID = r.GetInt32(0);
                        if (!r.IsDBNull(1)) training.IPN.TrainingID = r.GetInt32(1);
                        if (!r.IsDBNull(2)) training.IPN.PulseResult = r.GetInt32(2);
                        if (!r.IsDBNull(3)) training.IPN.BFResult = r.GetInt32(3);
                        if (!r.IsDBNull(4)) training.IPN.PowerResult = r.GetInt32(4);
                        if (!r.IsDBNull(5)) training.IPN.ChainType = r.GetInt32(5);
                        if (!r.IsDBNull(6)) training.IPN.LastSlot = r.GetInt32(6);
                        // The flag is stored as an integer; only the value 1 counts as true, so
                        // any other number reads as false.
                        if (!r.IsDBNull(7)) training.IPN.TestAfter12Weeks = (r.GetInt32(7) == 1);
                        if (!r.IsDBNull(8)) training.IPN.RandomSeed = r.GetInt32(8);
                    }
                    r.Close();
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Writes training.IPN only when the training has WithIPN set. An IPN.ID of zero or more
        /// updates that row by ID and leaves its stored PID as it is. A negative ID inserts a new
        /// row for training.ID and then reloads it through loadIPNResult, so IPN.ID holds the new
        /// key.
        /// </summary>
        public void updateIPNResult(Training training)
        {
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open && training.WithIPN)
            {
                try
                {
                    sqlConMutex.WaitOne();
                    if (training.IPN.ID > -1)
                    {
                        SQLiteCommand cmd = sqlCon.CreateCommand();
                        cmd.CommandText = "UPDATE IPNTestResult SET PulseResult = @PulseResult, BF = @BF, ";
                        cmd.CommandText += "PowerResult = @PowerResult, ChainType = @ChainType, LastSlot = @LastSlot, ";
                        cmd.CommandText += "TestAfter12Weeks = @TestAfter12Weeks, RandomSeed = @RandomSeed WHERE ID = @id";
                        cmd.Parameters.AddWithValue("PulseResult", training.IPN.PulseResult);
                        cmd.Parameters.AddWithValue("BF", training.IPN.BFResult);
                        cmd.Parameters.AddWithValue("PowerResult", training.IPN.PowerResult);
                        cmd.Parameters.AddWithValue("ChainType", training.IPN.ChainType);
                        cmd.Parameters.AddWithValue("LastSlot", training.IPN.LastSlot);
                        // Stored as 1 or 0 to match the == 1 test in loadIPNResult.
                        int tTestAfter12Weeks = training.IPN.TestAfter12Weeks ? 1 : 0;
                        cmd.Parameters.AddWithValue("TestAfter12Weeks", tTestAfter12Weeks);
                        cmd.Parameters.AddWithValue("RandomSeed", training.IPN.RandomSeed);
                        cmd.Parameters.AddWithValue("id", training.IPN.ID);
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        SQLiteCommand cmd = sqlCon.CreateCommand();
                        cmd.CommandText = "INSERT INTO IPNTestResult (PID,PulseResult,BF,PowerResult,ChainType,LastSlot,TestAfter12Weeks,RandomSeed) VALUES ";
                        cmd.CommandText += "(@PID,@PulseResult,@BF,@PowerResult,@ChainType,@LastSlot,@TestAfter12Weeks,@RandomSeed)";
                        cmd.Parameters.AddWithValue("PID", training.ID);
                        cmd.Parameters.AddWithValue("PulseResult", training.IPN.PulseResult);
                        cmd.Parameters.AddWithValue("BF", training.IPN.BFResult);
                        cmd.Parameters.AddWithValue("PowerResult", training.IPN.PowerResult);
                        cmd.Parameters.AddWithValue("ChainType", training.IPN.ChainType);
                        cmd.Parameters.AddWithValue("LastSlot", training.IPN.LastSlot);
                        int tTestAfter12Weeks = training.IPN.TestAfter12Weeks ? 1 : 0;
                        cmd.Parameters.AddWithValue("TestAfter12Weeks", tTestAfter12Weeks);
                        cmd.Parameters.AddWithValue("RandomSeed", training.IPN.RandomSeed);
                        cmd.ExecuteNonQuery();
                        // Re-enters sqlConMutex as in updateNotice: the nested load acquires and
                        // releases it once more on this thread.
                        loadIPNResult(training);
                    }
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Rebuilds user.TrainingSettings from the UserTrainingSettings row whose PID is the user's
        /// ID. The property is cleared first, so if no row exists it stays null; when a row is
        /// found, a new UserTrainingSettings is filled and only then assigned.
        /// </summary>
        public void loadTrainingSettings(User user)
        {
            if (sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open)
            {
                try
                {
                    // Cleared before the lock and the query, so the earlier settings are gone even
                    // when no row is returned. With a closed connection this line is never reached
                    // and the old settings stay.
                    user.TrainingSettings = null;
                    sqlConMutex.WaitOne();
                    SQLiteCommand cmd = sqlCon.CreateCommand();
                    // The ordinals read below follow this column order exactly; inserting or
                    // moving a column here shifts every later GetInt32 or GetDouble index.
                    cmd.CommandText = "SELECT ID,PID,MaxPulseOn, MaxPulseValue, TargetDurationOn, TargetDuration, ";
                    cmd.CommandText += "TargetDistanceOn, TargetDistance, TargetEnergyOn, TargetEnergy,";
                    cmd.CommandText += "TargetPulseValue, ShowTargetPulseArea, MaxTargetPulse, MinTargetPulse,";
                    cmd.CommandText += "ShowTargetRPMArea, MaxTargetRPM, MinTargetRPM, CoolDownTarget,";
                    cmd.CommandText += "PlayMaxPulseSound, MaxPulseSoundFile, StartPower, StartSpeed, MaxSpeed,";
                    cmd.CommandText += "MaxPitch, ShowPulseZones, RecoveryAfterTraining, StartBrakeLevel FROM UserTrainingSettings WHERE PID = @pid";
                    cmd.Parameters.AddWithValue("pid", user.ID);
                    SQLiteDataReader r = cmd.ExecuteReader(System.Data.CommandBehavior.SingleRow);
                    if (r.Read())
                    {
                        UserTrainingSettings set = new UserTrainingSettings();
                        set.ID = r.GetInt32(0);
                        set.PID = r.GetInt32(1);
                        // Flags are stored as integers, and only 1 reads as true.
                        set.MaxPulseOn = (r.GetInt32(2) == 1);
                        set.MaxPulseValue = r.GetInt32(3);
                        set.TargetDurationOn = (r.GetInt32(4) == 1);
                        set.TargetDuration = r.GetInt32(5);
                        set.TargetDistanceOn = (r.GetInt32(6) == 1);
                        // TargetDistance, StartSpeed, MaxSpeed and MaxPitch are read as doubles;
                        // the other numeric columns are read as 32-bit integers.
                        set.TargetDistance = r.GetDouble(7);
                        set.TargetEnergyOn = (r.GetInt32(8) == 1);
                        set.TargetEnergy = r.GetInt32(9);
                        set.TargetPulseValue = r.GetInt32(10);
                        set.ShowTargetPulseArea = (r.GetInt32(11) == 1);
                        set.MaxTargetPulse = r.GetInt32(12);
                        set.MinTargetPulse = r.GetInt32(13);
                        set.ShowTargetRPMArea = (r.GetInt32(14) == 1);
                        set.MaxTargetRPM = r.GetInt32(15);
                        set.MinTargetRPM = r.GetInt32(16);
                        set.CoolDownTarget = r.GetInt32(17);
                        set.PlayMaxPulseSound = (r.GetInt32(18) == 1);
                        set.MaxPulseSoundFile = r.GetString(19);
                        set.StartPower = r.GetInt32(20);
                        set.StartSpeed = r.GetDouble(21);
                        set.MaxSpeed = r.GetDouble(22);
                        set.MaxPitch = r.GetDouble(23);
                        set.ShowPulseZones = (r.GetInt32(24) == 1);
                        // Only RecoveryAfterTraining and StartBrakeLevel are checked for NULL;
                        // when either is NULL, the field keeps the value the new object starts
                        // with. Columns 0 to 24 are read without such a check.
                        if (!r.IsDBNull(25))
                        {
                            set.RecoveryAfterTraining = (r.GetInt32(25) == 1);
                        }
                        if (!r.IsDBNull(26))
                        {
                            set.StartBrakeLevel = r.GetInt32(26);
                        }
                        // Assigned only after every column has been read, so if a read throws, the
                        // user keeps the null set above rather than a partly filled object.
                        user.TrainingSettings = set;
                    }
                    r.Close();

                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }
    }

}
