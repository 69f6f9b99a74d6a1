/*
 * Wraps one SQLite database file behind a lazily created shared instance, with a connection
 * guarded by a Mutex and a queue of work objects served by a background task. The constructor
 * starts that task. openDB builds the connection from DatabaseFilename and runs the upgrade steps
 * when needUpdate reports they are due. closeDB closes the connection; terminate and killInstance
 * first stop the worker by clearing canWork and waiting for workerEnded, then close it. The delete
 * methods hold the mutex and remove child rows before parent rows, repairDatabase copies every
 * table into a fresh file and swaps it in, and calculateStatistics queues trainings whose stats
 * are missing or stale.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

using System.Data.SQLite;

namespace GARVATRO.Database
{
    public partial class DB : IDisposable
    {
        /// <summary>
        /// True while openDB runs the upgrade steps; openDB checks it so that those steps cannot
        /// start a second, nested upgrade if they reach openDB again.
        /// </summary>
        private bool                updating;

        private string              dbLogFile;
        /// <summary>
        /// Null while closed; closeDB, terminate and killInstance set it back to null after
        /// closing. The delete methods and calculateStatistics do nothing unless it is non-null and
        /// Open.
        /// </summary>
        private SQLiteConnection    sqlCon;
        /// <summary>
        /// Serialises use of sqlCon across threads: each method that runs commands takes it with
        /// WaitOne and releases it in finally. A Mutex belongs to the thread that acquired it, so
        /// the release has to happen on that same thread, and that thread may acquire it again
        /// without blocking.
        /// </summary>
        private Mutex               sqlConMutex;
        /// <summary>
        /// Read by openDB when it builds the connection string, and by createBackup and
        /// repairDatabase as the file path; changing it does not affect a connection that is
        /// already open until it is closed and reopened.
        /// </summary>
        private string              dbFilename;
        /// <summary>
        /// Searched by version(), which takes the first entry named VERSION; the constructor leaves
        /// it empty, so version() returns 0 until an entry is added.
        /// </summary>
        private List<ConfigValue>   DatabaseConfig;  

        /// <summary>
        /// Cleared by terminate and killInstance to ask the background worker to stop.
        /// </summary>
        private bool                canWork;
        /// <summary>
        /// Polled by terminate and killInstance every 10 ms; neither returns until it is true, so
        /// shutdown waits for the worker to set it.
        /// </summary>
        private bool                workerEnded;
        /// <summary>
        /// Thread-safe queue of work items, such as the IndexerObject entries that
        /// calculateStatistics adds through enqueue.
        /// </summary>
        private ConcurrentQueue<QueueObject>     queue;
        /// <summary>
        /// Created once in the constructor; each DB instance, including the temporary one built by
        /// repairDatabase, gets its own worker task.
        /// </summary>
        private Task                backgroundWorker;


        /// <summary>
        /// Reported by isDBNew; the constructor starts it at false.
        /// </summary>
        private bool   createdNew;

        /// <summary>
        /// Constructor for the DB class.
        /// </summary>
        public DB()
        {
            // Construction throws when Common.Initialized is false, so neither the shared Instance
            // nor the temporary DB in repairDatabase can exist before that flag is set.
            if (!Common.Initialized)
                throw new Exception("NOT INITIALIZED!");
            createdNew = false;
            sqlCon = null;
            updating = false;
            DatabaseConfig = new List<ConfigValue>();
            sqlConMutex = new Mutex();
            queue = new ConcurrentQueue<QueueObject>();
            // Set before the worker starts, so a stop requested before it runs is not undone.
            canWork = true;
            // LongRunning hints to the scheduler that the worker should get a dedicated thread
            // instead of holding a pool thread for its whole lifetime.
            backgroundWorker = Task.Factory.StartNew(executeBackgroundWorker, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Stops the worker first and closes the connection only afterwards, so the worker is no
        /// longer running when sqlCon is closed and set to null. The wait has no timeout: if
        /// workerEnded never becomes true, this call does not return.
        /// </summary>
        private void terminate()
        {
            canWork = false;
            if (!workerEnded)
                do { System.Threading.Thread.Sleep(10); } while (!workerEnded);
            if (sqlCon != null)
            {
                sqlCon.Close();
                sqlCon = null;
            }
        }

        /// <summary>
        /// Sets killed before anything else, so the Instance getter stops creating a replacement
        /// while shutdown runs. It then stops the worker the same way terminate does and closes the
        /// connection only if its State is Open. The instance field itself stays assigned, so
        /// Instance keeps returning this stopped object afterwards.
        /// </summary>
        public static void killInstance()
        {
            killed = true;
            if (instance != null)
            {
                instance.canWork = false;
                if (!instance.workerEnded)
                    do { System.Threading.Thread.Sleep(10); } while (!instance.workerEnded);
                if ((instance.sqlCon) != null && (instance.sqlCon.State == System.Data.ConnectionState.Open))
                {
                    instance.sqlCon.Close();
                    instance.sqlCon = null;
                }
            }
        }

        /// <summary>
        /// Creates the shared DB on first read unless killInstance has already run; when killed is
        /// set and no instance was ever made, it returns null.
        /// </summary>
        public static DB Instance
        {
            get
            {
                if (instance == null && !killed)
                    instance = new DB();
                return instance;
            }
        }

        /// <summary>
        /// Database filename (including path).
        /// </summary>
        public string DatabaseFilename
        {
            get { return dbFilename; }
            set { dbFilename = value; }
        }

        /// <summary>
        /// The SQLite database connection.
        /// </summary>
        public SQLiteConnection Connection
        {
            // Null while the database is closed, so check isOpen before use.
            get { return sqlCon;}
        }

        /// <summary>
        /// The same Mutex that this class's own methods hold around each command; code using
        /// Connection directly has to take it the same way, or its commands can run alongside the
        /// class's own.
        /// </summary>
        public Mutex ConnectionMutex
        {
            get { return sqlConMutex; }
        }

        /// <summary>
        /// Shows, if the database was opened.
        /// </summary>
        /// <returns>
        /// true - the connection is open
        /// </returns>
        public bool isOpen()
        {
            // True only for a non-null connection whose State is Open; a connection that exists
            // but is closed or broken counts as not open.
            if ((sqlCon != null) && (sqlCon.State == System.Data.ConnectionState.Open))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Opens a connection to the database.
        /// </summary>
        public void openDB()
        {
            // Does nothing when the connection is already open, so repeated calls are cheap;
            // otherwise it builds a new connection whose connection string carries only the data
            // source path.
            if ((sqlCon==null) || (sqlCon.State != System.Data.ConnectionState.Open))
            {
                SQLiteConnectionStringBuilder optionsbuilder = new SQLiteConnectionStringBuilder();
                optionsbuilder.DataSource = dbFilename;
                sqlCon = new SQLiteConnection(optionsbuilder.ConnectionString);
                sqlCon.Open();
                // The upgrade runs only when needUpdate reports it is due and no upgrade is
                // already in progress; the four steps run in this fixed order on the connection
                // just opened.
                if (!updating && needUpdate())
                {
                    updating = true;
                    try
                    {
                        createSchemaIfEmpty();
                        updateDatabase();
                        updateUserGUID();
                        updateTrainingGUID();
                    }
                    finally
                    {
                        // Cleared even when a step throws, so a later open tries the upgrade again.
                        updating = false;
                    }
                }
            }
        }

        /// <summary>
        /// Closes the open database connection.
        /// </summary>
        public void closeDB()
        {
            // Does nothing when sqlCon is already null; afterwards isOpen returns false and the
            // next openDB builds a new connection.
            if (sqlCon != null)
            {
                sqlCon.Close();
                sqlCon = null;
            }
        }

        /// <summary>
        /// Gets the database version.
        /// </summary>
        /// <returns>
        /// the version
        /// </returns>
        public double version()
        {
            // Linear scan that returns the FloatVal of the first entry named VERSION. For example,
            // a list holding OTHER and then VERSION with 2.5 returns 2.5, and a list with no
            // VERSION entry returns 0.
            for (int i = 0; i < DatabaseConfig.Count; i++)
            {
                ConfigValue cv = DatabaseConfig[i];
                if (cv.Name == "VERSION")
                {
                    return cv.FloatVal;
                }
            }
            return 0;
        }

        /// <summary>
        /// Gets, if the database was created new (empty).
        /// </summary>
        /// <returns>
        /// true - the database was created new
        /// </returns>
        public bool isDBNew()
        {
            return createdNew;
        }

        /// <summary>
        /// Repairs the database file.
        /// Therefore we will copy the contents of each table from the current database file into a clean 'new' one. After that, we will delete the dirty file from disk.
        /// </summary>
        public bool repairDatabase()
        {
            // The connection is closed and the code waits 100 ms before copying, so the backup is
            // taken from a file that this instance is not writing to.
            closeDB();
            System.Threading.Thread.Sleep(100);

            FileInfo fi = new FileInfo(dbFilename);
            // The backup name is a timestamp in yyyyMMdd_HHmm form followed by a fixed suffix,
            // placed in the database's own directory. A second repair within the same minute
            // produces the same name, and createBackup overwrites the earlier file.
            string backupFilename = Path.Combine(fi.DirectoryName, DateTime.Now.ToString("yyyyMMdd_HHmm") + "_ElnerioUsers.db");
            createBackup(backupFilename);
            // Reopened before the copy, because copyTable is handed this instance as its source.
            openDB();

            // A second DB is built for the target file; like any instance, it checks
            // Common.Initialized and starts its own worker task.
            DB newDB = new DB();
            // Any leftover target file from an earlier run is removed first, so the copy goes into
            // a file that openDB creates fresh.
            if (File.Exists(Path.Combine(fi.DirectoryName, "NewElnerioUsers.db")))
                File.Delete(Path.Combine(fi.DirectoryName, "NewElnerioUsers.db"));
            newDB.DatabaseFilename = Path.Combine(fi.DirectoryName, "NewElnerioUsers.db");
            newDB.openDB();

            // Each cols array lists the columns handed to copyTable for one table. Tables are
            // copied one at a time in this fixed order, and the next table is tried only when
            // copyTable returned true for the previous one.
            string[] cols = new string[] { "ID", "PID", "GUID", "SyncVersion", "LastSyncVersion", "Name", "FirstName", "City", "Street", "Birthday", 
            "CustomName1", "CustomValue1", "CustomName2", "CustomValue2", "CustomName3", "CustomValue3", "CustomName4", "CustomValue4",
            "EnergyUnit", "ExportDir", "Gender", "Height", "MemorySlot", "Password", "RouteUnit", "Weight", "FontName", "FontSize",
            "FontStyle", "LimitPower", "LimitPulse", "realisticCalculation", "PowerFactor", "LimitSpeed", "FolderName", "MinLimitPower", 
            "EnableGradeFromPitchCross", "PortalUsername", "PortalPassword", "ShowGoneDistance", "GearSet", "UseAutoGear", "MaxAutoGearPower",
            "StatusBarInTraining", "LimitPowerCross", "realisticCalculationCross", "PowerFactorCross", "MinLimitPowerCross", "UseAutoGearCross", 
            "MaxAutoGearPowerCross", "MaxPulse", "SpeedUnit", "WeightInputReminder", "SportType", "IdlePulse", "KettFitUsername", 
            "KettFitPassword", "ExternalKey", "AliasName", "SyncUser", "HeartRateDevice"};
            if (copyTable(this, newDB, "User", cols))
            {
                cols = new string[] { "ID", "Name", "PID" };
                if (copyTable(this, newDB, "UserGroup", cols))
                {
                    cols = new string[] { "ID", "PID", "GUID", "SyncVersion", "Created", "Distance", "Duration", "EnergyUse", "Strokes", "Name", 
                    "DeviceID", "CourseID", "CourseType", "WithPWC", "StepHeight", "StepWidth", "TargetPulse", "MaxPulse", "ResultMode", 
                    "PWCResult", "UserWeight", "UserAge", "RecoveryAvailable", "RecoveryStartPulse", "RecoveryEndPulse", "RecoveryDifference", 
                    "RecoveryNote", "realisticCalculation", "PowerFactor", "UseGeoCoord", "GearSet", "UseAutoPower",  "RaceDatabaseID", 
                    "StartPosition", "TargetPosition", "WithIPN", "SoftwareVersion", "UploadedToKettFit", "DeviceKI", "DeviceCA", 
                    "CreatedUTC", "DeviceSN", "DeviceVE" };
                    if (copyTable(this, newDB, "Training", cols))
                    {
                        cols = new string[] { "ID", "PID", "PointInTime", "Distance", "Speed", "Power", "BrakeLevel", "Energy", "Grade", "RPM", 
                        "Pulse", "Gear", "PulsePercent", "Strokes", "AvPower", "MaxPower", "StrokesPerMinute", "CoordX", "CoordY", "GeoCoordX", 
                        "GeoCoordY", "Height", "WithPulseArea", "PulseAreaMin", "PulseAreaMax", "WithMaxPulse", "MaxPulse", "WithRPMArea", 
                        "RPMAreaMin", "RPMAreaMax", "AutoPower", "RangeType", "InShadow" };
                        if (copyTable(this, newDB, "TrainingData", cols))
                        {
                            cols = new string[] { "ID", "User", "CourseID", "LastUse", "Finished", "LastPoint", "LastTime", "LastTraining", "LastUseUTC" };
                            if (copyTable(this, newDB, "CourseInfo", cols))
                            {
                                cols = new string[] { "ID", "PID", "Start", "End", "Title", "Color" };
                                if (copyTable(this, newDB, "TrainingCoolDown", cols))
                                {
                                    cols = new string[] { "ID", "PID", "ViewMode", "ElementType", "LineHeight", "LineNum", "ColNum", "ColWidth", "Visible" };
                                    if (copyTable(this, newDB, "UserView", cols))
                                    {
                                        cols = new string[] { "ID", "PID", "Position", "ElementType", "Visible" };
                                        if (copyTable(this, newDB, "UserStatusView", cols))
                                        {
                                            cols = new string[] { "ID", "PID", "Created", "StartIndex", "StartDistance", "CreatedUTC" };
                                            if (copyTable(this, newDB, "ContinuedTraining", cols))
                                            {
                                                cols = new string[] { "ID", "PID", "Notice" };
                                                if (copyTable(this, newDB, "TrainingNotice", cols))
                                                {
                                                    cols = new string[] { "ID", "TrackID", "LangID", "Name", "Comment1", "Comment2", "VirtualDirectory" };
                                                    if (copyTable(this, newDB, "TrackLangStrings", cols))
                                                    {
                                                        cols = new string[] { "TrackID", "CourseID", "UserID", "Name", "Type", "Length", "Comment1", "Comment2", "Country", "FilePath",
                                                        "StartX", "StartY", "Modified", "OnlineCourse", "VirtualDirectory", "Customizable", "HasRLV", "MinGrade", "MaxGrade", 
                                                        "HeightDiff", "HeightUp", "HeightDown", "GUID" };
                                                        if (copyTable(this, newDB, "Tracks", cols))
                                                        {
                                                            cols = new string[] { "PID", "Duration", "Distance", "EnergyUse", "Strokes", "Power_Avg", "Power_Max", "Power_Min", 
                                                            "BrakeLevel_Avg", "BrakeLevel_Max", "BrakeLevel_Min", "AvPower_Avg", "AvPower_Max", 
                                                            "AvPower_Min", "MaxPower_Avg", "MaxPower_Max", "MaxPower_Min", "Speed_Avg", "Speed_Max", 
                                                            "Speed_Min", "Grade_Avg", "Grade_Max", "Grade_Min", "RPM_Avg", "RPM_Max", "RPM_Min", 
                                                            "SPM_Avg", "SPM_Max", "SPM_Min", "Pulse_Avg", "Pulse_Max", "Pulse_Min", "Gear_Avg", 
                                                            "Gear_Max", "Gear_Min", "Height_Avg", "Height_Max", "Height_Min", "AutoPower_Avg", 
                                                            "AutoPower_Max", "AutoPower_Min" };
                                                            if (copyTable(this, newDB, "TrainingStats", cols))
                                                            {
                                                                cols = new string[] { "ID", "PID", "Time", "Weight", "TimeUTC" };
                                                                if (copyTable(this, newDB, "UserWeight", cols))
                                                                {
                                                                    cols = new string[] { "ID", "PID", "PulseResult", "BF", "PowerResult", "ChainType", "LastSlot", "TestAfter12Weeks", "RandomSeed" };
                                                                    if (copyTable(this, newDB, "IPNTestResult", cols))
                                                                    {
                                                                        cols = new string[] { "ID", "PID", "MaxPulseOn", "MaxPulseValue", "TargetDurationOn", "TargetDuration", "TargetDistanceOn", 
                                                                        "TargetDistance", "TargetEnergyOn", "TargetEnergy", "TargetPulseValue", "ShowTargetPulseArea", "MaxTargetPulse", 
                                                                        "MinTargetPulse", "ShowTargetRPMArea", "MaxTargetRPM", "MinTargetRPM", "CoolDownTarget", "PlayMaxPulseSound", 
                                                                        "MaxPulseSoundFile", "StartPower", "StartSpeed", "StartBrakeLevel", "MaxSpeed", "MaxPitch", "ShowPulseZones", 
                                                                        "RecoveryAfterTraining" };
                                                                        if (copyTable(this, newDB, "UserTrainingSettings", cols))
                                                                        {
                                                                            cols = new string[] { "ID", "PID", "Number", "Name", "Show", "Color", "Minimum", "Maximum" };
                                                                            if (copyTable(this, newDB, "UserZones", cols))
                                                                            {
                                                                                cols = new string[] { "ID", "PID", "GUID" };
                                                                                if (copyTable(this, newDB, "DeleteTrainingQueue", cols))
                                                                                {
                                                                                    cols = new string[] { "ID", "PID", "CourseID", "GUID", "Version", "Modified", "Deleted" };
                                                                                    if (copyTable(this, newDB, "TrackSync", cols))
                                                                                    {
                                                                                        cols = new string[] { "CourseID", "AuthorID", "AuthorUsername", "AuthorTeamID", "AuthorTeamShortName", "Title", 
                                                                                        "Type", "Length", "Description", "DownloadURL", "StartX", "StartY", "TitleEN", "DescriptionEN", "Country", "HeightDiff", 
                                                                                        "MaxGrade", "MinGrade", "HasRLV", "CountryUID", "CountryISO2", "CountryISO3", "CountryISONr", "CountryParentTrISONr", 
                                                                                        "CountryCapital", "CountryShortEN", "CountryShortDE", "HeightUp", "HeightDown", "HasMap", "GUID", "Changed" };
                                                                                        if (copyTable(this, newDB, "PortalTracks", cols))
                                                                                        {
                                                                                            // Both connections are released before the files are
                                                                                            // touched, because the original is deleted and the
                                                                                            // new file renamed onto its path next; the 500 ms
                                                                                            // pause sits between closing and deleting.
                                                                                            newDB.Dispose();
                                                                                            closeDB();
                                                                                            System.Threading.Thread.Sleep(500);
                                                                                            File.Delete(dbFilename);
                                                                                            fi = new FileInfo(newDB.dbFilename);
                                                                                            // The rebuilt file takes the place of the original,
                                                                                            // and this instance reopens it there.
                                                                                            File.Move(newDB.dbFilename, dbFilename);
                                                                                            openDB();                                                                                            
                                                                                            return true;
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }        
                                                        }        
                                                    }        
                                                }        
                                            }        
                                        }        
                                    }        
                                }        
                            }        
                        }        
                    }        
                }        
            }
            // Reached as soon as any copyTable returns false: the remaining tables are skipped,
            // the target instance is disposed and this connection is closed. The caller gets false
            // with the database closed, and the timestamped backup and the partly filled target
            // file remain on disk.
            newDB.Dispose();
            closeDB();
            return false;   
        }

        /// <summary>
        /// Calculates some statistic values (e.g. after an update). They will be calculated in the background thread.
        /// </summary>
        public void calculateStatistics()
        {
            // Does nothing, and queues nothing, while the connection is not open.
            if ((sqlCon != null) && (sqlCon.State == System.Data.ConnectionState.Open))
            {


                // Statistics rows whose PID matches no Training ID are removed first, through
                // execQuery, before this method takes the mutex itself.
                string query = "DELETE FROM TrainingStats WHERE PID NOT IN (SELECT ID FROM Training);";
                execQuery(query);

                try
                {
                    sqlConMutex.WaitOne();
                    SQLiteCommand com = sqlCon.CreateCommand();

                    // The join keeps every training and matches its stats row by PID. A training
                    // is selected when it has no stats row (ts.Duration is NULL) or when the two
                    // durations differ. For example, training 12 with Duration 600 and a stats
                    // Duration of 590 is selected, training 13 with no stats row is selected, and
                    // training 14 with equal durations is not.
                    com.CommandText = "SELECT t.ID FROM Training t OUTER " + " LEFT JOIN TrainingStats ts ON ts.PID = t.ID "
                        + "WHERE ts.Duration IS NULL OR  t.Duration <> ts.Duration";
                    SQLiteDataReader reader = com.ExecuteReader();
                    while (reader.Read())
                    {
                        // Each selected ID becomes one IndexerObject with WantTX false and goes
                        // onto the queue, so the recalculation itself is left to whoever takes
                        // items from the queue rather than done here under the mutex.
                        IndexerObject indexer = new IndexerObject(reader.GetInt32(0));
                        indexer.WantTX = false;
                        enqueue(indexer);
                    }
                    // The reader is closed inside the try, before the finally releases the mutex.
                    reader.Close();
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Doing a backup of a databasefile.
        /// Therefore we simply copy the file from the current filename to a new given filename.
        /// </summary>
        /// <param name="backupFilename">the filename we want to backup to</param>
        public void createBackup(string backupFilename)
        {
            // The third argument makes File.Copy overwrite any existing file at backupFilename;
            // repairDatabase closes the connection before calling this.
            File.Copy(dbFilename, backupFilename, true);
        }

        /// <summary>
        /// Deleting a group by its databaseID.
        /// Users and subgroups of the group are moved to the top level (PID -1) before the group itself is deleted.
        /// </summary>
        /// <param name="groupID">the databaseid of the group</param>
        public void deleteGroup(int groupID)
        {
            if ((sqlCon != null) && (sqlCon.State == System.Data.ConnectionState.Open))
            {
                try
                {
                    sqlConMutex.WaitOne();
                    SQLiteCommand com = sqlCon.CreateCommand();
                    // Only direct children move. Users and subgroups whose PID is this group
                    // become top level (PID -1), while deeper descendants keep their own parent.
                    // For group 5 holding users 1 and 2 and subgroup 7, all three get PID -1, and
                    // then the row with ID 5 is deleted.
                    com.CommandText = "UPDATE User SET PID = -1 WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", groupID);
                    com.ExecuteNonQuery();
                    // Parameters are cleared before each reuse of the command, so that adding pid
                    // again does not leave the previous parameter in the collection next to the
                    // new one.
                    com.Parameters.Clear();
                    com.CommandText = "UPDATE UserGroup SET PID = -1 WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", groupID);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM UserGroup WHERE ID = @id";
                    com.Parameters.AddWithValue("id", groupID);
                    com.ExecuteNonQuery();
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Deleting a training by its training object.
        /// </summary>
        /// <param name="training">the training object</param>
        public void deleteTraining(Training training)
        {
            if ((sqlCon != null) && (sqlCon.State == System.Data.ConnectionState.Open))
            {
                try
                {
                    int id = training.ID;
                    sqlConMutex.WaitOne();
                    SQLiteCommand com = sqlCon.CreateCommand();
                    // A training whose SyncVersion is above 0 has its ParentID and GUID written to
                    // DeleteTrainingQueue before its rows go; one at 0 or below is removed without
                    // that record.
                    if (training.SyncVersion > 0)
                    {
                        com.CommandText = "INSERT INTO DeleteTrainingQueue (PID,GUID) VALUES (@pid,@guid)";
                        com.Parameters.AddWithValue("pid", training.ParentID);
                        com.Parameters.AddWithValue("guid", training.GUID);
                        com.ExecuteNonQuery();
                    }
                    com.Parameters.Clear();
                    // Tables keyed to the training are cleared first and the Training row last;
                    // CourseInfo rows are matched by LastTraining rather than by PID. An ID that
                    // matches nothing makes each statement affect zero rows without raising an
                    // error.
                    com.CommandText = "DELETE FROM TrainingData WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", id);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM TrainingNotice WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", id);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM TrainingCoolDown WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", id);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM ContinuedTraining WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", id);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM CourseInfo WHERE LastTraining = @pid";
                    com.Parameters.AddWithValue("pid", id);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM TrainingStats WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", id);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM IPNTestResult WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", id);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM Training WHERE ID = @pid";
                    com.Parameters.AddWithValue("pid", id);
                    com.ExecuteNonQuery();
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Deleting a user by its databaseID.
        /// Therefore we will delete all trainings of the user with their data, then the user's views, settings, zones and weights, and finally the user.
        /// </summary>
        /// <param name="userID">the databaseid of the user</param>
        public void deleteUser(int userID)
        {
            if ((sqlCon != null) && (sqlCon.State == System.Data.ConnectionState.Open))
            {
                try
                {
                    sqlConMutex.WaitOne();
                    SQLiteCommand com = sqlCon.CreateCommand();
                    // The reader over this user's training IDs stays open while the loop runs,
                    // which is why each training's child rows are deleted through a separate
                    // command, com1.
                    com.CommandText = "SELECT ID FROM Training WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", userID);
                    SQLiteDataReader reader = com.ExecuteReader();
                    while (reader.Read())
                    {
                        int id = reader.GetInt32(0);
                        SQLiteCommand com1 = sqlCon.CreateCommand();
                        com1.CommandText = "DELETE FROM TrainingData WHERE PID = @pid";
                        com1.Parameters.AddWithValue("pid", id);
                        com1.ExecuteNonQuery();
                        com1.Parameters.Clear();
                        com1.CommandText = "DELETE FROM TrainingNotice WHERE PID = @pid";
                        com1.Parameters.AddWithValue("pid", id);
                        com1.ExecuteNonQuery();
                        com1.Parameters.Clear();
                        com1.CommandText = "DELETE FROM TrainingCoolDown WHERE PID = @pid";
                        com1.Parameters.AddWithValue("pid", id);
                        com1.ExecuteNonQuery();
                        com1.Parameters.Clear();
                        com1.CommandText = "DELETE FROM ContinuedTraining WHERE PID = @pid";
                        com1.Parameters.AddWithValue("pid", id);
                        com1.ExecuteNonQuery();
                        com1.Parameters.Clear();
                        com1.CommandText = "DELETE FROM CourseInfo WHERE LastTraining = @pid";
                        com1.Parameters.AddWithValue("pid", id);
                        com1.ExecuteNonQuery();
                        com1.Parameters.Clear();
                        com1.CommandText = "DELETE FROM TrainingStats WHERE PID = @pid";
                        com1.Parameters.AddWithValue("pid", id);
                        com1.ExecuteNonQuery();
                        com1.Parameters.Clear();
                        com1.CommandText = "DELETE FROM IPNTestResult WHERE PID = @pid";
                        com1.Parameters.AddWithValue("pid", id);
                        com1.ExecuteNonQuery();
                    }
                    // com cannot run another statement while its own reader is open, so the reader
                    // is closed first. The user's Training rows are then removed in one statement
                    // keyed on PID, once their child rows are gone.
                    reader.Close();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM Training WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", userID);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM UserStatusView WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", userID);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM UserView WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", userID);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM UserTrainingSettings WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", userID);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM UserZones WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", userID);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM UserWeight WHERE PID = @pid";
                    com.Parameters.AddWithValue("pid", userID);
                    com.ExecuteNonQuery();
                    // Setting CommandText before clearing the parameters has no effect on the
                    // result, because both are in place before ExecuteNonQuery runs.
                    com.CommandText = "DELETE FROM User WHERE ID = @pid";
                    com.Parameters.Clear();
                    com.Parameters.AddWithValue("pid", userID);
                    com.ExecuteNonQuery();
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Deleting a trainingshistory entry by its ID.
        /// </summary>
        /// <param name="infoID">the databaseid of the trainingshistory</param>
        public void deleteInfo(int infoID)
        {
            if ((sqlCon != null) && (sqlCon.State == System.Data.ConnectionState.Open))
            {
                try
                {
                    sqlConMutex.WaitOne();
                    SQLiteCommand com = sqlCon.CreateCommand();
                    // Removes only the CourseInfo row with this ID and touches no other table; an
                    // unknown ID deletes nothing.
                    com.CommandText = "DELETE FROM CourseInfo WHERE ID = @id";
                    com.Parameters.AddWithValue("id", infoID);
                    com.ExecuteNonQuery();
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Deleting a track from database. First deleting all the connected track language strings.
        /// </summary>
        /// <param name="trackID">the databaseid of the track</param>
        public void deleteTrack(long trackID)
        {
            if ((sqlCon != null) && (sqlCon.State == System.Data.ConnectionState.Open))
            {
                try
                {
                    sqlConMutex.WaitOne();
                    SQLiteCommand com = sqlCon.CreateCommand();
                    // Both statements match on TrackID, so every language string of the track is
                    // removed first and the track row itself last.
                    com.CommandText = "DELETE FROM TrackLangStrings WHERE TrackID = @id";
                    com.Parameters.AddWithValue("id", trackID);
                    com.ExecuteNonQuery();
                    com.Parameters.Clear();
                    com.CommandText = "DELETE FROM Tracks WHERE TrackID = @id";
                    com.Parameters.AddWithValue("id", trackID);
                    com.ExecuteNonQuery();
                }
                finally
                {
                    sqlConMutex.ReleaseMutex();
                }
            }
        }
    }
}
