using System.IO;
using System.Text;
using GARVATRO.Device;
using GARVATRO.DeviceList;
using Ionic.Zip;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Builds a device catalogue as the device processing program ships it: a zip with the password
	/// DeviceList uses, holding GERAETE.INI in code page 1252 (written as Latin-1, the same bytes for its letters, so the
	/// test does not register the code-pages provider the library must register itself). Other tests reuse it (Make(path, ini)).
	/// </summary>
	public static class TestCatalogue
	{
		public const string Password = "ZIP_PASSWORD_PLACEHOLDER"; // as DeviceList.cs names it

		public const string Ini =
			"; Gerätekatalog\r\n" +
			"Version=7;Stand\r\n" +
			"Klasse=ER-Rad,2,ERs,3,25.5,0.95,25,400,5,0,2.5\r\n" +
			"Klasse=LB-Band,4,LBs,4,10,1,1,20,1,0,15\r\n" +
			"Klasse=kurz,1,X\r\n" +
			"Keyboard=KB-KRE,KRE,1,0,1,2,4,8,16,32,64,128,256,512,1024\r\n" +
			"Geraet=101,ER-Rad,Rad Ä100,ER100,0,10,0,1.25,0EV,7,9600,KB-KRE\r\n" +
			"Geraet=102,ER-Rad,Rad 200,ER100,11,20,3,1.0,,0,19200,KB-KRE\r\n" +
			"Geraet=103,LB-Band,Band 1,LB1,,,5,1,T,60,9600,\r\n" +
			";Geraet=104,LB-Band,auskommentiert,LB1,0,0,0,1,,0,9600,\r\n";

		public static string Make(string path, string ini = Ini)
		{
			using (ZipFile zip = new ZipFile())
			{
				zip.Password = Password;
				zip.AddEntry("GERAETE.INI", Encoding.Latin1.GetBytes(ini));
				zip.Save(path);
			}
			return path;
		}
	}

	public class DeviceListTests
	{
		private static DeviceList Load(string ini = TestCatalogue.Ini)
		{
			string path = Path.Combine(Path.GetTempPath(), "geraete-" + System.Guid.NewGuid().ToString("N") + ".zip");
			try { return new DeviceList(TestCatalogue.Make(path, ini)); }
			finally { File.Delete(path); }
		}

		[Fact]
		public void Catalogue_LoadsClassesKeyboardsAndDevicesFromTheZip()
		{
			DeviceList list = Load();

			Assert.True(list.ListLoaded);
			Assert.Equal(7, list.Version);
			Assert.Equal(2, list.DeviceClasses.Count);      // the short class line is skipped
			Assert.Equal(3, list.Devices.Count);            // the commented device is not read
			Assert.Empty(list.ExcludedDevices);

			Device d = list.getDeviceByID(101);
			Assert.Equal("Rad Ä100", d.DeviceName);          // code page 1252
			Assert.Equal(1.25, d.KJFactor);
			Assert.Equal(700, d.WaitAfterRS);
			Assert.True(d.FeaturesCS.LeadingZero && d.FeaturesCS.SupportsES1AndES2 && d.FeaturesCS.SpeedOverride);
			Assert.False(d.FeaturesCS.DeviceControlPossible);
			Assert.Equal(3000, list.getDeviceByID(103).WaitAfterRS);
			Assert.True(list.getDeviceByID(103).FeaturesCS.DeviceControlPossible);

			Assert.Equal(103, list.getDeviceByRSID("LB1").DeviceID);
			Assert.Equal(102, list.getDeviceByKI("ER100", "Rad 200").DeviceID);
			Assert.Equal(-1, list.getDeviceByKI("ER100", "rad 200").DeviceID);
			Assert.Equal(-1, list.getDeviceByID(999).DeviceID);

			DeviceClass dc = list.getClassByName("ER-Rad");
			Assert.Equal(25.5, dc.NormSpeed60RPM);
			Assert.Equal(25.0, dc.MaxInclination);           // stored times ten
			Assert.False(list.getClassByName("nix").Valid);

			DeviceKeyboard kb = list.getKeyboardByName("KB-KRE");
			Assert.True(kb.UseKRE && kb.HasGearPanels && !kb.HasLightShow);
			Assert.Equal(1024, kb.ExtRightDownMask);

			Assert.Equal(Common.DeviceType.dtErgoMeter, list.devTypeByDevID(101));
			Assert.Equal(Common.DeviceType.dtLaufband, list.devTypeByDevID(103));
			Assert.Equal("Rad-Ergometer", list.getClassDescription(102));
			Assert.Equal("Laufband", list.getClassDescription(103));
			Assert.Equal("Band 1", list.getDeviceName(103));
		}

		[Fact]
		public void ClassDescription_OfAnUnknownDevice_IsTheDefaultOne()
		{
			Assert.Equal("Unbekannt", Load().getClassDescription(999));
		}

		[Fact]
		public void SearchDevice_NameInVeRangeWins_OtherNamesCollect_CaZeroIsWildcard()
		{
			DeviceList list = Load();

			// name given: the name match within its VE range is the only result
			Assert.Equal(new[] { 102 }, list.searchDevice("ER100", "", "RAD 200", 0, 15).ConvertAll(d => d.DeviceID));
			// name given, its VE out of range: the other-named device is collected, the match is not
			Assert.Equal(new[] { 101 }, list.searchDevice("", "ER100", "Rad 200", 0, 30).ConvertAll(d => d.DeviceID));
			// no name: ca 0 is a wildcard, VE must lie in range
			Assert.Equal(new[] { 101 }, list.searchDevice("ER100", "", "", 9, 5).ConvertAll(d => d.DeviceID));
			// no name: an exact ca ends the search even when its VE range misses
			Assert.Empty(list.searchDevice("LB1", "", "", 5, 1));
		}

		[Fact]
		public void MalformedLine_StopsLoading_KeepsWhatWasRead()
		{
			DeviceList list = Load("Version=3\r\nGeraet=101,ER-Rad,A,ER1,0,0,0,1,,0,9600,\r\nGeraet=x,ER-Rad,B,ER1,0,0,0,1,,0,9600,\r\nGeraet=103,ER-Rad,C,ER1,0,0,0,1,,0,9600,\r\n");

			Assert.False(list.ListLoaded);
			Assert.Equal(3, list.Version);
			Assert.Single(list.Devices);
		}
	}
}
