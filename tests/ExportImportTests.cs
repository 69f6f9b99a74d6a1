using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using GARVATRO.Database;
using PELLERIX.Binary;
using Xunit;

namespace Tests
{
	/// <summary>XML and binary export of users, groups and trainings, imported into another database.</summary>
	public class ExportImportTests
	{
		/// <summary>
		/// The alphas 0x80 and 0x00 and the all-ones value check that all 32 bits of a colour,
		/// alpha included, survive export and import.
		/// </summary>
		static readonly uint[] ZoneColors = { 0xFF0000FFu, 0xFF00FF00u, 0x80FF0000u, 0x00123456u, 0xFFFFFFFFu };

		/// <summary>A user with settings, five zones, two weights and one training with points, cool-down, a continuation and an IPN result.</summary>
		static User MakeUser(DB db, string name)
		{
			User u = new User(db);
			u.FirstName = "Erika"; u.City = "Köln"; u.Street = "Weg 1"; u.Birthday = new DateTime(1980, 5, 17);
			u.Height = 172.5; u.Weight = 64.25; u.LimitPower = 250; u.PortalUsername = "portal"; u.HeartRateDevice = "HRM-7"; u.Alias = "ek";
			// The fields above are stored by create; settings, zones, weights and the training are
			// written after it because they need the user's ID.
			u.create(name, db.getRoot());
			u.TrainingSettings = new UserTrainingSettings { MaxPulseOn = true, MaxPulseValue = 175, TargetDistance = 12.5, MaxPulseSoundFile = "beep.wav", StartBrakeLevel = 7 };
			u.updateTrainingSettings();
			for (int i = 0; i < 5; i++)
				u.Zones.Add(new UserZone { Number = i, Name = "Z" + i, Show = i % 2 == 0, Color = ZoneColors[i], Minimum = 50 + i * 10, Maximum = 59.5 + i * 10 });
			u.updateZones();
			// Stored under th-TH, so the asserted year 2024 shows that the Buddhist year (2024 +
			// 543 = 2567) never reached the data.
			db.addUserWeight(u.ID, new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), 65.5);
			db.addUserWeight(u.ID, new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc), 64.0);

			Training t = new Training(db);
			t.create("Ride", u);
			t.Distance = 7.5; t.Duration = 1800; t.EnergyUse = 420; t.Strokes = 12; t.DeviceSN = "SN1";
			t.WithIPN = true; t.IPN.PulseResult = 140; t.IPN.BFResult = 22000; t.IPN.PowerResult = 180; t.IPN.RandomSeed = 9;
			t.updateIPN();
			db.updateTraining(t);
			for (int i = 0; i < 3; i++)
				t.addPoint(new TrainingData(db) { PointInTime = i * 10, Power = 100 + i * 50, RPM = 80 + i, Pulse = 120 + i * 5, Distance = i * 0.1, Gear = i + 1, Strokes = i });
			t.addCoolDown(new TrainingCoolDown { Start = 10, End = 20, Title = "cool", MarkerColor = Color.FromArgb(unchecked((int)0xFF102030)) });
			// The points are queued, so they must be in the database before addContinues reads
			// them.
			TestDb.WaitQueue(db);
			t.addContinues();
			TestDb.WaitQueue(db);
			return u;
		}

		/// <summary>Asserts that the user read back from db equals what MakeUser stored (full export).</summary>
		static void AssertSameUser(DB db, User got, bool withWeights)
		{
			Assert.Equal(("Erika", "Köln", "Weg 1", new DateTime(1980, 5, 17), 172.5, 250, "HRM-7", "ek"),
				(got.FirstName, got.City, got.Street, got.Birthday.Date, got.Height, got.LimitPower, got.HeartRateDevice, got.Alias));
			got.loadTrainingSettings();
			Assert.Equal((true, 175, 12.5, "beep.wav", 7), (got.TrainingSettings.MaxPulseOn, got.TrainingSettings.MaxPulseValue,
				got.TrainingSettings.TargetDistance, got.TrainingSettings.MaxPulseSoundFile, got.TrainingSettings.StartBrakeLevel));
			got.loadZones();
			Assert.Equal(ZoneColors, got.Zones.Select(z => z.Color));
			Assert.Equal(new[] { "Z0", "Z1", "Z2", "Z3", "Z4" }, got.Zones.Select(z => z.Name));
			Assert.Equal(new[] { 59.5, 69.5, 79.5, 89.5, 99.5 }, got.Zones.Select(z => z.Maximum));
			// XML round trips pass false and leave weights unchecked.
			if (withWeights)
				Assert.Equal(new[] { (65.5, 2024), (64.0, 2024) }, got.UserWeights.OrderBy(w => w.TimeUTC).Select(w => (w.Weight, w.TimeUTC.Year)));

			Training t = Assert.Single(got.Trainings);
			t.loadIPN();
			Assert.Equal(("Ride", 7.5, 1800, 420.0, 12, "SN1", true), (t.Name, t.Distance, t.Duration, t.EnergyUse, t.Strokes, t.DeviceSN, t.WithIPN));
			// The training was created moments ago, so a year shifted by a foreign calendar would
			// fall far outside this window.
			Assert.InRange(t.CreatedUTC, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1));
			Assert.Equal((140, 22000, 180, 9), (t.IPN.PulseResult, t.IPN.BFResult, t.IPN.PowerResult, t.IPN.RandomSeed));
			List<TrainingData> points = t.getPoints();
			Assert.Equal(new[] { 0, 10, 20 }, points.Select(p => p.PointInTime));
			Assert.Equal(new[] { 100.0, 150, 200 }, points.Select(p => p.Power));
			Assert.Equal(new[] { 1, 2, 3 }, points.Select(p => p.Gear));
			Assert.Equal(new[] { 0, 1, 2 }, points.Select(p => p.Strokes));
			TrainingCoolDown cd = Assert.Single(t.getCoolDownValues());
			Assert.Equal((10, 20, "cool", unchecked((int)0xFF102030)), (cd.Start, cd.End, cd.Title, cd.MarkerColor.ToArgb()));
			ContinuedTraining ct = Assert.Single(t.getContinues());
			// StartIndex 3 is the number of points, and StartDistance 0.2 is the last point's
			// distance (2 × 0.1), rounded to absorb floating-point drift through storage.
			Assert.Equal((3, 0.2), (ct.StartIndex, Math.Round(ct.StartDistance, 6)));
		}

		/// <summary>
		/// Copies the buffer out of getBuffer, frees it and disposes the message, so each message
		/// can be turned into bytes only once.
		/// </summary>
		static unsafe byte[] Bytes(BinMsgIOV2 m)
		{
			byte* p;
			int n = m.getBuffer(&p, false);
			byte[] b = new byte[n];
			System.Runtime.InteropServices.Marshal.Copy((IntPtr)p, b, 0, n);
			System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)p);
			m.Dispose();
			return b;
		}

		/// <summary>Until disposed, this thread and the database worker run as on a machine with the given culture (th-TH: Buddhist calendar).</summary>
		sealed class Machine : IDisposable
		{
			/// <summary>
			/// Both cultures are captured before the constructor replaces them.
			/// DefaultThreadCurrentCulture covers threads that never set their own, and restoring
			/// it keeps th-TH out of later tests.
			/// </summary>
			readonly CultureInfo was = CultureInfo.CurrentCulture, wasDefault = CultureInfo.DefaultThreadCurrentCulture;
			public Machine(string culture) { CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(culture); }
			public void Dispose() { CultureInfo.CurrentCulture = was; CultureInfo.DefaultThreadCurrentCulture = wasDefault; }
		}

		static BinMsgIOV2 Msg(byte[] b)
		{
			BinMsgIOV2 m = new BinMsgIOV2();
			m.setBuffer(b);
			return m;
		}

		/// <summary>
		/// Import sees only what survives serialisation to a string and parsing back.
		/// </summary>
		static XmlElement Export(Action<XmlElement, XmlDocument> toXml, string root)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement el = doc.CreateElement(root);
			doc.AppendChild(el);
			toXml(el, doc);
			// through text, as a file would carry it
			XmlDocument read = new XmlDocument();
			read.LoadXml(doc.OuterXml);
			return read.DocumentElement;
		}

		[Fact]
		public void UserXmlRoundTripIntoAnotherDatabase()
		{
			DB db = TestDb.On(TestDb.NewFile("xmlsrc"));
			User u;
			XmlElement xml;
			// stored and exported on a machine with another calendar, imported here
			using (new Machine("th-TH"))
			{
				u = MakeUser(db, "Muster");
				xml = Export(u.toXml, "User");
			}
			// the zones sit inside <Zones>
			Assert.Equal(5, xml["Zones"].GetElementsByTagName("Zone").Count);

			db = TestDb.On(TestDb.NewFile("xmldst"));
			User imp = new User(db);
			// ParentID must be set before fromXML so the imported user is placed under the root of
			// the new database.
			imp.ParentID = db.getRoot().ID;
			Assert.True(imp.fromXML(xml));
			TestDb.WaitQueue(db);
			User got = Assert.Single(db.getAllUsers());
			// The GUID carries over, so both databases name the same user.
			Assert.Equal(u.GUID, got.GUID);
			AssertSameUser(db, got, false);
		}

		[Fact]
		public void UserXmlFilteredMinimizedAnonymized()
		{
			DB db = TestDb.On(TestDb.NewFile("xmlopt"));
			User u = MakeUser(db, "Muster");
			int tid = u.Trainings[0].ID;

			// An empty list exports no trainings, while null (below) exports all of them.
			XmlElement none = Export((e, d) => u.toXml(e, d, new List<int>()), "User");
			Assert.Null(none["Training"]);
			XmlElement one = Export((e, d) => u.toXml(e, d, new List<int> { tid }), "User");
			Assert.NotNull(one["Training"]);

			// minimized: no settings, zones or password; the training is inline, not CDATA, and reads back
			XmlElement min = Export((e, d) => u.toXml(e, d, null, true), "User");
			Assert.Null(min["Password"]);
			Assert.Null(min["Zones"]);
			Assert.Equal(3, min["Training"].GetElementsByTagName("TrainingData").Count);
			// anonymized: the portal name stands for name and alias, the first name is empty
			XmlElement anon = Export((e, d) => u.toXml(e, d, null, true, true), "User");
			Assert.Equal(("portal", "", "portal"), (anon["Name"].InnerText, anon["FirstName"].InnerText, anon["Alias"].InnerText));
			// anonymized, not minimized: no address, password hash or service passwords
			u.PortalPassword = "pp"; u.KettFitPassword = "kp";
			XmlElement anonFull = Export((e, d) => u.toXml(e, d, null, false, true), "User");
			Assert.NotNull(anonFull["Height"]);
			Assert.All(new[] { "City", "Street", "Password", "PortalPassword", "KettFitPassword" }, n => Assert.Null(anonFull[n]));

			db = TestDb.On(TestDb.NewFile("xmlmin"));
			User imp = new User(db);
			imp.ParentID = db.getRoot().ID;
			Assert.True(imp.fromXML(min));
			TestDb.WaitQueue(db);
			Training t = Assert.Single(Assert.Single(db.getAllUsers()).Trainings);
			Assert.Equal(new[] { 100.0, 150, 200 }, t.getPoints().Select(p => p.Power));
		}

		[Fact]
		public void GroupAndTrainingXmlRoundTrip()
		{
			DB db = TestDb.On(TestDb.NewFile("grpsrc"));
			UserGroup club = new UserGroup(db);
			club.create("Club", db.getRoot());
			UserGroup team = new UserGroup(db);
			team.create("Team", club);
			User u = MakeUser(db, "Muster");
			u.Parent = team;
			u.update();
			XmlElement xml = Export(club.toXml, "Group");
			XmlElement txml = Export(u.Trainings[0].toXml, "Training");

			db = TestDb.On(TestDb.NewFile("grpdst"));
			UserGroup imp = new UserGroup(db);
			imp.ParentID = db.getRoot().ID;
			imp.fromXML(xml);
			TestDb.WaitQueue(db);
			UserGroup sub = Assert.Single(imp.SubGroups);
			Assert.Equal(("Club", "Team"), (imp.Name, sub.Name));
			// The user was moved into Team, so only the sub-group holds it.
			Assert.Empty(imp.Users);
			AssertSameUser(db, Assert.Single(sub.Users), false);

			// a single training into a second user of this database
			User other = new User(db);
			other.create("Other", db.getRoot());
			Training t = new Training(db);
			// ParentID decides which user the imported training is attached to.
			t.ParentID = other.ID;
			t.fromXML(txml);
			Training got = Assert.Single(other.Trainings);
			Assert.Equal(("Ride", 3, 1), (got.Name, got.getPoints().Count, got.getCoolDownValues().Count));
		}

		[Fact]
		public void BinaryRoundTripIntoAnotherDatabase()
		{
			DB db = TestDb.On(TestDb.NewFile("binsrc"));
			User u;
			byte[] user, training, changed;
			// stored and exported on a machine with another calendar, imported here
			using (new Machine("th-TH"))
			{
				u = MakeUser(db, "Muster");
				// exported as the host picks it from the list: settings and zones not loaded yet
				user = Bytes(Assert.Single(db.getAllUsers()).toBinary());
				Training source = u.Trainings[0];
				source.Notice = "first";
				training = Bytes(source.toBinary());
				source.Notice = "changed";
				changed = Bytes(source.toBinary());
			}

			db = TestDb.On(TestDb.NewFile("bindst"));
			User imp = new User(db);
			Assert.True(imp.fromBinary(Msg(user)));
			// fromBinary only reads the message; ParentID and importData then store the user.
			imp.ParentID = db.getRoot().ID;
			Assert.True(imp.importData());
			Training t = new Training(db);
			Assert.True(t.fromBinary(Msg(training)));
			Assert.True(t.importTraining(imp));
			TestDb.WaitQueue(db);

			User got = Assert.Single(db.getAllUsers());
			Assert.Equal((u.GUID, "Muster"), (got.GUID, got.Name));
			AssertSameUser(db, got, true);

			// a message of the other kind is refused
			Assert.False(new User(db).fromBinary(Msg(training)));
			Assert.False(new Training(db).fromBinary(Msg(user)));
			// importing the changed training again updates it in place: still one training, one set of points, one note
			Training stored = db.getTrainingByGUID(got.Trainings[0].GUID);
			stored.fromBinary(Msg(changed));
			Assert.True(stored.importTraining(got));
			Assert.Equal(3, Assert.Single(got.Trainings).getPoints().Count);
			// A single notice row means the note was replaced, not appended.
			Assert.Equal(1L, TestDb.Scalar(db.DatabaseFilename, "SELECT COUNT(*) FROM TrainingNotice"));
			Assert.Equal("changed", db.getTrainingByGUID(stored.GUID).Notice);
		}
	}
}
