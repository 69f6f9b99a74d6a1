/*
 * Brings the SQLite schema of the training database up to date, loads the Configuration table into
 * DatabaseConfig, runs queued write jobs on a background thread and copies one training row into a
 * Training object. needUpdate decides from the table count and the stored version whether
 * updateDatabase must run. updateDatabase then applies every migration step from the stored
 * version onward, in order, writing the next version into the VERSION row after each step.
 * Afterwards it reopens the connection and reloads the configuration. The background worker shares
 * sqlCon with the rest of the class and holds sqlConMutex for the whole transaction of each batch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace GARVATRO.Database
{
	public partial class DB: IDisposable
	{
		/// <summary>
		/// Runs the numbered migration steps against the open connection, logging the version
		/// before and after. When sqlCon is null or not open it does nothing at all.
		/// </summary>
		private void updateDatabase()
		{
			if (this.sqlCon != null && this.sqlCon.State == System.Data.ConnectionState.Open)
			{
				this.writeLog("  Update Database", "");
				// Loads DatabaseConfig before version() is called; needUpdate uses the same order.
				this.readDBConfiguration();

				var curver = this.version();
				// Any stored version below 0.1 is treated as 0.1, so every step from the first one
				// runs.
				if (curver < 0.1)
				{
					curver = 0.1;
				}
				string info = "    Current Version: " + curver;
				this.writeLog(info, "");

				// Each step tests curver with <=, and curver is not raised between steps, so a
				// database at 0.4 runs the 0.4 step and then every later step in order. Because
				// each step ends by writing the next version into the VERSION row, progress is
				// recorded step by step.
				if (curver <= 0.1)
				{
					this.execQuery("ALTER TABLE Training ADD COLUMN realisticCalculation INTEGER");
					this.execQuery("ALTER TABLE Training ADD COLUMN PowerFactor INTEGER");
					this.execQuery("ALTER TABLE User ADD COLUMN EnableGradeFromPitchCross INTEGER");
					this.execQuery("UPDATE Configuration SET Value = 0.2 WHERE Name = 'VERSION'");
				}
				if (curver <= 0.2)
				{
					this.execQuery("ALTER TABLE Training ADD COLUMN UseGeoCoord INTEGER");
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN GeoCoordX REAL");
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN GeoCoordY REAL");
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN Height REAL");
					this.execQuery("UPDATE Configuration SET Value = 0.3 WHERE Name = 'VERSION'");
				}
				if (curver <= 0.3)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN PortalUsername TEXT");
					this.execQuery("ALTER TABLE User ADD COLUMN PortalPassword TEXT");
					this.execQuery("UPDATE Configuration SET Value = 0.4 WHERE Name = 'VERSION'");
				}
				if (curver <= 0.4)
				{
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN WithPulseArea INTEGER");
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN PulseAreaMin REAL");
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN PulseAreaMax REAL");
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN WithMaxPulse INTEGER");
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN MaxPulse REAL");
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN WithRPMArea INTEGER");
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN RPMAreaMin REAL");
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN RPMAreaMax REAL");
					this.execQuery("UPDATE Configuration SET Value = 0.5 WHERE Name = 'VERSION'");
				}
				if (curver <= 0.5)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN ShowGoneDistance INTEGER");
					this.execQuery("UPDATE Configuration SET Value = 0.6 WHERE Name = 'VERSION'");
				}
				if (curver <= 0.6)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN GearSet INTEGER");
					this.execQuery("ALTER TABLE User ADD COLUMN UseAutoGear INTEGER");
					this.execQuery("ALTER TABLE User ADD COLUMN MaxAutoGearPower INTEGER");
					this.execQuery("ALTER TABLE Training ADD COLUMN GearSet INTEGER");
					this.execQuery("UPDATE Configuration SET Value = 0.7 WHERE Name = 'VERSION'");
				}
				if (curver <= 0.7)
				{
					this.execQuery("ALTER TABLE ContinuedTraining ADD COLUMN StartDistance REAL");
					this.execQuery("UPDATE Configuration SET Value = 0.8 WHERE Name = 'VERSION'");
				}
				if (curver <= 0.8)
				{
					this.execQuery("ALTER TABLE Training ADD COLUMN UseAutoPower INTEGER");
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN AutoPower INTEGER");
					this.execQuery("UPDATE Configuration SET Value = 0.9 WHERE Name = 'VERSION'");
				}
				if (curver <= 0.9)
				{
					this.execQuery("ALTER TABLE UserView ADD COLUMN Visible INTEGER DEFAULT 1");
					this.execQuery("ALTER TABLE User ADD COLUMN StatusBarInTraining INTEGER DEFAULT 1");
					this.execQuery("UPDATE Configuration SET Value = 1.0 WHERE Name = 'VERSION'");
				}
				if (curver <= 1.0)
				{
					this.execQuery("ALTER TABLE UserStatusView ADD COLUMN Visible INTEGER DEFAULT 1");
					this.execQuery("UPDATE Configuration SET Value = 1.1 WHERE Name = 'VERSION'");
				}
				if (curver <= 1.1)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN LimitPowerCross INTEGER");
					this.execQuery("ALTER TABLE User ADD COLUMN realisticCalculationCross INTEGER");
					this.execQuery("ALTER TABLE User ADD COLUMN PowerFactorCross INTEGER");
					this.execQuery("ALTER TABLE User ADD COLUMN MinLimitPowerCross INTEGER");
					this.execQuery("ALTER TABLE User ADD COLUMN UseAutoGearCross INTEGER");
					this.execQuery("ALTER TABLE User ADD COLUMN MaxAutoGearPowerCross INTEGER");
					this.execQuery("UPDATE Configuration SET Value = 1.2 WHERE Name = 'VERSION'");
				}
				// A stored version from 1.2 up to 1.5 fails every earlier test and starts here,
				// ending this step at 1.6.
				if (curver <= 1.5)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN MaxPulse INTEGER");
					this.execQuery("UPDATE Configuration SET Value = 1.6 WHERE Name = 'VERSION'");
				}
				if (curver <= 1.6)
				{
					// Some steps, like this one, only raise the stored version and change no
					// table.
					this.execQuery("UPDATE Configuration SET Value = 1.7 WHERE Name = 'VERSION'");
				}
				if (curver <= 1.7)
				{
					this.execQuery("ALTER TABLE Training ADD COLUMN RaceDatabaseID INTEGER");
					this.execQuery("UPDATE Configuration SET Value = 1.8 WHERE Name = 'VERSION'");
				}
				if (curver <= 1.8)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN SpeedUnit INTEGER");
					this.execQuery("UPDATE Configuration SET Value = 1.9 WHERE Name = 'VERSION'");
				}
				if (curver <= 1.9)
				{
					this.execQuery("ALTER TABLE Tracks ADD COLUMN HasRLV INTEGER");
					this.execQuery("UPDATE Configuration SET Value = 2.0 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.0)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN WeightInputReminder INTEGER");
					this.execQuery("UPDATE Configuration SET Value = 2.1 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.1)
				{
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN RangeType INTEGER");
					this.execQuery("UPDATE Configuration SET Value = 2.11 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.11)
				{
					// Existing trainings get -1 in both new position columns through the DEFAULT
					// clause.
					this.execQuery("ALTER TABLE Training ADD COLUMN StartPosition REAL DEFAULT -1");
					this.execQuery("ALTER TABLE Training ADD COLUMN TargetPosition REAL DEFAULT -1");
					this.execQuery("UPDATE Configuration SET Value = 2.12 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.12)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN SportType INTEGER DEFAULT 0");
					this.execQuery("ALTER TABLE User ADD COLUMN IdlePulse INTEGER DEFAULT 60");
					this.execQuery("UPDATE Configuration SET Value = 2.13 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.13)
				{
					this.execQuery("ALTER TABLE Training ADD COLUMN WithIPN INTEGER DEFAULT 0");
					this.execQuery("UPDATE Configuration SET Value = 2.14 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.14)
				{
					// Trainings that existed before this step read SoftwareVersion 1000, and IPN
					// test results read seed 0.
					this.execQuery("ALTER TABLE Training ADD COLUMN SoftwareVersion INTEGER DEFAULT 1000");
					this.execQuery("ALTER TABLE IPNTestResult ADD COLUMN RandomSeed INTEGER DEFAULT 0");
					this.execQuery("UPDATE Configuration SET Value = 2.15 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.15)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN KettFitUsername TEXT DEFAULT ''");
					this.execQuery("ALTER TABLE User ADD COLUMN KettFitPassword TEXT DEFAULT ''");
					this.execQuery("UPDATE Configuration SET Value = 2.16 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.16)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN ExternalKey TEXT DEFAULT ''");
					this.execQuery("UPDATE Configuration SET Value = 2.17 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.17)
				{
					this.execQuery("ALTER TABLE Training ADD COLUMN UploadedToKettFit INTEGER DEFAULT 0");
					this.execQuery("UPDATE Configuration SET Value = 2.18 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.18)
				{
					this.execQuery("ALTER TABLE Training ADD COLUMN DeviceKI TEXT DEFAULT ''");
					this.execQuery("ALTER TABLE Training ADD COLUMN DeviceCA TEXT DEFAULT ''");
					this.execQuery("UPDATE Configuration SET Value = 2.19 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.19)
				{
					this.execQuery("ALTER TABLE TrackLangStrings ADD COLUMN VirtualDirectory TEXT DEFAULT ''");
					// The SQL value 2.20 and the C# literal 2.20 are both the number 2.2, so the
					// next test compares against 2.2.
					this.execQuery("UPDATE Configuration SET Value = 2.20 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.20)
				{
					this.execQuery("UPDATE Configuration SET Value = 2.21 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.21)
				{
					// UTC Date Time in DB
					this.execQuery("ALTER TABLE Training ADD COLUMN CreatedUTC TEXT DEFAULT NULL;");
					// Rows that existed before this step keep NULL in these UTC columns and in the
					// Training column above; loadTraining derives CreatedUTC from Created when it
					// is NULL.
					this.execQuery("ALTER TABLE CourseInfo ADD COLUMN LastUseUTC TEXT DEFAULT NULL;");
					this.execQuery("ALTER TABLE ContinuedTraining ADD COLUMN CreatedUTC TEXT DEFAULT NULL;");
					this.execQuery("ALTER TABLE UserWeight ADD COLUMN TimeUTC TEXT DEFAULT NULL;");
					this.execQuery("UPDATE Configuration SET Value = 2.22 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.22)
				{
					// Every row of TrainingStats is removed in this step; the table and its
					// columns stay.
					this.execQuery("DELETE FROM TrainingStats;");
					this.execQuery("UPDATE Configuration SET Value = 2.23 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.23)
				{
					this.execQuery("ALTER TABLE Training ADD COLUMN DeviceSN TEXT DEFAULT '';");
					this.execQuery("ALTER TABLE Training ADD COLUMN DeviceVE INTEGER DEFAULT 0;");
					this.execQuery("UPDATE Configuration SET Value = 2.24 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.24)
				{
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN InShadow INTEGER DEFAULT 0;");
					this.execQuery("UPDATE Configuration SET Value = 2.25 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.25)
				{
					this.execQuery("UPDATE Configuration SET Value = 2.26 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.26)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN AliasName TEXT;");
					this.execQuery("UPDATE Configuration SET Value = 2.27 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.27)
				{
					this.execQuery("UPDATE Configuration SET Value = 2.28 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.28)
				{
					this.execQuery("ALTER TABLE UserTrainingSettings ADD COLUMN RecoveryAfterTraining INTEGER;");
					this.execQuery("UPDATE Configuration SET Value = 2.29 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.29)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN GUID TEXT;");
					this.execQuery("UPDATE Configuration SET Value = 2.30 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.30)
				{
					this.execQuery("ALTER TABLE Tracks ADD COLUMN Country TEXT;");
					this.execQuery("ALTER TABLE Tracks ADD COLUMN MinGrade REAL;");
					this.execQuery("ALTER TABLE Tracks ADD COLUMN MaxGrade REAL;");
					this.execQuery("ALTER TABLE Tracks ADD COLUMN HeightDiff REAL;");
					this.execQuery("ALTER TABLE Tracks ADD COLUMN HeightDown REAL;");
					this.execQuery("ALTER TABLE Tracks ADD COLUMN HeightUp REAL;");
					this.execQuery("UPDATE Configuration SET Value = 2.31 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.31)
				{
					this.execQuery("ALTER TABLE Training ADD COLUMN GUID TEXT;");
					this.execQuery("UPDATE Configuration SET Value = 2.32 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.32)
				{
					this.execQuery("ALTER TABLE Training ADD COLUMN SyncVersion INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE User ADD COLUMN SyncVersion INTEGER DEFAULT 0;");
					this.execQuery("UPDATE Configuration SET Value = 2.33 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.33)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN LastSyncVersion INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE User ADD COLUMN SyncUser INTEGER DEFAULT 0;");
					this.execQuery("UPDATE Configuration SET Value = 2.34 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.34)
				{
					this.execQuery("UPDATE Configuration SET Value = 2.35 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.35)
				{
					// All the brake, stroke, power and SPM columns carry DEFAULT 0, so rows
					// written before this step read zero rather than NULL.
					this.execQuery("ALTER TABLE TrainingData ADD COLUMN BrakeLevel INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE Training ADD COLUMN Strokes INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN Strokes INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN BrakeLevel_Avg INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN BrakeLevel_Max INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN BrakeLevel_Min INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN AvPower_Avg REAL DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN AvPower_Max INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN AvPower_Min INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN MaxPower_Avg REAL DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN MaxPower_Max INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN MaxPower_Min INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN SPM_Avg REAL DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN SPM_Max INTEGER DEFAULT 0;");
					this.execQuery("ALTER TABLE TrainingStats ADD COLUMN SPM_Min INTEGER DEFAULT 0;");
					this.execQuery("UPDATE Configuration SET Value = 2.36 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.36)
				{
					this.execQuery("UPDATE Configuration SET Value = 2.37 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.37)
				{
					this.execQuery("ALTER TABLE UserTrainingSettings ADD COLUMN StartBrakeLevel INTEGER DEFAULT 1;");
					this.execQuery("UPDATE Configuration SET Value = 2.38 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.38)
				{
					// The old track index is emptied (execQuery is false when no row changed, so both
					// deletes run) and rebuilt with GUIDs once the GUID column is added.
					this.execQuery("DELETE FROM TrackLangStrings;");
					this.execQuery("DELETE FROM Tracks;");

					this.execQuery("ALTER TABLE Tracks ADD COLUMN GUID TEXT");
					this.execQuery("UPDATE Configuration SET Value = 2.39 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.39)
				{
					this.execQuery("UPDATE Configuration SET Value = 2.40 WHERE Name = 'VERSION'");
				}
				if (curver <= 2.40)
				{
					this.execQuery("ALTER TABLE User ADD COLUMN HeartRateDevice TEXT DEFAULT ''");
					this.execQuery("UPDATE Configuration SET Value = 2.41 WHERE Name = 'VERSION'");
					// Only this last step assigns curver. The log below therefore shows 2.41 after
					// any update, while a database already above 2.40 runs no step and logs its
					// stored version.
					curver = 2.41;
				}

				info = "    Version after Update: " + curver;
				this.writeLog(info, "");

				// Reset SQLite-Connection
				if (this.dbFilename != ":memory:")
				{
					// An in-memory database would be lost on Close, so its connection is kept as
					// it is. A file database is closed, sqlCon is set to null, and openDB reopens
					// it after the call to Module1.SleepEx(500, 1).
					if (this.sqlCon != null)
					{
						this.sqlCon.Close();
						this.sqlCon = null;
					}

					Module1.SleepEx(500, 1);
					this.openDB();
				}

				// Reloads the configuration so DatabaseConfig holds the VERSION row as rewritten
				// by the steps above.
				this.readDBConfiguration();
			}
		}

		/// <summary>
		/// Replaces DatabaseConfig with the rows of the Configuration table and writes each entry
		/// to the log. It does nothing when the connection is not open.
		/// </summary>
		private void readDBConfiguration()
		{
			if (this.sqlCon != null && this.sqlCon.State == System.Data.ConnectionState.Open)
			{
				// Clearing first keeps repeated calls, such as the two in updateDatabase, from
				// duplicating entries.
				this.DatabaseConfig.Clear();

				System.Data.SQLite.SQLiteCommand command = this.sqlCon.CreateCommand();
				command.CommandText = "SELECT ID,Name,type,Value FROM Configuration;";
				System.Data.SQLite.SQLiteDataReader reader = command.ExecuteReader();
				ConfigValue c;
				while (reader.Read())
				{
					try
					{
						c = new ConfigValue();
						if (!reader.IsDBNull(0)) { c.ID = reader.GetInt32(0); }
						if (!reader.IsDBNull(1)) { c.Name = reader.GetString(1); }
						if (!reader.IsDBNull(2)) { c.Type = reader.GetInt32(2); }
						// Value is read according to the row's Type. A row whose type matches none
						// of the three constants is still added, with its value fields left at
						// their defaults.
						if (!reader.IsDBNull(3))
						{
							if (c.Type == VALUETYPE_FLOAT)
							{
								c.FloatVal = reader.GetDouble(3);
							}
							else if (c.Type == VALUETYPE_INTEGER)
							{
								c.IntVal = reader.GetInt32(3);
							}
							else if (c.Type == VALUETYPE_TEXT)
							{
								c.TextVal = reader.GetString(3);
							}
						}

						// A row whose read throws never reaches this Add, because the empty catch
						// drops it and the loop moves on to the next row.
						this.DatabaseConfig.Add(c);
					}
					catch (Exception) { }
				}

				// The reader is closed before logging, so the log loop works only on the copied
				// list.
				reader.Close();

				int index = 0;
				ConfigValue val;
				while (index < this.DatabaseConfig.Count)
				{
					val = this.DatabaseConfig[index];
					// Each entry logs all three value fields, of which only the one matching its
					// Type was filled from the table.
					string info = "  " + val.ID + "|" + val.Name + "\t|" + val.Type + "|" + val.FloatVal + "|" + val.TextVal + "\t|" + val.IntVal;
					this.writeLog(info, "");
					index += 1;
				}
			}
		}

		/// <summary>
		/// Returns true when the database has fewer tables than TABLE_COUNT or a stored version
		/// below CURRENT_DB_VERSION. It expects sqlCon to be set and open and does not test this
		/// itself.
		/// </summary>
		private bool needUpdate()
		{
			SQLiteCommand command = this.sqlCon.CreateCommand();
			// Counts only tables, skipping the ones whose names start like SQLite's internal ones.
			command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE name not like 'sqlite_%' AND type = 'table';";
			var reader = command.ExecuteReader(System.Data.CommandBehavior.SingleRow);
			int tablecount = 0;
			if (reader.Read())
			{
				tablecount = Convert.ToInt32(reader.GetValue(0));
			}
			reader.Close();

			// With too few tables the version is not consulted at all.
			if (tablecount < TABLE_COUNT)
			{
				return true;
			}

			// The configuration is reloaded so version() sees the current VERSION row; for
			// example, a stored 2.38 below CURRENT_DB_VERSION returns true.
			this.readDBConfiguration();
			double version = this.version();

			if (version < CURRENT_DB_VERSION)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Loops on its thread, draining the queue in batches and running each batch in one
		/// transaction, until work is switched off. On exit it sets workerEnded.
		/// </summary>
		private void executeBackgroundWorker()
		{
			Stopwatch watch = new Stopwatch();
			watch.Start();

			QueueObject queueObject = null;

			// workerEnded stays false for the whole run and becomes true only when the loop exits.
			this.workerEnded = false;

			while (true)
			{
				// The loop exits only when canWork is false and the queue is empty, so jobs queued
				// before canWork drops are still worked off first.
				if (!this.canWork && this.queue.Count == 0)
				{
					this.workerEnded = true;
					break;
				}

				DateTime start = DateTime.Now;
				long tick_start = start.Ticks;
				bool restTime = false;

				if (this.sqlCon != null && this.sqlCon.State == System.Data.ConnectionState.Open)
				{
					try
					{
						List<QueueObject> jobList = new List<QueueObject>();
						// A batch holds at most 200 jobs.
						while (this.queue.Count > 0 && jobList.Count < 200)
						{
							queueObject = null;
							if (!this.queue.TryDequeue(out queueObject)) { break; }
							jobList.Add(queueObject);
							// A job with WantTX false is still added but ends the batch, so it is
							// always the last job of its transaction. For example, a queue holding
							// T, T, N, T gives a batch T, T, N and then a batch T.
							if (!queueObject.WantTX) { break; }
						}

						// When jobs are left over, the pause below shrinks to 50 ms so the backlog
						// is worked off quickly.
						restTime = this.queue.Count > 0;

						if (jobList.Count > 0)
						{
							try
							{
								// The mutex is held from BeginTransaction through Commit or
								// Rollback, and the finally block releases it even when the batch
								// fails.
								this.sqlConMutex.WaitOne();

								System.Data.SQLite.SQLiteTransaction tr = this.sqlCon.BeginTransaction();
								try
								{
									for (int index = 0; index < jobList.Count; index++)
									{
										// Every job of the batch runs on the shared transaction.
										// Afterwards the reference is cleared and the operation
										// set to qoNone to mark the job done; a job already at
										// qoNone only passes through these two steps.
										jobList[index].Transaction = tr;
										if (jobList[index].Operation == QueueObject.QueueOperation.qoDelete)
										{
											jobList[index].deleteObject();
										}
										else if (jobList[index].Operation == QueueObject.QueueOperation.qoInsert)
										{
											jobList[index].insert();
										}
										else if (jobList[index].Operation == QueueObject.QueueOperation.qoUpdate)
										{
											jobList[index].update();
										}
										else if (jobList[index].Operation == QueueObject.QueueOperation.qoQuery)
										{
											jobList[index].execute();
										}

										jobList[index].Transaction = null;
										jobList[index].Operation = QueueObject.QueueOperation.qoNone;
									}

									tr.Commit();
								}
								catch (Exception exc)
								{
									// An exception from any job rolls back the whole batch,
									// including jobs that had already succeeded. These jobs were
									// dequeued and are not put back; only the message is logged.
									tr.Rollback();
									this.writeLog("Error: " + exc.Message);
								}
							}
							finally
							{
								this.sqlConMutex.ReleaseMutex();
							}
						}
					}
					catch (Exception e)
					{
						string info = "Error: " + e.Message;
						this.writeLog(info, "");
					}
				}

				DateTime now = DateTime.Now;
				// A tick is 100 ns, so dividing by 10000 gives milliseconds.
				long diff_ms = (now.Ticks - tick_start) / 10000;
				// The loop is paced to about one pass per 500 ms. A batch taking 120 ms with an
				// empty queue sleeps 380 ms; with jobs left over, or after 500 ms or more, it
				// sleeps 50 ms.
				if (diff_ms < 500 && !restTime)
				{
					Thread.Sleep((int)(500 - diff_ms));
				}
				else
				{
					Thread.Sleep(50);
				}
			}
		}

		/// <summary>
		/// Copies one result row into training by column position, so the query feeding the reader
		/// must list its columns in exactly this order, 0 to 42. It returns false on any exception,
		/// leaving training with the fields read before the failure.
		/// </summary>
		private bool loadTraining(Training training, SQLiteDataReader reader)
		{
			try
			{
				// ID and ParentID are read without a NULL check, so a NULL in either throws and
				// the method returns false.
				training.ID = reader.GetInt32(0);
				if (!reader.IsDBNull(1)) { training.Name = reader.GetString(1); }
				training.ParentID = reader.GetInt32(2);
				if (!reader.IsDBNull(3))
				{
					// Convert.ToDateTime parses the stored text under the current culture's date
					// rules.
					DateTime date = Convert.ToDateTime(reader.GetString(3));
					training.setCreatedRaw(date);
				}
				if (!reader.IsDBNull(4)) { training.Distance = reader.GetDouble(4); }
				if (!reader.IsDBNull(5)) { training.Duration = reader.GetInt32(5); }
				if (!reader.IsDBNull(6)) { training.EnergyUse = reader.GetDouble(6); }
				if (!reader.IsDBNull(7)) { training.DeviceID = reader.GetInt32(7); }
				if (!reader.IsDBNull(8)) { training.CourseID = reader.GetString(8); }
				if (!reader.IsDBNull(9)) { training.CourseType = (Common.CourseType)reader.GetInt32(9); }
				if (!reader.IsDBNull(10))
				{
					// Only the value 1 gives true for this and the other flag columns; any other
					// non-NULL value gives false.
					bool withPWC = reader.GetInt32(10) == 1;
					training.WithPWC = withPWC;
				}
				if (!reader.IsDBNull(11)) { training.StepHeight = reader.GetInt32(11); }
				if (!reader.IsDBNull(12)) { training.StepWidth = reader.GetInt32(12); }
				if (!reader.IsDBNull(13)) { training.TargetPulse = reader.GetInt32(13); }
				if (!reader.IsDBNull(14)) { training.MaxPulse = reader.GetInt32(14); }
				if (!reader.IsDBNull(15)) { training.ResultMode = (Common.PWCResultMode)reader.GetInt32(15); }
				if (!reader.IsDBNull(16)) { training.PWCResult = reader.GetDouble(16); }
				if (!reader.IsDBNull(17)) { training.UserWeight = reader.GetDouble(17); }
				// The age is read as a double and truncated, so 34.9 becomes 34.
				if (!reader.IsDBNull(18)) { training.UserAge = (int)reader.GetDouble(18); }
				if (!reader.IsDBNull(19))
				{
					bool hasRecovery = reader.GetInt32(19) == 1;
					training.HasRecoveryValues = hasRecovery;
				}
				if (!reader.IsDBNull(20)) { training.RecoveryStart = reader.GetInt32(20); }
				if (!reader.IsDBNull(21)) { training.RecoveryEnd = reader.GetInt32(21); }
				if (!reader.IsDBNull(22)) { training.RecoveryDiff = reader.GetInt32(22); }
				if (!reader.IsDBNull(23)) { training.RecoveryNote = reader.GetDouble(23); }

				if (!reader.IsDBNull(24))
				{
					// This flag is read through GetDouble and cast, so a stored 1.0 counts as true
					// as well.
					bool realisticCalculation = (int)reader.GetDouble(24) == 1;
					training.RealisticCalculation = realisticCalculation;
				}
				if (!reader.IsDBNull(25)) { training.PowerFactor = reader.GetInt32(25); }

				if (!reader.IsDBNull(26))
				{
					bool useGeoCoord = reader.GetInt32(26) == 1;
					training.UseGeoCoord = useGeoCoord;
				}

				if (!reader.IsDBNull(27)) { training.GearSet = (Common.GearSet)reader.GetInt32(27); }

				if (!reader.IsDBNull(28))
				{
					bool useAuto = reader.GetInt32(28) == 1;
					training.UseAutoPower = useAuto;
				}

				if (!reader.IsDBNull(29)) { training.RaceDatabaseID = reader.GetInt64(29); }

				if (!reader.IsDBNull(30)) { training.StartPosition = reader.GetDouble(30); }
				if (!reader.IsDBNull(31)) { training.TargetPosition = reader.GetDouble(31); }

				if (!reader.IsDBNull(32))
				{
					bool withIPN = reader.GetInt32(32) == 1;
					training.WithIPN = withIPN;
				}

				if (!reader.IsDBNull(33))
				{
					training.SoftwareVersion = reader.GetInt32(33);
				}

				if (!reader.IsDBNull(34))
				{
					bool uploaded = reader.GetInt32(34) == 1;
					training.UploadedToKettFit = uploaded;
				}

				if (!reader.IsDBNull(35))
				{
					training.DeviceKI = reader.GetString(35);
				}
				if (!reader.IsDBNull(36))
				{
					training.DeviceCA = reader.GetString(36);
				}

				// A stored CreatedUTC is parsed as it stands. Otherwise it is derived from Created
				// with ToUniversalTime, which treats a time whose Kind is not UTC as local; on a
				// machine at UTC+1, a Created of 10:00 gives 09:00.
				if (!reader.IsDBNull(37))
				{
					DateTime utc = Convert.ToDateTime(reader.GetString(37));
					training.setCreatedUTCRaw(utc);
				}
				else
				{
					DateTime local = training.Created;
					DateTime utc = local.ToUniversalTime();
					training.setCreatedUTCRaw(utc);
				}

				if (!reader.IsDBNull(38)) { training.DeviceSN = reader.GetString(38); }
				if (!reader.IsDBNull(39)) { training.DeviceVE = reader.GetInt32(39); }
				if (!reader.IsDBNull(40)) { training.GUID = reader.GetString(40); }
				if (!reader.IsDBNull(41)) { training.SyncVersion = reader.GetInt64(41); }
				if (!reader.IsDBNull(42)) { training.Strokes = reader.GetInt32(42); }
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}
	}
}
