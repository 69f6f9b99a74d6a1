using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using GARVATRO.Database;
using Xunit;

namespace Tests
{
	/// <summary>The database files of the database tests: one temp folder, the shared DB.Instance opened on a file of it.</summary>
	internal static class TestDb
	{
		public static readonly string Dir = Directory.CreateTempSubdirectory("dbtests").FullName;

		static TestDb()
		{
			AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Dir, true); } catch (Exception) { } };
		}

		/// <summary>DB.Instance, opened on the shared test file (switched back to it if another test opened another file).</summary>
		public static DB Shared() => On(Path.Combine(Dir, "shared.db"));

		/// <summary>DB.Instance, opened on the given file (created with the whole schema when new).</summary>
		public static DB On(string file)
		{
			DB db = DB.Instance;
			if (db.DatabaseFilename != file || !db.isOpen())
			{
				db.closeDB();
				db.DatabaseFilename = file;
				db.openDB();
			}
			return db;
		}

		public static string NewFile(string name) => Path.Combine(Dir, name + "-" + Guid.NewGuid().ToString("N") + ".db");

		/// <summary>Runs a statement or a scalar query on the file beside the library's connection.</summary>
		public static object Scalar(string file, string sql, params object[] values)
		{
			using (var con = new SQLiteConnection("Data Source=" + file))
			{
				con.Open();
				using (var cmd = con.CreateCommand())
				{
					cmd.CommandText = sql;
					for (int i = 0; i < values.Length; i++)
						cmd.Parameters.AddWithValue("p" + i, values[i]);
					return cmd.ExecuteScalar();
				}
			}
		}

		public static List<string> Columns(string file, string table)
		{
			var list = new List<string>();
			using (var con = new SQLiteConnection("Data Source=" + file))
			{
				con.Open();
				using (var cmd = con.CreateCommand())
				{
					cmd.CommandText = "PRAGMA table_info(" + table + ")";
					using (var r = cmd.ExecuteReader())
						while (r.Read())
							list.Add(r.GetString(1));
				}
			}
			return list;
		}

		/// <summary>A mark queued behind the jobs of a test: the worker reaches it after them.</summary>
		private sealed class QueueMark : TrainingData
		{
			public readonly System.Threading.ManualResetEventSlim Reached = new System.Threading.ManualResetEventSlim();
			public QueueMark(DB db) : base(db) { }
			public override void insert() { Reached.Set(); }
		}

		/// <summary>Waits (a few seconds at most) until the background worker has run and committed the jobs queued so far.</summary>
		public static void WaitQueue(DB db)
		{
			var mark = new QueueMark(db);
			db.addTrainingData(mark);
			Assert.True(mark.Reached.Wait(TimeSpan.FromSeconds(5)));
			// the worker holds the connection until its batch is committed
			db.ConnectionMutex.WaitOne();
			db.ConnectionMutex.ReleaseMutex();
		}
	}

	public class DatabaseTests
	{
		[Fact]
		public void OpenNewFileCreatesSchemaThenReopens()
		{
			string file = TestDb.NewFile("open");
			DB db = TestDb.On(file);
			Assert.Equal(file, db.DatabaseFilename);
			Assert.True(db.isOpen());
			Assert.True(db.isDBNew());
			Assert.Equal(2.41, db.version());
			Assert.Equal(21L, TestDb.Scalar(file, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'"));
			Assert.Equal(13L, TestDb.Scalar(file, "SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND name NOT LIKE 'sqlite_%'"));
			db.closeDB();
			Assert.False(db.isOpen());

			// a second object on the existing file: not new, same version, released by Dispose
			using (DB again = new DB())
			{
				again.DatabaseFilename = file;
				again.openDB();
				Assert.True(again.isOpen());
				Assert.False(again.isDBNew());
				Assert.Equal(2.41, again.version());
				again.Dispose();
				Assert.False(again.isOpen());
			}
		}

		[Fact]
		public void OlderDatabaseIsUpgraded()
		{
			// a database of version 2.15: the columns the later steps add are not there yet
			string file = TestDb.NewFile("old");
			using (DB make = new DB())
			{
				make.DatabaseFilename = file;
				make.openDB();
			}
			string[] later = { "User.KettFitUsername", "User.KettFitPassword", "User.ExternalKey", "User.AliasName", "User.GUID",
				"User.SyncVersion", "User.LastSyncVersion", "User.SyncUser", "User.HeartRateDevice", "Training.UploadedToKettFit",
				"Training.DeviceKI", "Training.DeviceCA", "Training.CreatedUTC", "Training.DeviceSN", "Training.DeviceVE", "Training.GUID",
				"Training.SyncVersion", "Training.Strokes", "TrainingData.InShadow", "TrainingData.BrakeLevel",
				"UserTrainingSettings.RecoveryAfterTraining", "UserTrainingSettings.StartBrakeLevel", "Tracks.GUID" };
			TestDb.Scalar(file, "DROP INDEX Tracks_GUID");
			foreach (string tc in later)
				TestDb.Scalar(file, "ALTER TABLE " + tc.Replace(".", " DROP COLUMN "));
			TestDb.Scalar(file, "UPDATE Configuration SET Value = 2.15 WHERE Name = 'VERSION'");
			TestDb.Scalar(file, "INSERT INTO User (PID, Name, FirstName) VALUES (-1, 'Old', 'Otto')");
			TestDb.Scalar(file, "INSERT INTO Tracks (CourseID, Name) VALUES (7, 'Old track')");	// an old index entry, no language strings

			DB db = TestDb.On(file);
			Assert.Equal(2.41, db.version());
			Assert.Equal(0L, TestDb.Scalar(file, "SELECT COUNT(*) FROM Tracks"));	// the old track index is emptied, to be rebuilt with GUIDs
			foreach (string tc in later)
				Assert.Contains(tc.Split('.')[1], TestDb.Columns(file, tc.Split('.')[0]));

			// the old user got a GUID; users can be stored and read back with the added columns
			User old = db.getAllUsers().Find(u => u.Name == "Old");
			Assert.False(string.IsNullOrEmpty(old.GUID));
			User user = new User(db);
			user.KettFitUsername = "kf";
			user.create("New", db.getRoot());
			User read = new User(db);
			db.getUser(user.ID, read);
			Assert.Equal("New", read.Name);
			Assert.Equal("kf", read.KettFitUsername);
			Training t = new Training(db);
			t.UploadedToKettFit = true;
			t.create("T", user);
			Assert.True(db.getUserTrainings(user.ID).Single().UploadedToKettFit);
		}

		[Fact]
		public void DisposeRightAfterConstructionStopsTheWorker()
		{
			// a stop asked for before the worker thread has begun must still end it
			var run = System.Threading.Tasks.Task.Run(() => { for (int i = 0; i < 5; i++) new DB().Dispose(); });
			Assert.True(run.Wait(TimeSpan.FromSeconds(10)));
		}

		[Fact]
		public void KillInstanceClosesTheSharedDatabase()
		{
			DB db = TestDb.On(TestDb.NewFile("kill"));
			try
			{
				DB.killInstance();
				Assert.False(db.isOpen());
				// no fresh instance is built once shutdown has begun
				Assert.Same(db, DB.Instance);
			}
			finally
			{
				// let the next tests build a fresh shared instance
				typeof(DB).GetField("killed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
				typeof(DB).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			}
		}

		[Fact]
		public unsafe void NewDBRefusedWithoutLicence()
		{
			FieldInfo field = typeof(PELLERIX.Binary.Common).GetField("protection", BindingFlags.NonPublic | BindingFlags.Static);
			try
			{
				field.SetValue(null, System.Reflection.Pointer.Box((void*)null, field.FieldType));
				Assert.False(Common.Initialized);
				Exception e = Assert.Throws<Exception>(() => new DB());
				Assert.Equal("NOT INITIALIZED!", e.Message);
			}
			finally
			{
				BehindLicence.Enter();
			}
		}
	}
}
