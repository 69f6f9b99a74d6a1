/*
 * Brings an SQLite database up to the expected layout and fills in missing identifiers.
 * createSchemaIfEmpty reads the names of the application's tables from sqlite_master and creates
 * each expected table that is missing. When it has to create Configuration, it also seeds a
 * VERSION row. It then does the same check and creation for the named indexes, working on the
 * shared connection sqlCon and reporting each step through writeLog. The two update methods give
 * every User or Training row whose GUID is NULL or empty a fresh random GUID, using one command
 * for a SELECT and then for repeated parameterized UPDATEs. createSchemaIfEmpty does nothing
 * unless sqlCon is open, while the update methods use it without checking, so a closed connection
 * ends up in their catch block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Data.SQLite;
using System.Data;

namespace GARVATRO.Database
{
    public partial class DB : IDisposable
    {
        /// <summary>
        /// Assigns a new GUID to each User row whose GUID is NULL or ''. All matching IDs are
        /// collected and the reader is closed before the command text is switched to the UPDATE, so
        /// reading is finished before any write runs on the same command. Example: rows 3 and 7
        /// with empty GUIDs give idList {3, 7} and two UPDATE executions, each with its own
        /// Guid.NewGuid(). Rows holding any non-empty value, even one that is not a GUID, are left
        /// alone.
        /// </summary>
        private void updateUserGUID()
        {
            SQLiteCommand sqlCmd;
            // Declared outside the try and set to null, so the cleanup after the catch can tell
            // whether a reader was ever opened.
            SQLiteDataReader sqlReader = null;
            try
            {
                // create a guid for every user where guid is null or empty
                sqlCmd = sqlCon.CreateCommand();
                sqlCmd.CommandText = "SELECT ID FROM User WHERE GUID IS NULL OR GUID = ''";
                List<long> idList = new List<long>();
                sqlReader = sqlCmd.ExecuteReader();
                while (sqlReader.Read()) idList.Add(sqlReader.GetInt64(0));
                // Closed here so that no reader is still attached when the same command is reused
                // for the UPDATE below.
                sqlReader.Close();

                // One command object serves every row; only its parameters change per iteration.
                sqlCmd.CommandText = "UPDATE User SET GUID = @guid WHERE ID = @id";
                foreach (int userID in idList)
                {
                    // AddWithValue appends, so the previous row's parameters must be cleared
                    // first; otherwise the collection would hold duplicate guid and id entries.
                    sqlCmd.Parameters.Clear();
                    Guid userGUID = Guid.NewGuid();
                    // Guid.ToString() gives the 36-character hyphenated form, which is what gets
                    // stored in the TEXT column.
                    sqlCmd.Parameters.AddWithValue("guid", userGUID.ToString());
                    sqlCmd.Parameters.AddWithValue("id", userID);
                    // Each row is written by its own statement, and nothing in this method groups
                    // them, so a failure partway through leaves the rows already handled with
                    // their new GUIDs.
                    sqlCmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Any error, from the SELECT or from an UPDATE, is only traced with its message
                // and not rethrown, so the caller cannot tell whether every row got a GUID.
                Trace.WriteLine(e.Message);
            }
            // Reached after both success and a caught exception; it covers the case where the
            // exception was thrown while the reader was still open.
            if (sqlReader != null && !sqlReader.IsClosed)
                sqlReader.Close();
        }

        /// <summary>
        /// Same steps as updateUserGUID, applied to the Training table. It collects the IDs of rows
        /// with a NULL or empty GUID, closes the reader, then issues one parameterized UPDATE with
        /// a new random GUID per ID. Errors are traced and swallowed the same way, and the reader
        /// is closed afterwards if it was left open.
        /// </summary>
        private void updateTrainingGUID()
        {
            SQLiteCommand sqlCmd;
            SQLiteDataReader sqlReader = null;
            try
            {
                // create a guid for every training where guid is null or empty
                sqlCmd = sqlCon.CreateCommand();
                sqlCmd.CommandText = "SELECT ID FROM Training WHERE GUID IS NULL OR GUID = ''";
                List<long> idList = new List<long>();
                sqlReader = sqlCmd.ExecuteReader();
                while (sqlReader.Read()) idList.Add(sqlReader.GetInt64(0));
                // The reader must be done before the command text changes below.
                sqlReader.Close();

                sqlCmd.CommandText = "UPDATE Training SET GUID = @guid WHERE ID = @id";
                foreach (int trainingID in idList)
                {
                    // Cleared per row for the same reason as in updateUserGUID: AddWithValue only
                    // appends.
                    sqlCmd.Parameters.Clear();
                    Guid trainingGUID = Guid.NewGuid();
                    sqlCmd.Parameters.AddWithValue("guid", trainingGUID.ToString());
                    sqlCmd.Parameters.AddWithValue("id", trainingID);
                    sqlCmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Errors are swallowed here too; the trace records only the message, not the
                // stack.
                Trace.WriteLine(e.Message);
            }
            if (sqlReader != null && !sqlReader.IsClosed)
                sqlReader.Close();
        }

        /// <summary>
        /// Compares the tables and indexes present in the database with the expected ones and
        /// creates whatever is missing, leaving existing tables and their rows untouched. Both
        /// checks are gated by counts. Tables are examined one by one only when fewer than
        /// DB.TABLE_COUNT application tables exist, and indexes only when fewer than DB.INDEX_COUNT
        /// named indexes exist. Once a count reaches its threshold, a missing item goes undetected,
        /// even if some other, unexpected table or index makes up the number.
        /// </summary>
        private void createSchemaIfEmpty()
        {
            if (sqlCon != null && sqlCon.State == ConnectionState.Open)
            {
                var sqlCmd = sqlCon.CreateCommand();
                // Filtering on type 'table' and on names not like 'sqlite_%' drops SQLite's own
                // tables, such as sqlite_sequence, which appears once an AUTOINCREMENT table
                // exists, so the count covers only tables made here. In LIKE, the underscore
                // matches any single character.
                sqlCmd.CommandText = "SELECT name " +
                                        "FROM sqlite_master " +
                                        "WHERE name not like 'sqlite_%' AND type = 'table'";

                List<string> tableList = new List<string>();
                SQLiteDataReader sqlReader = sqlCmd.ExecuteReader();
                // The do/while runs only after a first successful Read, so an empty result leaves
                // tableList empty; it reads the same rows a plain while loop would.
                if (sqlReader.Read())
                {
                    do
                    {
                        tableList.Add(sqlReader.GetString(0));
                    }
                    while (sqlReader.Read());
                }
                // Closed before sqlCmd is used again for the Configuration insert further down.
                sqlReader.Close();
                writeLog("Create Schema If Empty", "DB");
                String query;
                // Example: a fresh file gives Count 0, so every CREATE TABLE below runs and
                // createdNew is set. A file holding some of the tables gets only the missing ones,
                // and createdNew is left as it was.
                if (tableList.Count < DB.TABLE_COUNT)
                {
                    writeLog("  Table Count < " + DB.TABLE_COUNT + "!", "DB");

                    //CREATE TABLES
                    if (!tableList.Contains("User"))
                    {
                        // Contains is an exact, case-sensitive match against the names
                        // sqlite_master returned, so a table stored under a different casing would
                        // not count as present and its CREATE would still be attempted.
                        writeLog("  Need to Create User Table", "DB");
                        // Rows inserted into User without a GUID get NULL in that column, which is
                        // the case updateUserGUID looks for.
                        query = "CREATE TABLE User (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, GUID TEXT, SyncVersion INTEGER DEFAULT 0, LastSyncVersion INTEGER DEFAULT 0, Name TEXT, ";
                        query += "FirstName TEXT, City TEXT, Street TEXT, Birthday TEXT, ";
                        query += "CustomName1 TEXT, CustomValue1 TEXT, ";
                        query += "CustomName2 TEXT, CustomValue2 TEXT, ";
                        query += "CustomName3 TEXT, CustomValue3 TEXT, ";
                        query += "CustomName4 TEXT, CustomValue4 TEXT, ";
                        query += "EnergyUnit INTEGER, ExportDir TEXT, Gender INTEGER, Height REAL, ";
                        query += "MemorySlot INTEGER, Password TEXT, RouteUnit INTEGER, Weight REAL, ";
                        query += "FontName TEXT, FontSize INTEGER, FontStyle INTEGER, ";
                        query += "LimitPower INTEGER, LimitPulse INTEGER, realisticCalculation INTEGER, ";
                        query += "PowerFactor INTEGER, LimitSpeed INTEGER, FolderName TEXT, MinLimitPower INTEGER, ";
                        query += "EnableGradeFromPitchCross INTEGER, PortalUsername TEXT, PortalPassword TEXT, ShowGoneDistance INTEGER, ";
                        query += "GearSet INTEGER, UseAutoGear INTEGER, MaxAutoGearPower INTEGER, StatusBarInTraining INTEGER, ";
                        query += "LimitPowerCross INTEGER, realisticCalculationCross INTEGER, PowerFactorCross INTEGER, MinLimitPowerCross INTEGER, ";
                        query += "UseAutoGearCross INTEGER, MaxAutoGearPowerCross INTEGER, MaxPulse INTEGER, SpeedUnit INTEGER, WeightInputReminder INTEGER, ";
                        query += "SportType INTEGER, IdlePulse INTEGER, KettFitUsername TEXT, KettFitPassword TEXT, ExternalKey TEXT, AliasName TEXT, SyncUser INTEGER, ";
                        query += "HeartRateDevice TEXT ";
                        query += ");";
                        execQuery(query);
                    }
                    if (!tableList.Contains("UserGroup"))
                    {
                        writeLog("  Need to create UserGroup table", "DB");
                        // Short enough to be created from a single literal.
                        execQuery("CREATE TABLE UserGroup (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, PID INTEGER);");
                    }
                    if (!tableList.Contains("Training"))
                    {
                        writeLog("  Need to create Training table", "DB");
                        // Columns with a DEFAULT clause, such as StartPosition -1 or
                        // SoftwareVersion 1000, take that value in rows inserted without it;
                        // columns without a default are NULL in that case.
                        query = "CREATE TABLE Training (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, GUID TEXT, SyncVersion INTEGER DEFAULT 0, Created TEXT, ";
                        query += "Distance REAL, Duration INTEGER, EnergyUse REAL, Strokes INTEGER, Name TEXT, DeviceID INTEGER, CourseID TEXT, CourseType INTEGER, ";
                        query += "WithPWC INTEGER, StepHeight INTEGER, StepWidth INTEGER, TargetPulse INTEGER, MaxPulse INTEGER, ResultMode INTEGER, ";
                        query += "PWCResult REAL, UserWeight REAL, UserAge INTEGER, ";
                        query += "RecoveryAvailable INTEGER, RecoveryStartPulse INTEGER, RecoveryEndPulse INTEGER, ";
                        query += "RecoveryDifference INTEGER, RecoveryNote REAL, realisticCalculation INTEGER, PowerFactor INTEGER, ";
                        query += "UseGeoCoord INTEGER, GearSet INTEGER, UseAutoPower INTEGER, RaceDatabaseID INTEGER, ";
                        query += "StartPosition REAL DEFAULT -1, TargetPosition REAL DEFAULT -1, WithIPN INTEGER DEFAULT 0, SoftwareVersion INTEGER DEFAULT 1000, ";
                        query += "UploadedToKettFit INTEGER DEFAULT 0, DeviceKI TEXT DEFAULT '', DeviceCA TEXT DEFAULT '', CreatedUTC TEXT, DeviceSN TEXT DEFAULT '', DeviceVE INTEGER DEFAULT 0);";
                        execQuery(query);
                    }
                    if (!tableList.Contains("TrainingData"))
                    {
                        writeLog("  Need to create TrainingData table", "DB");
                        // TrainingData rows carry the PID column on which the TrainingData_PID
                        // index below is built.
                        query = "CREATE TABLE TrainingData (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, ";
                        query += "PointInTime INTEGER, Distance REAL, Speed REAL, Power REAL, BrakeLevel INTEGER, Energy REAL, Grade REAL, ";
                        query += "RPM REAL, Pulse REAL, Gear INTEGER, PulsePercent REAL, Strokes INTEGER, AvPower REAL, ";
                        query += "MaxPower REAL, StrokesPerMinute INTEGER, CoordX REAL, CoordY REAL, ";
                        query += "GeoCoordX REAL, GeoCoordY REAL, Height REAL, ";
                        query += "WithPulseArea INTEGER, PulseAreaMin REAL, PulseAreaMax REAL, WithMaxPulse INTEGER, MaxPulse REAL, ";
                        query += "WithRPMArea INTEGER, RPMAreaMin REAL, RPMAreaMax REAL, AutoPower INTEGER, RangeType INTEGER, InShadow INTEGER DEFAULT 0 ";
                        query += ");";
                        execQuery(query);
                    }
                    if (!tableList.Contains("Configuration"))
                    {
                        writeLog("  Need to create Configuration table", "DB");
                        // Value has NUMERIC affinity, so SQLite stores what is bound as a number
                        // wherever it can convert it.
                        query = "CREATE TABLE Configuration (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, type INTEGER, ";
                        query += "Value NUMERIC);";
                        execQuery(query);

                        // The VERSION row is inserted only when this call has just created
                        // Configuration; an existing Configuration table keeps whatever version
                        // row it already holds. Reusing sqlCmd is possible because its reader was
                        // closed above.
                        sqlCmd.CommandText = "INSERT INTO Configuration (Name, type, Value) VALUES ('VERSION',@type,@value)";
                        sqlCmd.Parameters.AddWithValue("type", VALUETYPE_FLOAT);
                        sqlCmd.Parameters.AddWithValue("value", CURRENT_DB_VERSION);
                        sqlCmd.ExecuteNonQuery();
                        // Leaves sqlCmd without stale parameters after the insert.
                        sqlCmd.Parameters.Clear();
                    }
                    if (!tableList.Contains("CourseInfo"))
                    {
                        writeLog("  Need to create CourseInfo table", "DB");
                        // CourseInfo points to a user through a column named User rather than PID;
                        // the CourseInfo_User index below covers it.
                        query = "CREATE TABLE CourseInfo (ID INTEGER PRIMARY KEY AUTOINCREMENT, User INTEGER, CourseID TEXT, ";
                        query += "LastUse TEXT, Finished INTEGER, LastPoint INTEGER, LastTime INTEGER, LastTraining INTEGER, LastUseUTC TEXT);";
                        execQuery(query);
                    }
                    if (!tableList.Contains("TrainingCoolDown"))
                    {
                        writeLog("  Need to create TrainingCoolDown table", "DB");
                        query = "CREATE TABLE TrainingCoolDown (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, Start INTEGER, ";
                        query += "End INTEGER, Title TEXT, Color INTEGER);";
                        execQuery(query);
                    }
                    if (!tableList.Contains("UserView"))
                    {
                        writeLog("  Need to Create UserView table", "DB");
                        query = "CREATE TABLE UserView (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, ViewMode INTEGER, ";
                        query += "ElementType INTEGER, LineHeight REAL, LineNum INTEGER, ColNum INTEGER, ColWidth REAL, Visible INTEGER);";
                        execQuery(query);
                    }
                    if (!tableList.Contains("UserStatusView"))
                    {
                        writeLog("  Need to create UserStatusView table", "DB");
                        execQuery("CREATE TABLE UserStatusView (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, Position INTEGER, ElementType INTEGER, Visible INTEGER);");
                    }
                    if (!tableList.Contains("ContinuedTraining"))
                    {
                        writeLog("  Need to create ContinuedTraining table", "DB");
                        execQuery("CREATE TABLE ContinuedTraining (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, Created TEXT, StartIndex INTEGER, StartDistance REAL, CreatedUTC TEXT);");
                    }
                    if (!tableList.Contains("TrainingNotice"))
                    {
                        writeLog("  Need to create TrainingNotice Table", "DB");
                        // Notice is a BLOB column, so whatever is written there is kept as raw
                        // bytes.
                        execQuery("CREATE TABLE TrainingNotice (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, Notice BLOB);");
                    }

                    if (!tableList.Contains("TrackLangStrings"))
                    {
                        writeLog("  Need to create TrackLangStrings table", "DB");
                        execQuery("CREATE TABLE TrackLangStrings (ID INTEGER PRIMARY KEY AUTOINCREMENT, TrackID INTEGER, LangID INTEGER, Name TEXT, Comment1 TEXT, Comment2 TEXT, VirtualDirectory TEXT);");
                    }
                    if (!tableList.Contains("Tracks"))
                    {
                        writeLog("  Need to create Tracks table", "DB");
                        // Tracks uses TrackID instead of ID as its auto-increment key, and
                        // TrackLangStrings refers to its rows through its own TrackID column,
                        // indexed below.
                        query = "CREATE TABLE Tracks (TrackID INTEGER PRIMARY KEY AUTOINCREMENT, CourseID INTEGER, UserID INTEGER, Name TEXT, Type INTEGER, Length REAL, Comment1 TEXT, Comment2 TEXT, ";
                        query += "Country TEXT, FilePath TEXT, StartX REAL, StartY REAL, Modified TEXT, OnlineCourse INTEGER, VirtualDirectory TEXT, Customizable INTEGER, HasRLV INTEGER, ";
                        query += "MinGrade REAL, MaxGrade REAL, HeightDiff REAL, HeightUp REAL, HeightDown REAL, GUID TEXT);";
                        execQuery(query);
                    }
                    if (!tableList.Contains("TrainingStats"))
                    {
                        writeLog("  Need to create TrainingStats table", "DB");
                        // TrainingStats declares no primary key or ID column, so nothing in this
                        // schema stops two rows with the same PID; the TrainingStats_PID index
                        // created below is not UNIQUE.
                        query = "CREATE TABLE TrainingStats (PID INTEGER, Duration INTEGER, Distance REAL, EnergyUse REAL, Strokes INTEGER, ";
                        query += "Power_Avg REAL, Power_Max REAL, Power_Min REAL, ";
                        query += "BrakeLevel_Avg INTEGER, BrakeLevel_Max INTEGER, BrakeLevel_Min INTEGER, ";
                        query += "AvPower_Avg REAL, AvPower_Max INTEGER, AvPower_Min INTEGER, ";
                        query += "MaxPower_Avg REAL, MaxPower_Max INTEGER, MaxPower_Min INTEGER, ";
                        query += "Speed_Avg REAL, Speed_Max REAL, Speed_Min REAL, ";
                        query += "Grade_Avg REAL, Grade_Max REAL, Grade_Min REAL, ";
                        query += "RPM_Avg REAL, RPM_Max REAL, RPM_Min REAL, ";
                        query += "SPM_Avg REAL, SPM_Max INTEGER, SPM_Min INTEGER, ";
                        query += "Pulse_Avg REAL, Pulse_Max REAL, Pulse_Min REAL, ";
                        query += "Gear_Avg REAL, Gear_Max REAL, Gear_Min REAL, ";
                        query += "Height_Avg REAL, Height_Max REAL, Height_Min REAL, ";
                        query += "AutoPower_Avg REAL, AutoPower_Max REAL, AutoPower_Min REAL ";
                        query += ");";
                        execQuery(query);
                    }

                    if (!tableList.Contains("UserWeight"))
                    {
                        writeLog("  Need to create UserWeight table", "DB");
                        execQuery("CREATE TABLE UserWeight (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, Time TEXT, Weight REAL, TimeUTC TEXT);");
                    }

                    if (!tableList.Contains("IPNTestResult"))
                    {
                        writeLog("  Need to create IPNTestResult table");
                        query = "CREATE TABLE IPNTestResult (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, PulseResult INTEGER, BF INTEGER, ";
                        query += "PowerResult INTEGER, ChainType INTEGER, LastSlot INTEGER, TestAfter12Weeks INTEGER, RandomSeed INTEGER DEFAULT 0);";
                        execQuery(query);
                    }
                    if (!tableList.Contains("UserTrainingSettings"))
                    {
                        writeLog("  Need to create UserTrainingSettings table");
                        query = "CREATE TABLE UserTrainingSettings (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, ";
                        query += "MaxPulseOn INTEGER, MaxPulseValue INTEGER, TargetDurationOn INTEGER, TargetDuration INTEGER, ";
                        query += "TargetDistanceOn INTEGER, TargetDistance REAL, TargetEnergyOn INTEGER, TargetEnergy INTEGER,";
                        query += "TargetPulseValue INTEGER, ShowTargetPulseArea INTEGER, MaxTargetPulse INTEGER, MinTargetPulse INTEGER,";
                        query += "ShowTargetRPMArea INTEGER, MaxTargetRPM INTEGER, MinTargetRPM INTEGER, CoolDownTarget INTEGER,";
                        query += "PlayMaxPulseSound INTEGER, MaxPulseSoundFile TEXT, StartPower INTEGER, StartSpeed REAL, StartBrakeLevel INTEGER, MaxSpeed REAL,";
                        query += "MaxPitch REAL, ShowPulseZones INTEGER, RecoveryAfterTraining INTEGER);";
                        execQuery(query);
                    }
                    if (!tableList.Contains("UserZones"))
                    {
                        writeLog("  Need to create UserZones table");
                        query = "CREATE TABLE UserZones (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, ";
                        query += "Number INTEGER, Name TEXT, Show INTEGER, Color INTEGER, Minimum REAL, Maximum REAL);";
                        execQuery(query);
                    }
                    if (!tableList.Contains("DeleteTrainingQueue"))
                    {
                        writeLog("  Need to create DeleteTrainingQueue table");
                        query = "CREATE TABLE DeleteTrainingQueue (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, ";
                        query += "GUID TEXT);";
                        execQuery(query);
                    }
                    if (!tableList.Contains("TrackSync"))
                    {
                        writeLog("  Need to create TrackSync table");
                        execQuery("CREATE TABLE TrackSync (ID INTEGER PRIMARY KEY AUTOINCREMENT, PID INTEGER, CourseID INTEGER, GUID TEXT, Version INTEGER, Modified TEXT, Deleted INTEGER);");
                    }
                    if (!tableList.Contains("PortalTracks"))
                    {
                        writeLog("  Need to create PortalTracks table");
                        // CourseID is declared INTEGER PRIMARY KEY without AUTOINCREMENT, so it
                        // becomes the table's rowid: the value an insert supplies is the key, and
                        // a second row with the same CourseID is rejected.
                        query = "CREATE TABLE PortalTracks (CourseID INTEGER PRIMARY KEY, AuthorID INTEGER, AuthorUsername TEXT, ";
                        query += "AuthorTeamID INTEGER, AuthorTeamShortName TEXT, Title TEXT, Type INTEGER, Length REAL, ";
                        query += "Description TEXT, DownloadURL TEXT, StartX REAL, StartY REAL, TitleEN TEXT, DescriptionEN TEXT, ";
                        query += "Country TEXT, HeightDiff REAL, MaxGrade REAL, MinGrade REAL, HasRLV INTEGER, CountryUID INTEGER, ";
                        query += "CountryISO2 TEXT, CountryISO3 TEXT, CountryISONr INTEGER, CountryParentTrISONr INTEGER, CountryCapital TEXT, ";
                        query += "CountryShortEN TEXT, CountryShortDE TEXT, HeightUp REAL, HeightDown REAL, HasMap INTEGER, GUID TEXT, Changed TEXT";
                        query += ");";                        
                        execQuery(query);
                    }

                    // tableList still holds the names found before any CREATE ran, so Count 0
                    // means the database had no application tables at all when this method
                    // started.
                    if (tableList.Count == 0)
                    {
                        this.createdNew = true;
                    }

                }
                // The index check runs whether or not the table phase ran, on a fresh command.
                sqlCmd = sqlCon.CreateCommand();
                // Excluding names like 'sqlite_%' drops SQLite's automatic indexes, whose names
                // start with sqlite_autoindex_, so only indexes made here are counted.
                sqlCmd.CommandText = "SELECT name " +
                                      "FROM sqlite_master " +
                                      "WHERE name not like 'sqlite_%' AND type = 'index'";

                // The same list is reused for index names, so it must be emptied of the table
                // names first.
                tableList.Clear();
                sqlReader = sqlCmd.ExecuteReader();
                if (sqlReader.Read())
                {
                    do
                    {
                        tableList.Add(sqlReader.GetString(0));
                    }
                    while (sqlReader.Read());
                }
                sqlReader.Close();
                writeLog("Create Index", "DB");
                // Example: if every expected index exists, this check fails and nothing below
                // runs. If only one is absent and nothing else takes its place, only that one
                // CREATE INDEX runs.
                if (tableList.Count < DB.INDEX_COUNT)
                {
                    writeLog("  Index Count < " + DB.INDEX_COUNT + "!");
                    if (!tableList.Contains("Training_PID"))
                    {
                        writeLog("  Need to create Training_PID index");
                        // Each index lets queries that filter on the named column use the index
                        // instead of scanning the whole table; none of them is UNIQUE, so
                        // duplicate values stay allowed.
                        execQuery("CREATE INDEX Training_PID ON Training (PID);");
                    }
                    if (!tableList.Contains("TrainingData_PID"))
                    {
                        writeLog("  Need to create TrainingData_PID index");
                        execQuery("CREATE INDEX TrainingData_PID ON TrainingData (PID);");
                    }
                    if (!tableList.Contains("CourseInfo_User"))
                    {
                        writeLog("  Need to create CourseInfo_User index");
                        execQuery("CREATE INDEX CourseInfo_User ON CourseInfo (User);");
                    }
                    if (!tableList.Contains("CourseInfo_CourseID"))
                    {
                        writeLog("  Need to create CourseInfo_CourseID index");
                        execQuery("CREATE INDEX CourseInfo_CourseID ON CourseInfo (CourseID);");
                    }
                    if (!tableList.Contains("TrainingCoolDown_PID"))
                    {
                        writeLog("  Need to create TrainingCoolDown_PID index");
                        execQuery("CREATE INDEX TrainingCoolDown_PID ON TrainingCoolDown (PID);");
                    }
                    if (!tableList.Contains("ContinuedTraining_PID"))
                    {
                        writeLog("  Need to create ContinuedTraining_PID index");
                        execQuery("CREATE INDEX ContinuedTraining_PID ON ContinuedTraining (PID);");
                    }
                    if (!tableList.Contains("TrainingNotice_PID"))
                    {
                        writeLog("  Need to create TrainingNotice_PID index");
                        execQuery("CREATE INDEX TrainingNotice_PID ON TrainingNotice (PID);");
                    }
                    if (!tableList.Contains("TrackLangStrings_TrackID"))
                    {
                        writeLog("  Need to create TrackLangStrings_TrackID index");
                        execQuery("CREATE INDEX TrackLangStrings_TrackID ON TrackLangStrings (TrackID);");
                    }
                    if (!tableList.Contains("Tracks_CourseID"))
                    {
                        writeLog("  Need to create Tracks_CourseID index");
                        execQuery("CREATE INDEX Tracks_CourseID ON Tracks (CourseID);");
                    }
                    if (!tableList.Contains("Tracks_GUID"))
                    {
                        writeLog("  Need to create Tracks_GUID index");
                        // Tracks gets two indexes, one on CourseID and one on GUID, so lookups by
                        // either column are covered.
                        execQuery("CREATE INDEX Tracks_GUID ON Tracks (GUID);");
                    }
                    if (!tableList.Contains("TrainingStats_PID"))
                    {
                        writeLog("  Need to create TrainingStats_PID index");
                        execQuery("CREATE INDEX TrainingStats_PID ON TrainingStats (PID);");
                    }
                    if (!tableList.Contains("IPNTestResult_PID"))
                    {
                        writeLog("  Need to create IPNTestResult_PID index");
                        execQuery("CREATE INDEX IPNTestResult_PID ON IPNTestResult (PID);");
                    }
                    if (!tableList.Contains("UserTrainingSettings_PID"))
                    {
                        writeLog("  Need to create UserTrainingSettings_PID index");
                        // UserTrainingSettings is the last table with a PID index here; tables
                        // such as UserZones, UserWeight or DeleteTrainingQueue get no index from
                        // this method.
                        execQuery("CREATE INDEX UserTrainingSettings_PID ON UserTrainingSettings (PID);");
                    }
                }
            }
        }
    }
}
