/*
 * Stores and reads per-user training settings and pulse zones, lists and counts users, finds a
 * user's latest IPN training, replaces a track's language strings, clears index, stats and sync
 * tables, and queues portal track work for later processing. Each method that touches sqlCon runs
 * only while the connection is open, holds sqlConMutex across its commands and releases it in a
 * finally block; with a closed connection it does nothing and returns its default. Boolean
 * settings go to and come from integer columns as 0 and 1. The queue methods only stamp an
 * operation on an object and enqueue it, and hasWork reports whether anything is waiting.
 * copyTable moves a table's rows from one DB instance to another in batched transactions.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Data.SQLite;
using System.Collections.Generic;
using PELLERIX.Binary;
using System.Collections.Concurrent;

namespace GARVATRO.Database
{
    public partial class DB : IDisposable
    {
        /// <summary>
        /// Chooses one of three writes from the state of user.TrainingSettings: no settings deletes
        /// the user's row, settings not yet Valid are inserted, and Valid settings are updated in
        /// place. With a closed connection nothing is written and no error is raised.
        /// </summary>
        public void updateTrainingSettings( User user )
        {
            if ( sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open )
            {
                try
                {
                    // The wait sits inside the try so that the finally block releases the mutex
                    // whichever branch runs or throws.
                    sqlConMutex.WaitOne( );
                    SQLiteCommand command = sqlCon.CreateCommand( );
                    // A null settings object means the user has none, so the else branch removes
                    // any stored row instead of writing one.
                    if ( user.TrainingSettings != null )
                    {
                        int status;
                        // Valid false marks settings with no stored row yet; they are inserted
                        // under the user's ID rather than updated by a row ID.
                        if ( !user.TrainingSettings.Valid )
                        {
                            command.CommandText = "INSERT INTO UserTrainingSettings (PID,MaxPulseOn, MaxPulseValue, TargetDurationOn, TargetDuration, ";
                            command.CommandText += "TargetDistanceOn, TargetDistance, TargetEnergyOn, TargetEnergy,";
                            command.CommandText += "TargetPulseValue, ShowTargetPulseArea, MaxTargetPulse, MinTargetPulse,";
                            command.CommandText += "ShowTargetRPMArea, MaxTargetRPM, MinTargetRPM, CoolDownTarget,";
                            command.CommandText += "PlayMaxPulseSound, MaxPulseSoundFile, StartPower, StartSpeed, MaxSpeed,";
                            command.CommandText += "MaxPitch, ShowPulseZones, RecoveryAfterTraining, StartBrakeLevel) ";
                            command.CommandText += "VALUES (@PID,@MaxPulseOn, @MaxPulseValue, @TargetDurationOn, @TargetDuration, ";
                            command.CommandText += "@TargetDistanceOn, @TargetDistance, @TargetEnergyOn, @TargetEnergy,";
                            command.CommandText += "@TargetPulseValue, @ShowTargetPulseArea, @MaxTargetPulse, @MinTargetPulse,";
                            command.CommandText += "@ShowTargetRPMArea, @MaxTargetRPM, @MinTargetRPM, @CoolDownTarget,";
                            command.CommandText += "@PlayMaxPulseSound, @MaxPulseSoundFile, @StartPower, @StartSpeed, @MaxSpeed,";
                            command.CommandText += "@MaxPitch, @ShowPulseZones, @RecoveryAfterTraining, @StartBrakeLevel)";
                            // PID ties the row to the user; the update branch never rewrites PID,
                            // so the link is set only here.
                            command.Parameters.AddWithValue( "PID", user.ID );
                            UserTrainingSettings ts = user.TrainingSettings;
                            // Every boolean is turned into 0 or 1 before it is bound. The single
                            // status variable can be reused because AddWithValue receives the int
                            // boxed, as a copy of its value at the time of the call.
                            if ( ts.MaxPulseOn == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "MaxPulseOn", status );
                            command.Parameters.AddWithValue( "MaxPulseValue", ts.MaxPulseValue );
                            if ( ts.TargetDurationOn == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "TargetDurationOn", status );
                            command.Parameters.AddWithValue( "TargetDuration", ts.TargetDuration );
                            if ( ts.TargetDistanceOn == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "TargetDistanceOn", status );
                            command.Parameters.AddWithValue( "TargetDistance", ts.TargetDistance );
                            if ( ts.TargetEnergyOn == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "TargetEnergyOn", status );
                            command.Parameters.AddWithValue( "TargetEnergy", ts.TargetEnergy );
                            command.Parameters.AddWithValue( "TargetPulseValue", ts.TargetPulseValue );
                            if ( ts.ShowTargetPulseArea == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "ShowTargetPulseArea", status );
                            command.Parameters.AddWithValue( "MaxTargetPulse", ts.MaxTargetPulse );
                            command.Parameters.AddWithValue( "MinTargetPulse", ts.MinTargetPulse );
                            if ( ts.ShowTargetRPMArea == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "ShowTargetRPMArea", status );
                            command.Parameters.AddWithValue( "MaxTargetRPM", ts.MaxTargetRPM );
                            command.Parameters.AddWithValue( "MinTargetRPM", ts.MinTargetRPM );
                            command.Parameters.AddWithValue( "CoolDownTarget", ts.CoolDownTarget );
                            if ( ts.PlayMaxPulseSound == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "PlayMaxPulseSound", status );
                            command.Parameters.AddWithValue( "MaxPulseSoundFile", ts.MaxPulseSoundFile );
                            command.Parameters.AddWithValue( "StartPower", ts.StartPower );
                            command.Parameters.AddWithValue( "StartSpeed", ts.StartSpeed );
                            command.Parameters.AddWithValue( "MaxSpeed", ts.MaxSpeed );
                            command.Parameters.AddWithValue( "MaxPitch", ts.MaxPitch );
                            if ( ts.ShowPulseZones == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "ShowPulseZones", status );
                            if ( ts.RecoveryAfterTraining == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "RecoveryAfterTraining", status );
                            command.Parameters.AddWithValue( "StartBrakeLevel", ts.StartBrakeLevel );
                            command.ExecuteNonQuery( );
                            // Runs while this method still holds sqlConMutex. The update branch
                            // needs ts.ID, which this insert never assigns to ts, so
                            // loadTrainingSettings is called to read the stored row back into the
                            // user.
                            loadTrainingSettings( user );
                        }
                        else
                        {

                            // Sets every column except PID; the row is picked by the settings' own
                            // ID, not by the user.
                            command.CommandText = "UPDATE UserTrainingSettings SET ";
                            command.CommandText += "MaxPulseOn = @MaxPulseOn,";
                            command.CommandText += "MaxPulseValue = @MaxPulseValue,";
                            command.CommandText += "TargetDurationOn = @TargetDurationOn,";
                            command.CommandText += "TargetDuration = @TargetDuration,";
                            command.CommandText += "TargetDistanceOn = @TargetDistanceOn,";
                            command.CommandText += "TargetDistance = @TargetDistance,";
                            command.CommandText += "TargetEnergyOn = @TargetEnergyOn,";
                            command.CommandText += "TargetEnergy = @TargetEnergy,";
                            command.CommandText += "TargetPulseValue = @TargetPulseValue,";
                            command.CommandText += "ShowTargetPulseArea = @ShowTargetPulseArea,";
                            command.CommandText += "MaxTargetPulse = @MaxTargetPulse,";
                            command.CommandText += "MinTargetPulse = @MinTargetPulse,";
                            command.CommandText += "ShowTargetRPMArea = @ShowTargetRPMArea,";
                            command.CommandText += "MaxTargetRPM = @MaxTargetRPM,";
                            command.CommandText += "MinTargetRPM = @MinTargetRPM,";
                            command.CommandText += "CoolDownTarget = @CoolDownTarget,";
                            command.CommandText += "PlayMaxPulseSound = @PlayMaxPulseSound,";
                            command.CommandText += "MaxPulseSoundFile = @MaxPulseSoundFile,";
                            command.CommandText += "StartPower = @StartPower,";
                            command.CommandText += "StartSpeed = @StartSpeed,";
                            command.CommandText += "MaxSpeed = @MaxSpeed,";
                            command.CommandText += "MaxPitch = @MaxPitch,";
                            command.CommandText += "ShowPulseZones = @ShowPulseZones,";
                            command.CommandText += "RecoveryAfterTraining = @RecoveryAfterTraining, ";
                            command.CommandText += "StartBrakeLevel = @StartBrakeLevel ";
                            command.CommandText += " WHERE ID = @id";
                            UserTrainingSettings ts = user.TrainingSettings;
                            if ( ts.MaxPulseOn == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "MaxPulseOn", status );
                            command.Parameters.AddWithValue( "MaxPulseValue", ts.MaxPulseValue );
                            if ( ts.TargetDurationOn == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "TargetDurationOn", status );
                            command.Parameters.AddWithValue( "TargetDuration", ts.TargetDuration );
                            if ( ts.TargetDistanceOn == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "TargetDistanceOn", status );
                            command.Parameters.AddWithValue( "TargetDistance", ts.TargetDistance );
                            if ( ts.TargetEnergyOn == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "TargetEnergyOn", status );
                            command.Parameters.AddWithValue( "TargetEnergy", ts.TargetEnergy );
                            command.Parameters.AddWithValue( "TargetPulseValue", ts.TargetPulseValue );
                            if ( ts.ShowTargetPulseArea == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "ShowTargetPulseArea", status );
                            command.Parameters.AddWithValue( "MaxTargetPulse", ts.MaxTargetPulse );
                            command.Parameters.AddWithValue( "MinTargetPulse", ts.MinTargetPulse );
                            if ( ts.ShowTargetRPMArea == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "ShowTargetRPMArea", status );
                            command.Parameters.AddWithValue( "MaxTargetRPM", ts.MaxTargetRPM );
                            command.Parameters.AddWithValue( "MinTargetRPM", ts.MinTargetRPM );
                            command.Parameters.AddWithValue( "CoolDownTarget", ts.CoolDownTarget );
                            if ( ts.PlayMaxPulseSound == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "PlayMaxPulseSound", status );
                            command.Parameters.AddWithValue( "MaxPulseSoundFile", ts.MaxPulseSoundFile );
                            command.Parameters.AddWithValue( "StartPower", ts.StartPower );
                            command.Parameters.AddWithValue( "StartSpeed", ts.StartSpeed );
                            command.Parameters.AddWithValue( "MaxSpeed", ts.MaxSpeed );
                            command.Parameters.AddWithValue( "MaxPitch", ts.MaxPitch );
                            if ( ts.ShowPulseZones == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "ShowPulseZones", status );
                            if ( ts.RecoveryAfterTraining == false )
                                status = 0;
                            else
                                status = 1;
                            command.Parameters.AddWithValue( "RecoveryAfterTraining", status );
                            command.Parameters.AddWithValue( "StartBrakeLevel", ts.StartBrakeLevel );
                            // The key comes from the settings object (ts.ID), whereas the delete
                            // branch below uses user.ID matched against PID.
                            command.Parameters.AddWithValue( "id", ts.ID );
                            command.ExecuteNonQuery( );
                        }
                    }
                    else
                    {
                        // Removes every settings row of the user, so a later save with new
                        // settings goes through the insert branch once they are marked not Valid.
                        command.CommandText = "DELETE FROM UserTrainingSettings WHERE PID = @id";
                        command.Parameters.AddWithValue( "id", user.ID );
                        command.ExecuteNonQuery( );
                    }
                }
                finally
                {
                    sqlConMutex.ReleaseMutex( );
                }
            }
        }

        /// <summary>
        /// Replaces user.Zones with the rows stored for the user, in ascending Number order. With a
        /// closed connection the list is left as it was; with an open one it is cleared first, so a
        /// user with no rows ends with an empty list.
        /// </summary>
        public void loadZones( User user )
        {
            if ( sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open )
            {
                SQLiteDataReader reader = null;
                try
                {
                    // Clearing happens before the lock is taken and before the query, so an
                    // exception while reading leaves only the zones added so far.
                    user.Zones.Clear( );
                    sqlConMutex.WaitOne( );
                    SQLiteCommand command = sqlCon.CreateCommand( );
                    command.CommandText = "SELECT ID, PID, Number,Name, Show, Color, Minimum, Maximum FROM UserZones WHERE PID = @pid ORDER BY Number";
                    command.Parameters.AddWithValue( "pid", user.ID );

                    reader = command.ExecuteReader( );
                    while ( reader.Read( ) )
                    {
                        UserZone userZone = new UserZone( );
                        userZone.ID = reader.GetInt32( 0 );
                        userZone.PID = reader.GetInt32( 1 );
                        userZone.Number = reader.GetInt32( 2 );
                        userZone.Name = reader.GetString( 3 );
                        // Only a stored 1 counts as shown; 0, 2 or any other integer reads as
                        // false.
                        bool show = reader.GetInt32( 4 ) == 1 ? true : false;
                        userZone.Show = show;
                        // Color is stored as a signed 32-bit column. Casting back to UInt32
                        // restores the bit pattern written by updateZones, e.g. a stored -65536
                        // becomes 0xFFFF0000.
                        userZone.Color = ( UInt32 )reader.GetInt32( 5 );
                        userZone.Minimum = reader.GetDouble( 6 );
                        userZone.Maximum = reader.GetDouble( 7 );
                        user.Zones.Add( userZone );
                    }
                    // Closed here on success; the finally check closes it only when an exception
                    // left it open.
                    reader.Close( );
                }
                finally
                {
                    if ( reader != null && !reader.IsClosed )
                        reader.Close( );
                    sqlConMutex.ReleaseMutex( );
                }
            }
        }

        /// <summary>
        /// Replaces the user's stored zones with user.Zones. The old rows are always deleted, but
        /// new ones are inserted only when the list holds exactly five zones; with four or six
        /// zones the user ends with no stored zones at all.
        /// </summary>
        public void updateZones( User user )
        {
            if ( sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open )
            {
                try
                {
                    sqlConMutex.WaitOne( );
                    SQLiteCommand command = sqlCon.CreateCommand( );
                    // The delete and the inserts run as separate statements with no transaction,
                    // so an exception partway through leaves the zones inserted up to that point.
                    command.CommandText = "DELETE FROM UserZones WHERE PID = @pid";
                    command.Parameters.AddWithValue( "pid", user.ID );
                    command.ExecuteNonQuery( );
                    // Zone IDs are not written; the table assigns new ones, so IDs held in memory
                    // no longer match after a save until loadZones runs again.
                    if ( user.Zones.Count == 5 )
                    {
                        command.CommandText = "INSERT INTO UserZones (PID, Number,Name, Show, Color, Minimum, Maximum) ";
                        command.CommandText += "VALUES (@PID, @Number,@Name, @Show, @Color, @Minimum, @Maximum)";
                        foreach ( UserZone zone in user.Zones )
                        {
                            // One command is reused for every insert, so earlier bindings,
                            // including the pid of the delete, are dropped before each zone is
                            // bound.
                            command.Parameters.Clear( );
                            command.Parameters.AddWithValue( "PID", user.ID );
                            command.Parameters.AddWithValue( "Number", zone.Number );
                            command.Parameters.AddWithValue( "Name", zone.Name );
                            int show;
                            if ( zone.Show == false )
                                show = 0;
                            else
                                show = 1;
                            command.Parameters.AddWithValue( "Show", show );
                            // Casts the UInt32 color to Int32 so that it fits the signed column;
                            // in an unchecked context values above Int32.MaxValue wrap to
                            // negatives, e.g. 0xFFFF0000 is stored as -65536, and loadZones undoes
                            // this.
                            command.Parameters.AddWithValue( "Color", ( Int32 )zone.Color );
                            command.Parameters.AddWithValue( "Minimum", zone.Minimum );
                            command.Parameters.AddWithValue( "Maximum", zone.Maximum );
                            command.ExecuteNonQuery( );
                        }
                    }
                }
                finally
                {
                    sqlConMutex.ReleaseMutex( );
                }
            }

        }

        /// <summary>
        /// Returns the training with the highest ID among those of userID marked WithIPN, or null
        /// when there is none or the connection is closed.
        /// </summary>
        public Training getLatestIPNTest( int userID )
        {
            Training training = null;
            if ( sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open )
            {
                SQLiteDataReader reader = null;
                try
                {
                    sqlConMutex.WaitOne( );
                    SQLiteCommand command = sqlCon.CreateCommand( );
                    // Highest ID stands in for most recent, so the result depends on IDs growing
                    // as trainings are added.
                    command.CommandText = "SELECT ID FROM Training WHERE PID = @pid AND WithIPN = 1 ORDER BY ID DESC LIMIT 1";
                    command.Parameters.AddWithValue( "pid", userID );
                    reader = command.ExecuteReader( System.Data.CommandBehavior.SingleRow );
                    // -1 means no matching row; real IDs are expected to be zero or more, and only
                    // those lead to loading a training.
                    int trainingID = -1;
                    if ( reader.Read( ) )
                    {
                        trainingID = reader.GetInt32( 0 );
                    }
                    // The reader is closed before the training is loaded, so no open reader
                    // remains on the connection while getTraining runs.
                    reader.Close( );
                    if ( trainingID > -1 )
                    {
                        training = new Training( );
                        // Loaded while this method still holds sqlConMutex; the Training object
                        // fills itself from the ID.
                        training.getTraining( trainingID );
                    }
                }
                finally
                {
                    if ( reader != null && !reader.IsClosed )
                        reader.Close( );
                    sqlConMutex.ReleaseMutex( );
                }
            }
            return training;
        }

        /// <summary>
        /// Replaces all language strings of courseID with the given list. An empty list simply
        /// deletes them; a null list throws after the delete has run.
        /// </summary>
        public void updateTrackLangStrings( long courseID, List<TrackLangString> langStrings )
        {
            if ( sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open )
            {
                try
                {
                    sqlConMutex.WaitOne( );
                    SQLiteCommand command = sqlCon.CreateCommand( );
                    // Rows are removed by courseID, while each new row takes its TrackID from the
                    // list item, so the replaced set belongs to courseID only when the items carry
                    // that same ID.
                    command.CommandText = "DELETE FROM TrackLangStrings WHERE TrackID = @id";
                    command.Parameters.AddWithValue( "id", courseID );
                    command.ExecuteNonQuery( );
                    TrackLangString langString;
                    for ( int i = 0; i < langStrings.Count; i++ )
                    {
                        langString = langStrings[i];
                        // The text is set again on every pass and the parameters are cleared,
                        // which also drops the id binding of the delete that shares this command.
                        command.CommandText = "INSERT INTO TrackLangStrings (TrackID, LangID, Name, Comment1, Comment2, VirtualDirectory) VALUES (";
                        command.CommandText += "@TrackID, @LangID, @Name, @Comment1, @Comment2, @VirtualDirectory)";
                        command.Parameters.Clear( );
                        command.Parameters.AddWithValue( "TrackID", langString.TrackID );
                        command.Parameters.AddWithValue( "LangID", langString.LangID );
                        command.Parameters.AddWithValue( "Name", langString.Name );
                        command.Parameters.AddWithValue( "Comment1", langString.Comment1 );
                        command.Parameters.AddWithValue( "Comment2", langString.Comment2 );
                        command.Parameters.AddWithValue( "VirtualDirectory", langString.VirtualDirectory );
                        command.ExecuteNonQuery( );
                    }
                }
                finally
                {
                    sqlConMutex.ReleaseMutex( );
                }
            }

        }

        /// <summary>
        /// Builds a User for each row of the User table. A row whose loading throws is skipped, and
        /// an error in the query itself ends the read quietly, so the list may be partial or empty;
        /// with a closed connection it is empty.
        /// </summary>
        public List<User> getAllUsers( )
        {
            List<User> users = new List<User>( );
            if ( sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open )
            {
                SQLiteDataReader reader = null;
                try
                {
                    sqlConMutex.WaitOne( );
                    SQLiteCommand command = sqlCon.CreateCommand( );
                    command.CommandText = "SELECT ID, Name, PID, Birthday, City, EnergyUnit,ExportDir,Firstname,";
                    command.CommandText += "Gender,Height,MemorySlot,Password,RouteUnit,Street,Weight,";
                    command.CommandText += "LimitPower, LimitPulse, realisticCalculation, PowerFactor, LimitSpeed, FolderName, ";
                    command.CommandText += "MinLimitPower, EnableGradeFromPitchCross, PortalUsername, PortalPassword, ";
                    command.CommandText += "GearSet, UseAutoGear, MaxAutoGearPower, LimitPowerCross, ";
                    command.CommandText += "realisticCalculationCross, PowerFactorCross, MinLimitPowerCross, UseAutoGearCross, ";
                    command.CommandText += "MaxAutoGearPowerCross, MaxPulse, SpeedUnit, WeightInputReminder, SportType, IdlePulse, ";
                    // loadUser receives the reader positioned on each row, so this column list and
                    // its order are what it reads from.
                    command.CommandText += "KettFitUsername, KettFitPassword, ExternalKey, AliasName, GUID, SyncVersion, LastSyncVersion, SyncUser, HeartRateDevice FROM User";

                    reader = command.ExecuteReader( );
                    while ( reader.Read( ) )
                    {
                        // The inner catch skips only the failing row; the outer catch and finally
                        // still close the reader and release the mutex.
                        try
                        {
                            User user = new User( this );
                            loadUser( user, reader );
                            users.Add( user );
                        }
                        catch ( Exception ) { }
                    }
                }
                catch ( Exception ) { }
                finally
                {
                    if ( reader != null && !reader.IsClosed )
                        reader.Close( );
                    sqlConMutex.ReleaseMutex( );
                }

            }
            return users;
        }

        /// <summary>
        /// Returns the number of stored users, or 0 when the connection is closed or the query
        /// throws, so 0 does not tell an empty table from a failure.
        /// </summary>
        public int getUserCount( )
        {
            int count = 0;
            if ( sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open )
            {
                try
                {
                    sqlConMutex.WaitOne( );
                    SQLiteCommand command = sqlCon.CreateCommand( );
                    command.CommandText = "SELECT COUNT(*) FROM User";
                    // COUNT(*) comes back as a 64-bit value; Convert narrows it to int.
                    count = Convert.ToInt32( command.ExecuteScalar( ) );
                }
                catch ( Exception ) { }
                finally
                {
                    sqlConMutex.ReleaseMutex( );
                }

            }
            return count;
        }
        /// <summary>
        /// Builds an in-memory top group of the user tree that is never read from or written to the
        /// database. A null or empty name falls back to the fixed default label.
        /// </summary>
        public UserGroup getRoot( string name )
        {
            UserGroup userGroup = new UserGroup( this );
            // -1 is the ID of this root; ParentID -1 marks it as having no parent.
            userGroup.ID = -1;
            if ( name != null && name != "" )
                userGroup.Name = name;
            else
                userGroup.Name = "Benutzer";
            userGroup.ParentID = -1;
            return userGroup;
        }
        /// <summary>
        /// Passing "" selects the default name.
        /// </summary>
        public UserGroup getRoot( )
        {
            return getRoot( "" );
        }

        /// <summary>
        /// Builds the in-memory top group for imported users, with ID -2 so it is told apart from
        /// the normal root. A null or empty name falls back to LABEL_IMPORTED_USERS.
        /// </summary>
        public UserGroup getImportRoot( string name )
        {
            UserGroup userGroup = new UserGroup( this );
            userGroup.ID = -2;
            if ( name != null && name != "" )
                userGroup.Name = name;
            else
                userGroup.Name = LABEL_IMPORTED_USERS;
            userGroup.ParentID = -1;
            return userGroup;
        }
        /// <summary>
        /// Passing "" selects LABEL_IMPORTED_USERS.
        /// </summary>
        public UserGroup getImportRoot( )
        {
            return getImportRoot( "" );
        }
        /// <summary>
        /// Detaches extKey from every user that holds it by setting their ExternalKey to an empty
        /// string; zero matching users is not an error.
        /// </summary>
        public void clearExternalKey( string extKey )
        {
            if ( sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open )
            {
                try
                {
                    sqlConMutex.WaitOne( );
                    SQLiteCommand command = sqlCon.CreateCommand( );
                    // Clearing writes '' rather than NULL, so later lookups for an empty key match
                    // these users.
                    command.CommandText = "UPDATE User SET ExternalKey = '' WHERE ExternalKey = @extKey";
                    command.Parameters.AddWithValue( "extKey", extKey );
                    int returnValue = command.ExecuteNonQuery( );
                }
                finally
                {
                    sqlConMutex.ReleaseMutex( );
                }
            }
        }

        /// <summary>
        /// Reports whether any user holds extKey; false also when the connection is closed.
        /// </summary>
        public bool IsExternalKeyInUse( string extKey )
        {
            if ( sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open )
            {
                try
                {
                    sqlConMutex.WaitOne( );
                    SQLiteCommand command = sqlCon.CreateCommand( );
                    command.CommandText = "SELECT COUNT(*) FROM User WHERE ExternalKey = @extKey";
                    command.Parameters.AddWithValue( "extKey", extKey );
                    if ( Convert.ToInt32( command.ExecuteScalar( ) ) > 0 )
                    {
                        // Returning inside try still runs the finally block, so the mutex is
                        // released on this path too.
                        return true;
                    }
                }
                finally
                {
                    sqlConMutex.ReleaseMutex( );
                }
            }
            return false;
        }

        public bool clearTrackIndex( )
        {
            // execQuery reports false when no row was affected, so Tracks is cleared whatever the
            // first delete reports; the result tells whether tracks were removed.
            execQuery( "DELETE FROM TrackLangStrings;" );
            bool returnValue = execQuery( "DELETE FROM Tracks;" );
            return returnValue;
        }

        /// <summary>
        /// Returns false both on an error and when the table was already empty, because execQuery
        /// counts affected rows.
        /// </summary>
        public bool clearTrainingStats( )
        {
            return execQuery( "DELETE FROM TrainingStats;" );
        }

        /// <summary>
        /// Resets the sync counters of all users and trainings and empties TrackSync. Each
        /// statement runs even if an earlier one reports false.
        /// </summary>
        public void clearSyncStatus( )
        {
            // False from execQuery also means zero rows changed, so these trace lines appear for
            // an empty table as well as for errors.
            if ( !execQuery( "UPDATE User SET SyncVersion = 0, LastSyncVersion = 0, SyncUser = 0;" ) )
            {
                Trace.WriteLine( "Failed to reset user sync status" );
            }
            if ( !execQuery( "UPDATE Training SET SyncVersion = 0;" ) )
            {
                Trace.WriteLine( "Failed to reset Training sync status" );
            }
            if ( !execQuery( "DELETE FROM TrackSync;" ) )
            {
                Trace.WriteLine( "Failed to delete track sync status" );
            }
        }

        /// <summary>
        /// Marks the track for deletion and enqueues it for later processing; nothing touches the
        /// database here. The operation is set before enqueueing so whatever takes the track from
        /// the queue sees it.
        /// </summary>
        public void deletePortalTrackAsync( PortalTrack track )
        {
            track.Operation = QueueObject.QueueOperation.qoDelete;
            PELLERIX.Common.FunctionDebug.BeginFunction( "DB::enqueue" );
            queue.Enqueue( track );
            PELLERIX.Common.FunctionDebug.EndFunction( "DB::enqueue" );
        }

        /// <summary>
        /// Same as the delete variant but stamps qoUpdate.
        /// </summary>
        public void updatePortalTrackAsync( PortalTrack track )
        {
            track.Operation = QueueObject.QueueOperation.qoUpdate;
            PELLERIX.Common.FunctionDebug.BeginFunction( "DB::enqueue" );
            queue.Enqueue( track );
            PELLERIX.Common.FunctionDebug.EndFunction( "DB::enqueue" );
        }

        /// <summary>
        /// Same as the delete variant but stamps qoInsert.
        /// </summary>
        public void insertPortalTrackAsync( PortalTrack track )
        {
            track.Operation = QueueObject.QueueOperation.qoInsert;
            PELLERIX.Common.FunctionDebug.BeginFunction( "DB::enqueue" );
            queue.Enqueue( track );
            PELLERIX.Common.FunctionDebug.EndFunction( "DB::enqueue" );
        }

        /// <summary>
        /// True while at least one queued object is waiting.
        /// </summary>
        public bool HasWork
        {
            get
            {
                return hasWork( );
            }
        }

        /// <summary>
        /// Runs one statement under the mutex and returns true only when it changed at least one
        /// row. Zero affected rows, a closed connection or an exception all give false; exceptions
        /// are written to the log together with the query and not rethrown.
        /// </summary>
        internal bool execQuery( String query )
        {
            if ( sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open )
            {
                try
                {
                    sqlConMutex.WaitOne( );
                    SQLiteCommand command = sqlCon.CreateCommand( );
                    command.CommandText = query;
                    // Returning here still runs the finally block, which releases the mutex.
                    if ( command.ExecuteNonQuery( ) > 0 )
                        return true;
                }
                catch ( Exception e )
                {
                    writeLog( "Error: " + e.Message, query );
                }
                finally
                {
                    sqlConMutex.ReleaseMutex( );
                }
            }
            return false;
        }

        /// <summary>
        /// The count is read at the moment of the call; objects enqueued or removed right after are
        /// not reflected.
        /// </summary>
        internal bool hasWork( )
        {
            if ( queue.Count > 0 )
                return true;
            else
                return false;
        }

        private bool copyTable( DB source, DB target, String name, String[] columns )
        {
            SQLiteDataReader reader = null;
            SQLiteTransaction tran = null;
            bool result = true;
            try
            {
                // Uses the connections of the two given instances, not this instance's own.
                SQLiteCommand srcCommand = source.sqlCon.CreateCommand( );
                tran = target.sqlCon.BeginTransaction( );
                SQLiteCommand tgtCommand = target.sqlCon.CreateCommand( );
                tgtCommand.Transaction = tran;
                srcCommand.CommandText = "SELECT ";
                // Table and column names are concatenated into the SQL text, so they must be valid
                // identifiers in both databases.
                tgtCommand.CommandText = "INSERT INTO " + name + " (";
                String paramNames = "";
                for ( int i = 0; i < columns.Length; i++ )
                {
                    if ( i > 0 )
                    {
                        srcCommand.CommandText += ",";
                        paramNames += ",";
                        tgtCommand.CommandText += ",";
                    }
                    srcCommand.CommandText += columns[i];
                    tgtCommand.CommandText += columns[i];
                    paramNames += "@" + columns[i];
                }
                srcCommand.CommandText += " FROM " + name + ";";
                tgtCommand.CommandText += ") VALUES (" + paramNames + ");";
                reader = srcCommand.ExecuteReader( );
                int counter = 0;
                while ( reader.Read( ) )
                {
                    tgtCommand.Parameters.Clear( );
                    for ( int i = 0; i < columns.Length; i++ )
                    {
                        // Each value is passed as read from the source, so the target column takes
                        // the source's stored type for that row.
                        tgtCommand.Parameters.AddWithValue( columns[i], reader.GetValue( i ) );
                    }
                    tgtCommand.ExecuteNonQuery( );
                    counter++;
                    // counter reaches 1001 before the test is true, so each transaction holds 1001
                    // inserts: after row 1001 it commits, resets to 0 and opens a new transaction
                    // for the next rows.
                    if ( counter > 1000 )
                    {
                        tran.Commit( );
                        counter = 0;
                        tran = target.sqlCon.BeginTransaction( );
                        tgtCommand.Transaction = tran;
                    }
                }
                reader.Close( );
            }
            catch ( Exception ex )
            {
                // Any error ends the copy; the rows inserted so far in the open transaction are
                // still committed below.
                Trace.WriteLine( "DB ERROR in " + name + ": " + ex.Message + "\r\n" + ex.StackTrace );
                result = false;
            }
            finally
            {
                if ( reader != null && !reader.IsClosed )
                    reader.Close( );
            }
            // This commit also runs after a caught error, so rows inserted before the failure are
            // kept; the result then reports the failure, so the caller keeps the original file.
            if ( tran != null )
                tran.Commit( );
            return result;
        }

        /// <summary>
        /// Appends one line of local time, the message and, if given, the query to dbLogFile.
        /// Nothing is written when no log file is set, and any I/O error is swallowed so that
        /// logging never throws.
        /// </summary>
        private void writeLog( String line, String query )
        {
            try
            {
                if ( dbLogFile != null && dbLogFile != "" )
                {
                    FileInfo info = new FileInfo( dbLogFile );
                    StreamWriter writer = info.AppendText( );
                    DateTime nowTime = DateTime.Now;
                    writer.Write( nowTime.ToString( ) );
                    writer.Write( " " + line );
                    // The one-argument overload passes "", which leaves out the query part.
                    if ( query != "" )
                        writer.Write( " in Query: " + query );
                    writer.WriteLine( "" );
                    writer.Close( );
                }
            }
            catch ( Exception ) { }
        }

        /// <summary>
        /// Logs a message with no query attached.
        /// </summary>
        private void writeLog( String line )
        {
            writeLog( line, "" );
        }

        /// <summary>
        /// Adds an object to the shared queue without setting its operation; the caller prepares it
        /// first.
        /// </summary>
        private void enqueue( QueueObject obj )
        {
            PELLERIX.Common.FunctionDebug.BeginFunction( "DB::enqueue" );
            queue.Enqueue( obj );
            PELLERIX.Common.FunctionDebug.EndFunction( "DB::enqueue" );
        }

        /// <summary>
        /// Queues a query to run inside a transaction.
        /// </summary>
        private void enqueueQuery( String query )
        {
            enqueueQuery( query, true );
        }

        /// <summary>
        /// Wraps a query in a QueryQueueObject and enqueues it. A null or empty query, or a
        /// connection that is not open, is dropped without an error or a log entry.
        /// </summary>
        private void enqueueQuery( String query, bool wantTX )
        {
            if ( sqlCon != null && sqlCon.State == System.Data.ConnectionState.Open && query != null && query != "" )
            {
                QueryQueueObject obj = new QueryQueueObject( query );
                // WantTX travels with the object; this method only records it and does not open a
                // transaction itself.
                obj.WantTX = wantTX;
                enqueue( obj );
            }
        }
    }
}
