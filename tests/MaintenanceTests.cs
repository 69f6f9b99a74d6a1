using System;
using System.IO;
using System.Linq;
using GARVATRO.Database;
using Xunit;

namespace Tests
{
	/// <summary>Training statistics, backup and repair of the database file.</summary>
	public class MaintenanceTests
	{
		/// <summary>A user with one training of 600 s and four points; power 0 and pulse 0 are idle samples.</summary>
		static Training MakeTraining(DB db, User u, string name)
		{
			Training t = new Training(db);
			t.create(name, u);
			t.Duration = 600; t.Distance = 3.25; t.EnergyUse = 90; t.Strokes = 40;
			db.updateTraining(t);
			// Expected figures: power 100, 200, 300 average 200 once 0 is dropped; speed keeps 0
			// and averages 15; grade averages (−2 + 0 + 2 + 4) / 4 = 1.
			double[] power = { 0, 100, 200, 300 }, speed = { 0, 10, 20, 30 }, pulse = { 0, 110, 120, 130 }, grade = { -2, 0, 2, 4 };
			for (int i = 0; i < 4; i++)
				t.addPoint(new TrainingData(db) { PointInTime = i, Power = power[i], Speed = speed[i], Pulse = pulse[i], Grade = grade[i], Gear = i, BrakeLevel = 3 + i % 2 });
			TestDb.WaitQueue(db);
			return t;
		}

		static TrainingStats Stats(DB db, int id)
		{
			Training t = new Training(db);
			t.getTraining(id);
			return t.Statistics;
		}

		[Fact]
		public void StatisticsFromChosenPoints()
		{
			DB db = TestDb.On(TestDb.NewFile("stats"));
			User u = new User(db);
			u.create("Stat", db.getRoot());
			Training t = MakeTraining(db, u, "one");

			// No figures exist until the training has been indexed.
			Assert.False(Stats(db, t.ID).Valid);
			db.indexTraining(t.ID);
			TestDb.WaitQueue(db);
			TrainingStats s = Stats(db, t.ID);
			Assert.Equal((t.ID, 600, 3.25, 90.0, 40), (s.PID, s.Duration, s.Distance, s.EnergyUse, s.Strokes));
			// zero power, pulse and gear are left out; speed and grade keep their zeros
			Assert.Equal((200.0, 100.0, 300.0), (s.Power_Avg, s.Power_Min, s.Power_Max));
			Assert.Equal((120.0, 110.0, 130.0), (s.Pulse_Avg, s.Pulse_Min, s.Pulse_Max));
			Assert.Equal((15.0, 0.0, 30.0), (s.Speed_Avg, s.Speed_Min, s.Speed_Max));
			Assert.Equal((1.0, -2.0, 4.0), (s.Grade_Avg, s.Grade_Min, s.Grade_Max));
			Assert.Equal((2.0, 1.0, 3.0), (s.Gear_Avg, s.Gear_Min, s.Gear_Max));
			Assert.Equal((4, 3, 4), (s.BrakeLevel_Avg, s.BrakeLevel_Min, s.BrakeLevel_Max));

			// calculateStatistics indexes what has no figures yet or whose duration changed, and drops figures of deleted trainings
			Training two = MakeTraining(db, u, "two");
			Training gone = MakeTraining(db, u, "gone");
			db.indexTraining(gone.ID);
			TestDb.WaitQueue(db);
			// The training is deleted after indexing, so it has figures that calculateStatistics
			// must drop; two rows remain, for t and two.
			db.deleteTraining(gone);
			// The changed duration makes calculateStatistics index t again.
			t.Duration = 900;
			db.updateTraining(t);
			TestDb.WaitQueue(db);
			db.calculateStatistics();
			TestDb.WaitQueue(db);
			Assert.Equal(900, Stats(db, t.ID).Duration);
			Assert.Equal(200.0, Stats(db, two.ID).Power_Avg);
			Assert.Equal(2L, TestDb.Scalar(db.DatabaseFilename, "SELECT COUNT(*) FROM TrainingStats"));

			Assert.True(db.clearTrainingStats());
			Assert.False(Stats(db, t.ID).Valid);
			// With nothing left to clear, the call returns false.
			Assert.False(db.clearTrainingStats());
		}

		[Fact]
		public void BackupOpensWithTheSameContent()
		{
			string file = TestDb.NewFile("backup");
			DB db = TestDb.On(file);
			User u = new User(db);
			u.create("Saved", db.getRoot());
			MakeTraining(db, u, "kept");
			string copy = Path.Combine(TestDb.Dir, "copy-" + Guid.NewGuid().ToString("N") + ".db");
			db.createBackup(copy);

			db = TestDb.On(copy);
			User got = Assert.Single(db.getAllUsers());
			Assert.Equal((u.GUID, "Saved"), (got.GUID, got.Name));
			Training t = Assert.Single(got.Trainings);
			Assert.Equal(("kept", 600, 4), (t.Name, t.Duration, t.getPoints().Count));
		}

		[Fact]
		public void RepairKeepsUsersAndTrainingsAtTheSameFile()
		{
			string dir = Directory.CreateTempSubdirectory("repair").FullName;
			string file = Path.Combine(dir, "users.db");
			DB db = TestDb.On(file);
			User a = new User(db);
			a.create("Anna", db.getRoot());
			User b = new User(db);
			b.create("Ben", db.getRoot());
			b.TrainingSettings = new UserTrainingSettings { MaxPulseSoundFile = "" };
			b.updateTrainingSettings();
			Training ta = MakeTraining(db, a, "ride");
			ta.addCoolDown(new TrainingCoolDown { Start = 1, End = 2, Title = "cd" });
			MakeTraining(db, b, "run");
			db.addUserWeight(b.ID, 80);

			Assert.True(db.repairDatabase());
			Assert.Equal(file, db.DatabaseFilename);
			Assert.True(db.isOpen());
			Assert.False(File.Exists(Path.Combine(dir, "NewElnerioUsers.db")));
			// the file as it was before the repair is kept beside it
			Assert.Single(Directory.GetFiles(dir, "*_ElnerioUsers.db"));

			Assert.Equal(new[] { "Anna", "Ben" }, db.getAllUsers().Select(x => x.Name).OrderBy(n => n));
			User got = db.getAllUsers().Single(x => x.Name == "Anna");
			Assert.Equal(a.GUID, got.GUID);
			Training t = Assert.Single(got.Trainings);
			Assert.Equal(("ride", ta.GUID, 4, 1), (t.Name, t.GUID, t.getPoints().Count, t.getCoolDownValues().Count));
			Assert.Equal(80.0, Assert.Single(db.getUserWeights(b.ID)).Weight);
			// the repaired database goes on storing
			User c = new User(db);
			// New IDs continue past the copied rows, so none is reused.
			Assert.True(c.create("Cleo", db.getRoot()) > b.ID);
		}

		[Fact]
		public void RepairFailingOnATableKeepsTheOriginal()
		{
			string dir = Directory.CreateTempSubdirectory("repairfail").FullName;
			string file = Path.Combine(dir, "users.db");
			DB db = TestDb.On(file);
			User a = new User(db);
			a.create("Anna", db.getRoot());
			// a table the repair copies by its column list lacks one of the columns
			db.closeDB();
			TestDb.Scalar(file, "ALTER TABLE UserGroup DROP COLUMN PID");
			db.openDB();

			Assert.False(db.repairDatabase());
			// A fresh DB on the same file still holds the user, so the failed repair left the file
			// in place.
			Assert.Equal("Anna", Assert.Single(TestDb.On(file).getAllUsers()).Name);
		}
	}
}
