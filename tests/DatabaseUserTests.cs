using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GARVATRO.Database;
using Xunit;

namespace Tests
{
	/// <summary>Users, groups and what is stored per user and per training, through DB.Instance and the entity classes.</summary>
	public class DatabaseUserTests
	{
		/// <summary>
		/// Every helper user gets a first name and is placed under the root unless a parent is
		/// given.
		/// </summary>
		private static User NewUser(DB db, string name, UserGroup parent = null)
		{
			User u = new User(db);
			u.FirstName = "Test";
			u.create(name, parent ?? db.getRoot());
			Assert.True(u.Valid);
			return u;
		}

		private static Training NewTraining(DB db, User user, string name)
		{
			Training t = new Training(db);
			t.create(name, user);
			Assert.True(t.Valid);
			return t;
		}

		[Fact]
		public void UserGroups()
		{
			DB db = TestDb.Shared();
			UserGroup root = db.getRoot();
			// Root and import root have the fixed IDs -1 and -2.
			Assert.Equal(-1, root.ID);
			Assert.Equal("Benutzer", root.Name);
			Assert.Equal(-2, db.getImportRoot().ID);
			Assert.Equal(DB.LABEL_IMPORTED_USERS, db.getImportRoot().Name);

			UserGroup club = new UserGroup(db);
			club.create("Club", root);
			UserGroup team = new UserGroup(db);
			team.create("Team", club);
			Assert.Contains(root.SubGroups, g => g.ID == club.ID);
			Assert.Equal(-2, root.SubGroups[0].ID);   // the import group leads the root's list
			Assert.Equal(new[] { team.ID }, club.SubGroups.Select(g => g.ID));
			Assert.Equal("Club", team.Parent.Name);

			team.Name = "Team A";
			team.update();
			UserGroup read = new UserGroup(db);
			read.getUserGroup(team.ID);
			Assert.Equal("Team A", read.Name);
			Assert.Equal(club.ID, read.ParentID);

			// deleting a group moves its users and subgroups to the top level
			User member = NewUser(db, "Member", team);
			Assert.Equal(new[] { member.ID }, team.Users.Select(u => u.ID));
			club.deleteGroup();
			Assert.False(club.Valid);
			// Deleting club does not update the team object in memory, so team is read again.
			team.getUserGroup(team.ID);
			Assert.Equal(-1, team.ParentID);
			team.deleteGroup();
			Assert.Equal(-1, db.getAllUsers().Single(u => u.ID == member.ID).ParentID);
			// read is reloaded by its own ID; since the group is gone, it becomes invalid.
			read.getUserGroup(read.ID);
			Assert.False(read.Valid);
		}

		[Fact]
		public void Users()
		{
			DB db = TestDb.Shared();
			// The shared file already holds users from other tests, so counts are taken relative
			// to before.
			int before = db.getUserCount();
			User anna = NewUser(db, "Anna-Maria Öz");
			User anna2 = NewUser(db, "Anna Maria Öz");
			// folder names keep ASCII letters and digits, made unique (ignoring case) with a number
			Assert.Equal("AnnaMariaz", anna.FolderName);
			// Both names reduce to AnnaMariaz: hyphen, space and Ö are dropped. The second one
			// gets 1.
			Assert.Equal("AnnaMariaz1", anna2.FolderName);
			Assert.Equal(before + 2, db.getUserCount());
			Assert.Equal(db.getUserCount(), db.getAllUsers().Count);
			Assert.Contains(db.getUsers(-1), u => u.ID == anna.ID);

			anna.City = "Bonn";
			anna.Weight = 61.5;
			anna.RouteUnit = Common.RouteUnit.ruMeilen;
			anna.HeartRateDevice = "HRM";
			anna.update();
			User byId = new User(db);
			db.getUser(anna.ID, byId);
			Assert.Equal("Bonn", byId.City);
			Assert.Equal(61.5, byId.Weight);
			Assert.Equal(Common.RouteUnit.ruMeilen, byId.RouteUnit);
			Assert.Equal("HRM", byId.HeartRateDevice);
			User byGuid = new User(db);
			db.getUser(anna.GUID, byGuid);
			Assert.Equal(anna.ID, byGuid.ID);

			// a user whose GUID is already stored is not stored twice
			User copy = new User(anna, db);
			db.newUser(copy);
			Assert.Equal(-1, copy.ID);
			Assert.Equal(before + 2, db.getUserCount());

			anna2.deleteUser();
			Assert.False(anna2.Valid);
			Assert.Equal(before + 1, db.getUserCount());
		}

		[Fact]
		public void PasswordsAndExternalKey()
		{
			DB db = TestDb.Shared();
			User u = NewUser(db, "Pass");
			Assert.True(u.emptyPassword());
			Assert.True(u.comparePassword(""));
			u.setPassword("geheim");
			u.update();
			User read = new User(db);
			db.getUser(u.ID, read);
			Assert.False(read.emptyPassword());
			Assert.True(read.comparePassword("geheim"));
			// The comparison is case-sensitive.
			Assert.False(read.comparePassword("Geheim"));
			read.setPassword("");
			// The cleared password is only checked in memory; it is not stored.
			Assert.True(read.emptyPassword() && read.comparePassword(""));

			// A fresh key cannot collide with one that other tests left in the shared file.
			string key = Guid.NewGuid().ToString();
			Assert.False(db.IsExternalKeyInUse(key));
			u.ExternalKey = key;
			u.update();
			Assert.True(db.IsExternalKeyInUse(key));
			db.clearExternalKey(key);
			Assert.False(db.IsExternalKeyInUse(key));
		}

		[Fact]
		public void UnitHelpers()
		{
			DB db = TestDb.Shared();
			User u = NewUser(db, "Units");
			// With the default units, values pass through unchanged.
			Assert.Equal(10, u.getDistance(10));
			Assert.Equal(30, u.getSpeed(30, false));
			Assert.Equal(1000, u.getEnergy(1000));
			u.RouteUnit = Common.RouteUnit.ruMeilen;
			u.SpeedUnit = Common.SpeedUnit.suMinutePerRoute;
			u.EnergyUnit = Common.EnergyUnit.euKCal;
			// 10 km is 6.21 miles and 30 km/h is 18.63 mph; per-distance speed is 60 / 18.63
			// minutes or 3600 / 18.63 seconds per mile. 1000 × 0.2388 gives 238.8 kcal.
			Assert.Equal(6.21, u.getDistance(10), 6);
			Assert.Equal(18.63, u.getSpeed(30, true), 6);
			Assert.Equal(60 / 18.63, u.getSpeed(30, false), 6);
			u.SpeedUnit = Common.SpeedUnit.suSecondsPerRoute;
			Assert.Equal(3600 / 18.63, u.getSpeed(30, false), 6);
			Assert.Equal(238.8, u.getEnergy(1000), 6);

			u.Birthday = DateTime.Now.Date.AddYears(-40).AddDays(1);   // 40 tomorrow
			Assert.Equal(39, u.Age);
			// 220 - 39 = 181.
			Assert.Equal(181, u.MaxPulse);
			Assert.Equal(181, u.UsedMaxPulse);
			u.CustomMaxPulse = 175;
			Assert.Equal(175, u.UsedMaxPulse);
			u.Birthday = DateTime.Now.AddYears(-3);
			Assert.Equal(-1, u.MaxPulse);   // no formula for small children
			u.Weight = 80;
			u.Height = 200;
			// 80 / 2.0² = 20, so the height is taken in centimetres. A weight of 0 gives a BMI of
			// 0.
			Assert.Equal(20, u.BMI, 6);
			u.Weight = 0;
			Assert.Equal(0, u.BMI);

			Training t = new Training(db);
			t.CourseID = "4711";
			t.create("Course", u);
			NewTraining(db, u, "Other");
			// The CourseID is stored as text but counted by the number 4711.
			Assert.Equal(1, u.getTrainingCount(4711));
			Assert.Equal(0, u.getTrainingCount(4712));
		}

		[Fact]
		public void ScreenLayout()
		{
			DB db = TestDb.Shared();
			User u = NewUser(db, "Views");
			var mode = (Common.ViewMode)2;
			var views = new List<UserView>
			{
				new UserView { ViewMode = mode, ElementType = (Common.ElementType)3, LineHeight = 1.5, LineNum = 1, ColNum = 0, ColWidth = 0.25, Visible = false },
				new UserView { ViewMode = mode, ElementType = (Common.ElementType)4, LineHeight = 1, LineNum = 0, ColNum = 1, ColWidth = 0.5 },
			};
			u.setUserView(mode, views);
			// Each view mode is stored on its own, so clearing mode 2 later leaves mode 1's single
			// entry in place.
			u.setUserView((Common.ViewMode)1, views.Take(1).ToList());
			List<UserView> read = u.getUserView(mode);
			// ordered by line, then column
			Assert.Equal(new[] { 4, 3 }, read.Select(v => (int)v.ElementType));
			// The second view never set Visible and reads back as visible.
			Assert.True(read[0].Visible);
			Assert.False(read[1].Visible);
			Assert.Equal(0.25, read[1].ColWidth);
			Assert.Equal(1.5, read[1].LineHeight);
			u.setUserView(mode, new List<UserView>());
			Assert.Empty(u.getUserView(mode));
			Assert.Single(u.getUserView((Common.ViewMode)1));

			u.setUserStatusView(new List<UserStatusView> { new UserStatusView(0, (Common.ValueKey)5, true), new UserStatusView(1, (Common.ValueKey)7, false) });
			List<UserStatusView> status = u.getUserStatusView();
			Assert.Equal(new[] { 5, 7 }, status.Select(s => (int)s.ElementType));
			Assert.Equal(new[] { true, false }, status.Select(s => s.Visible));
			Assert.Equal(1, status[1].Position);
		}

		[Fact]
		public void TrainingSettings()
		{
			DB db = TestDb.Shared();
			User u = NewUser(db, "Settings");
			u.loadTrainingSettings();
			Assert.Null(u.TrainingSettings);
			u.TrainingSettings = new UserTrainingSettings { MaxPulseOn = true, MaxPulseValue = 170, TargetDistance = 12.5, StartBrakeLevel = 4, RecoveryAfterTraining = true, StartSpeed = 7.5 };
			u.updateTrainingSettings();
			User read = new User(db);
			db.getUser(u.ID, read);
			read.loadTrainingSettings();
			UserTrainingSettings s = read.TrainingSettings;
			Assert.True(s.Valid);
			Assert.True(s.MaxPulseOn && s.RecoveryAfterTraining);
			// Setting a target distance does not switch TargetDistanceOn on.
			Assert.False(s.TargetDistanceOn);
			Assert.Equal(170, s.MaxPulseValue);
			Assert.Equal(12.5, s.TargetDistance);
			Assert.Equal(4, s.StartBrakeLevel);
			Assert.Equal(7.5, s.StartSpeed);
			// An unset sound file reads back as "", not null.
			Assert.Equal("", s.MaxPulseSoundFile);

			// a stored row is updated in place
			s.MaxPulseValue = 160;
			s.MaxPulseSoundFile = "beep.wav";
			// Updating through another object that holds the same user changes the stored row; u
			// then reloads it.
			read.updateTrainingSettings();
			u.loadTrainingSettings();
			Assert.Equal(s.ID, u.TrainingSettings.ID);
			Assert.Equal(160, u.TrainingSettings.MaxPulseValue);
			Assert.Equal("beep.wav", u.TrainingSettings.MaxPulseSoundFile);

			// no settings: the stored row is removed
			u.TrainingSettings = null;
			u.updateTrainingSettings();
			read.loadTrainingSettings();
			Assert.Null(read.TrainingSettings);
		}

		[Fact]
		public void HeartRateZones()
		{
			DB db = TestDb.Shared();
			User u = NewUser(db, "Zones");
			// Zones are added from 5 down to 1 to show that they are read back sorted by Number.
			for (int i = 5; i >= 1; i--)
				u.Zones.Add(new UserZone { Number = i, Name = "Z" + i, Show = i != 3, Color = 0xFF000000u | (uint)i, Minimum = 50 + 10 * i, Maximum = 60 + 10 * i });
			u.updateZones();
			User read = new User(db);
			db.getUser(u.ID, read);
			read.loadZones();
			Assert.Equal(new[] { 1, 2, 3, 4, 5 }, read.Zones.Select(z => z.Number));
			Assert.Equal(0xFF000002u, read.Zones[1].Color);
			Assert.False(read.Zones[2].Show);
			// Zone 5 has a minimum of 50 + 10 × 5 = 100.
			Assert.Equal(100, read.Zones[4].Minimum);
			Assert.Equal("Z5", read.Zones[4].Name);

			// only a full set of five zones is stored: any other count clears the stored zones
			read.Zones.RemoveAt(0);
			read.updateZones();
			u.loadZones();
			Assert.Empty(u.Zones);
		}

		[Fact]
		public void Weights()
		{
			DB db = TestDb.Shared();
			User u = NewUser(db, "Weights");
			// with no weight the last one is taken as 30 days ago
			Assert.InRange(DateTime.Now - u.getLastUserWeight(), TimeSpan.FromDays(30) - TimeSpan.FromMinutes(1), TimeSpan.FromDays(30) + TimeSpan.FromMinutes(1));
			DateTime utc = new DateTime(2024, 3, 1, 7, 30, 15, DateTimeKind.Utc);
			db.addUserWeight(u.ID, utc, 72.4);
			u.addUserWeight(71.8);
			List<UserWeight> w = u.UserWeights;
			// The weight taken now is listed after the one from 2024.
			Assert.Equal(new[] { 72.4, 71.8 }, w.Select(x => x.Weight));
			Assert.Equal(utc, w[0].TimeUTC);
			Assert.Equal(utc.ToLocalTime(), w[0].Time);
			Assert.InRange(DateTime.Now - db.getLastWeight(u.ID), TimeSpan.Zero, TimeSpan.FromMinutes(1));
			db.deleteUserWeight(w[1].ID);
			Assert.Equal(new[] { w[0].ID }, db.getUserWeights(u.ID).Select(x => x.ID));
		}

		[Fact]
		public void Trainings()
		{
			DB db = TestDb.Shared();
			User u = NewUser(db, "Trainer");
			Training a = NewTraining(db, u, "B-first");
			Training b = NewTraining(db, u, "A-second");
			// Without an ordering, trainings come in creation order; by Name, "A-second" comes
			// first.
			Assert.Equal(new[] { a.ID, b.ID }, db.getUserTrainings(u.ID).Select(t => t.ID));
			Assert.Equal(new[] { b.ID, a.ID }, db.getUserTrainings(u.ID, "Name").Select(t => t.ID));
			Assert.Equal(new[] { b.ID, a.ID }, u.getTrainingData("Name").Select(t => t.ID));
			// an ordering that is not a plain column list is ignored
			Assert.Equal(new[] { a.ID, b.ID }, db.getUserTrainings(u.ID, "Name; DELETE FROM Training").Select(t => t.ID));

			a.Distance = 12.5;
			a.Duration = 3600;
			a.CourseType = Common.CourseType.ctHeightProfile;
			a.RaceDatabaseID = 123456789012;
			a.UploadedToKettFit = true;
			a.Strokes = 99;
			db.updateTraining(a);
			// updateTraining is queued for the worker, so the queue must be done before reading
			// back.
			TestDb.WaitQueue(db);
			Training read = new Training(db);
			db.getTraining(a.ID, read);
			Assert.Equal(12.5, read.Distance);
			Assert.Equal(3600, read.Duration);
			Assert.Equal(Common.CourseType.ctHeightProfile, read.CourseType);
			// 123456789012 is above the int range and must come back intact.
			Assert.Equal(123456789012, read.RaceDatabaseID);
			Assert.True(read.UploadedToKettFit);
			Assert.Equal(99, read.Strokes);
			Assert.Equal(a.GUID, read.GUID);
			// Compared to the second, because the "s" format drops fractions.
			Assert.Equal(a.Created.ToString("s"), read.Created.ToString("s"));
			Assert.Equal(a.ID, db.getTrainingByGUID(a.GUID).ID);
			Assert.Null(db.getTrainingByGUID(Guid.NewGuid().ToString()));

			db.deleteTraining(b);
			read.getTraining(b.ID);
			Assert.False(read.Valid);
			Assert.Single(u.Trainings);
		}

		[Fact]
		public void TrainingDataPoints()
		{
			DB db = TestDb.Shared();
			User u = NewUser(db, "Points");
			Training t = NewTraining(db, u, "Ride");
			for (int i = 1; i <= 3; i++)
				t.addPoint(new TrainingData(db) { PointInTime = i, Distance = i * 0.01, Power = 100 + i, Pulse = 120, Gear = i, Height = 200.5, BrakeLevel = 2, InShadow = i == 2, WithRPMArea = true, RPMAreaMin = 60, RPMAreaMax = 90 });
			TestDb.WaitQueue(db);
			List<TrainingData> points = t.getPoints();
			Assert.Equal(new[] { 101.0, 102.0, 103.0 }, points.Select(p => p.Power));
			Assert.Equal(new[] { false, true, false }, points.Select(p => p.InShadow));
			Assert.Equal(90, points[0].RPMAreaMax);
			Assert.Equal(200.5, points[2].Height);

			points[1].Power = 250;
			t.updatePoint(points[1]);
			db.deleteTrainingData(points[0]);
			TestDb.WaitQueue(db);
			List<TrainingData> after = db.getTrainingData(t.ID);
			// Point 1 is gone, and point 2 now carries 250.
			Assert.Equal(new[] { 250.0, 103.0 }, after.Select(p => p.Power));
		}

		[Fact]
		public void CoolDownContinuedNoticeAndIPN()
		{
			DB db = TestDb.Shared();
			User u = NewUser(db, "Extras");
			Training t = NewTraining(db, u, "Test");

			t.setCoolDownValues(new List<TrainingCoolDown> { new TrainingCoolDown { Start = 10, End = 20, Title = "cd1", MarkerColor = Color.FromArgb(255, 1, 2, 3) } });
			t.addCoolDown(new TrainingCoolDown { Start = 30, End = 40, Title = "cd2", MarkerColor = Color.Red });
			List<TrainingCoolDown> cds = t.getCoolDownValues();
			Assert.Equal(new[] { "cd1", "cd2" }, cds.Select(c => c.Title));
			Assert.Equal(Color.FromArgb(255, 1, 2, 3).ToArgb(), cds[0].MarkerColor.ToArgb());
			Assert.Equal(40, cds[1].End);

			// a continuation starts at the current point count and distance of the last point
			t.addPoint(new TrainingData(db) { PointInTime = 1, Distance = 0.5 });
			TestDb.WaitQueue(db);
			t.addContinues();
			TestDb.WaitQueue(db);
			ContinuedTraining ct = Assert.Single(t.getContinues());
			Assert.Equal(1, ct.StartIndex);
			Assert.Equal(0.5, ct.StartDistance);

			t.Notice = "felt good";
			// The setter stores the notice itself; the value is read back without calling update.
			t.Notice = "felt very good";
			Training read = new Training(db);
			read.getTraining(t.ID);
			Assert.Equal("felt very good", read.Notice);

			Assert.False(u.HasIPN);
			t.WithIPN = true;
			// WithIPN is stored before the IPN results are written.
			db.updateTraining(t);
			TestDb.WaitQueue(db);
			t.IPN.BFResult = 21500;
			t.IPN.PulseResult = 140;
			t.updateIPN();
			// A second updateIPN overwrites the first: the latest test reads 142.
			t.IPN.PulseResult = 142;
			t.updateIPN();
			Training latest = db.getLatestIPNTest(u.ID);
			Assert.Equal(t.ID, latest.ID);
			Assert.Equal(142, latest.IPN.PulseResult);
			Assert.True(u.HasIPN);
			// 21500 is read as 21.5.
			Assert.Equal(21.5, u.BFResult);
		}

		[Fact]
		public void CourseInfos()
		{
			DB db = TestDb.Shared();
			User u = NewUser(db, "Courses");
			Training t = NewTraining(db, u, "On course");
			CourseInfo info = new CourseInfo(db) { ParentID = u.ID, CourseID = "C-1", LastPoint = 12, LastTime = 345, LastTrainingID = t.ID };
			info.LastUse = new DateTime(2024, 5, 6, 7, 8, 9);
			db.newInfo(info);
			Assert.True(info.Valid);

			CourseInfo read = new CourseInfo(db);
			read.getByCourseAndUser("C-1", u);
			Assert.Equal(info.ID, read.ID);
			Assert.Equal(12, read.LastPoint);
			Assert.Equal(info.LastUse, read.LastUse);
			Assert.Equal("On course", read.LastTraining.Name);
			Assert.Equal(u.ID, read.ParentUser.ID);

			read.Finished = true;
			read.LastPoint = 99;
			db.updateInfo(read);
			TestDb.WaitQueue(db);
			CourseInfo byId = new CourseInfo(db);
			db.getInfo(info.ID, byId);
			Assert.True(byId.Finished);
			Assert.Equal(99, byId.LastPoint);
			// a stored LastUse that is empty or no date: the rest of the row is still read
			foreach (string lastUse in new[] { "", "x" })
			{
				// Both LastUse columns get the same bad text.
				TestDb.Scalar(db.DatabaseFilename, "UPDATE CourseInfo SET LastUse = @p0, LastUseUTC = @p0 WHERE ID = @p1", lastUse, info.ID);
				CourseInfo odd = new CourseInfo(db);
				db.getInfo(info.ID, odd);
				Assert.Equal((info.ID, 99), (odd.ID, odd.LastPoint));
			}
			// a write that fails (the file locked by another connection) is not taken for saved
			using (var other = new System.Data.SQLite.SQLiteConnection("Data Source=" + db.DatabaseFilename))
			{
				other.Open();
				// The exclusive lock holds until this connection is disposed at the end of the
				// block.
				using (var cmd = other.CreateCommand()) { cmd.CommandText = "BEGIN EXCLUSIVE"; cmd.ExecuteNonQuery(); }
				byId.LastPoint = 5;
				Assert.ThrowsAny<Exception>(() => byId.update());
			}

			// The other connection is closed by now, so the delete can write.
			db.deleteInfo(info.ID);
			CourseInfo gone = new CourseInfo(db);
			gone.getByID(info.ID);
			Assert.False(gone.Valid);
		}

		[Fact]
		public void TrainingSyncState()
		{
			DB db = TestDb.Shared();
			User u = NewUser(db, "Sync");
			Training synced = NewTraining(db, u, "synced");
			Training fresh = NewTraining(db, u, "fresh");
			synced.SyncVersion = 7;
			db.updateTraining(synced);
			TestDb.WaitQueue(db);
			// Only the training without a SyncVersion counts as changed.
			Assert.Equal(new[] { fresh.ID }, db.getChangedUserTrainings(u.ID).Select(t => t.ID));
			Assert.Equal(1, db.getChangedUserTrainingsCount(u.ID));

			// deleting a synced training queues its GUID for the server; an unsynced one leaves nothing
			db.deleteTraining(synced);
			db.deleteTraining(fresh);
			Assert.Equal(new[] { synced.GUID }, db.getDeletedTrainings(u.ID));
			Assert.Equal(1, db.getDeletedTrainingsCount(u.ID));
			db.removeDeletedTraining(synced.GUID);
			Assert.Equal(0, db.getDeletedTrainingsCount(u.ID));

			Training again = NewTraining(db, u, "again");
			again.SyncVersion = 3;
			db.updateTraining(again);
			u.SyncUser = true;
			u.SyncVersion = 5;
			u.update();
			TestDb.WaitQueue(db);
			// With the user at SyncVersion 5, the training at SyncVersion 3 does not count as
			// changed.
			Assert.Equal(0, db.getChangedUserTrainingsCount(u.ID));
			// Clearing resets the user's sync state and makes the training count as changed again.
			db.clearSyncStatus();
			Assert.Equal(1, db.getChangedUserTrainingsCount(u.ID));
			User read = new User(db);
			db.getUser(u.ID, read);
			Assert.False(read.SyncUser);
			Assert.Equal(0, read.SyncVersion);
		}

		[Fact]
		public void CopiedTrainingKeepsIPNAndRaceID()
		{
			DB db = TestDb.Shared();
			User u = NewUser(db, "Copy");
			Training t = NewTraining(db, u, "orig");
			t.WithIPN = true;
			t.RaceDatabaseID = 42;
			Training copy = new Training(t);
			Assert.Equal(42, copy.RaceDatabaseID);
			copy.IPN.BFResult = 18000;
			copy.updateIPN();
			// Both copies address t's stored row: the IPN written through one is loaded through
			// the other.
			Training other = new Training(t, db);
			Assert.Equal(42, other.RaceDatabaseID);
			other.loadIPN();
			Assert.Equal(18000, other.IPN.BFResult);
		}
	}
}
