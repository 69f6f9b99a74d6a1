using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GARVATRO.Database;
using Xunit;

namespace Tests
{
	/// <summary>Local track index with language strings, track sync marks, and the portal track cache.</summary>
	public class TrackTests
	{
		static Track NewTrack(DB db, long courseID, string name, string guid)
		{
			// a new track as the host fills it: no start point set
			Track t = new Track(db) { CourseID = courseID, Name = name, GUID = guid, CourseType = Common.CourseType.ctHeightProfile, Length = 12.5 };
			t.createTrack();
			return t;
		}

		[Fact]
		public void TrackIndexAndLanguageStrings()
		{
			DB db = TestDb.On(TestDb.NewFile("tracks"));
			Track alp = NewTrack(db, 300, "Alp", "g-alp");
			Track flat = NewTrack(db, 100, "Flat", "g-flat");
			Assert.True(alp.TrackID > 0 && flat.TrackID > alp.TrackID);
			// Flat was created after Alp yet is listed first, so the order is neither creation nor
			// name order.
			Assert.Equal(new[] { "Flat", "Alp" }, db.getTracks().Select(t => t.Name));

			alp.Start = new DBPoint2D(47.25, 11.5);
			alp.Modified = new DateTime(2024, 3, 4, 5, 6, 7);
			alp.MaxGrade = 8.5;
			alp.Country = "AT";
			alp.updateTrack();
			Track got = new Track(db);
			got.getByTrackID(alp.TrackID);
			Assert.Equal(("Alp", 300L, 47.25, 11.5, new DateTime(2024, 3, 4, 5, 6, 7), 8.5, "AT", true),
				(got.Name, got.CourseID, got.Start.X, got.Start.Y, got.Modified, got.MaxGrade, got.Country, got.Valid));
			got = new Track(db);
			got.getByCourseID(100);
			Assert.Equal(flat.TrackID, got.TrackID);
			got.getByGUID("g-alp");
			Assert.Equal(alp.TrackID, got.TrackID);
			// A miss resets TrackID to -1 on the same object, replacing the ID found by the
			// previous lookup.
			got.getByGUID("none");
			Assert.Equal(-1, got.TrackID);

			alp.LangStrings = new List<TrackLangString> {
				new TrackLangString { TrackID = alp.TrackID, LangID = 1, Name = "Alpe", Comment1 = "de" },
				new TrackLangString { TrackID = alp.TrackID, LangID = 2, Name = "Alps", Comment1 = "en" } };
			Assert.Equal(new[] { "Alpe", "Alps" }, alp.LangStrings.OrderBy(l => l.LangID).Select(l => l.Name));
			// Assigning LangStrings replaces the stored set instead of adding to it, so only
			// LangID 3 remains.
			alp.LangStrings = new List<TrackLangString> { new TrackLangString { TrackID = alp.TrackID, LangID = 3, Name = "Alpi" } };
			Assert.Equal("Alpi", Assert.Single(db.getTrackLangStrings(alp.TrackID)).Name);

			// deleting one track takes its language strings with it
			alp.deleteTrack();
			Assert.False(alp.Valid);
			Assert.Empty(db.getTrackLangStrings(alp.TrackID));
			Assert.Equal(flat.TrackID, Assert.Single(db.getTracks()).TrackID);

			Track c = NewTrack(db, 400, "C", "g-c"), d = NewTrack(db, 500, "D", "g-d");
			c.LangStrings = new List<TrackLangString> { new TrackLangString { TrackID = c.TrackID, LangID = 1, Name = "Ce" } };
			db.deleteTracks(new List<long> { c.TrackID, d.TrackID });
			Assert.Equal("Flat", Assert.Single(db.getTracks()).Name);
			// The getter reads from the database, so it is empty once the batch delete has removed
			// the strings.
			Assert.Empty(c.LangStrings);
		}

		[Fact]
		public void ClearTrackIndexWithAndWithoutLanguageStrings()
		{
			DB db = TestDb.On(TestDb.NewFile("trackclear"));
			// no language strings at all: the tracks go all the same
			NewTrack(db, 1, "A", "g-a");
			NewTrack(db, 2, "B", "g-b");
			Assert.True(db.clearTrackIndex());
			Assert.Empty(db.getTracks());

			Track c = NewTrack(db, 3, "C", "g-c");
			c.LangStrings = new List<TrackLangString> { new TrackLangString { TrackID = c.TrackID, LangID = 1, Name = "Ce" } };
			Assert.True(db.clearTrackIndex());
			Assert.Empty(db.getTracks());
			Assert.Empty(db.getTrackLangStrings(c.TrackID));
			// nothing left to clear
			Assert.False(db.clearTrackIndex());
		}

		[Fact]
		public void TrackSyncMarks()
		{
			DB db = TestDb.On(TestDb.NewFile("tracksync"));
			User u = new User(db);
			u.create("Sync", db.getRoot());
			DateTime mod = new DateTime(2024, 6, 7, 8, 9, 10);
			db.addTrackSync(new TrackSync { PID = u.ID, CourseID = 11, GUID = "g-11", Version = 3, Modified = mod });
			db.addTrackSync(new TrackSync { PID = u.ID, CourseID = 12, GUID = "g-12", Version = 1, Modified = mod });
			// This row belongs to another user and must not show up in u's list.
			db.addTrackSync(new TrackSync { PID = u.ID + 1, CourseID = 11, GUID = "g-x", Version = 1, Modified = mod });
			List<TrackSync> list = db.getTrackSync(u.ID);
			Assert.Equal(new[] { "g-11", "g-12" }, list.Select(s => s.GUID).OrderBy(g => g));
			TrackSync s11 = list.Single(s => s.CourseID == 11);
			Assert.Equal((3L, mod, false), (s11.Version, s11.Modified, s11.Deleted));

			s11.Version = 4;
			s11.Modified = mod.AddDays(1);
			db.updateTrackSync(s11);
			db.markTrackSyncDeleted(u.ID, 12);
			list = db.getTrackSync(u.ID);
			Assert.Equal((4L, mod.AddDays(1), false), (list.Single(s => s.CourseID == 11).Version, list.Single(s => s.CourseID == 11).Modified, list.Single(s => s.CourseID == 11).Deleted));
			Assert.True(list.Single(s => s.CourseID == 12).Deleted);
			// the other user's mark for course 11 is untouched
			Assert.False(Assert.Single(db.getTrackSync(u.ID + 1)).Deleted);

			db.deleteTrackSync(list.Single(s => s.CourseID == 12));
			Assert.Equal(11L, Assert.Single(db.getTrackSync(u.ID)).CourseID);
		}

		[Fact]
		public void PortalTrackCacheThroughTheQueue()
		{
			DB db = TestDb.On(TestDb.NewFile("portal"));
			DateTime changed = new DateTime(2024, 1, 2, 3, 4, 5);
			PortalTrack Make(ulong id, string title) => new PortalTrack(db) { CourseID = id, Title = title, Type = 2, Length = 3.5, Description = "d",
				DownloadURL = "http://127.0.0.1/t" + id, TitleEN = title + "EN", DescriptionEN = "dEN", Country = "DE", GUID = "pg" + id, Changed = changed };
			// This ID is above the 32-bit range, so the round trip checks that CourseID is stored
			// at full width.
			PortalTrack b = Make(9000000000UL, "Beta");
			db.insertPortalTrackAsync(Make(7, "Alpha"));
			db.insertPortalTrackAsync(b);
			// The insert calls only queue their work; reading before the queue drains could miss
			// rows.
			TestDb.WaitQueue(db);
			List<PortalTrack> list = db.getPortalTracks();
			Assert.Equal(new[] { "Alpha", "Beta" }, list.Select(p => p.Title));
			Assert.Equal((9000000000UL, 2u, 3.5, "pg9000000000", changed), (list[1].CourseID, list[1].Type, list[1].Length, list[1].GUID, list[1].Changed));

			b.Title = "Aaa";
			b.AuthorID = 5;
			b.AuthorUsername = "au";
			db.updatePortalTrackAsync(b);
			TestDb.WaitQueue(db);
			// Renaming Beta to "Aaa" moves it to the front, which shows the list comes back in
			// title order.
			PortalTrack got = db.getPortalTracks()[0];
			Assert.Equal(("Aaa", 5, "au"), (got.Title, got.AuthorID, got.AuthorUsername));

			db.deletePortalTrackAsync(got);
			TestDb.WaitQueue(db);
			PortalTrack alpha = Assert.Single(db.getPortalTracks());
			Assert.Equal("Alpha", alpha.Title);

			// a direct delete waits while a batch holds the connection, so that batch's rollback does not undo it
			db.ConnectionMutex.WaitOne();
			System.Data.SQLite.SQLiteTransaction batch = db.Connection.BeginTransaction();
			Task delete = Task.Run(() => alpha.deleteObject());
			// The delete is expected to still be blocked on the mutex after this timed wait, so
			// the result is ignored. Had it finished, the rollback below would undo it and the
			// final check would fail.
			delete.Wait(500);
			batch.Rollback();
			db.ConnectionMutex.ReleaseMutex();
			// Only after the mutex is released may the delete run, outside the rolled-back
			// transaction.
			delete.Wait();
			Assert.Empty(db.getPortalTracks());
		}
	}
}
