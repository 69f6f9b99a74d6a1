/*
 * Represents one user profile and moves it between this object, the database behind DB, an XML
 * element and a binary message. Each constructor requires Common.Initialized. Each one then either
 * copies another User through copyFrom or resets every field through clear, which sets a fresh
 * GUID and ID -1 until the database assigns an ID. Export runs toXml or toBinary, and both reload
 * training settings and zones from the database first. Import runs fromXML, which inserts the user
 * at once, or fromBinary, which only fills fields, followed by importData, which stores them. Most
 * other members read or write single fields or pass the user's ID to DB queries.
 */
using System;
using System.Collections.Generic;
using PELLERIX.Binary;
using GARVATRO.Database;
using System.Globalization;
using System.Runtime.InteropServices;
using PELLERIX.Common;
namespace GARVATRO.Database
{
	/// <summary>
	/// Diese Klasse stellt die erstellten Benutzer dar
	/// </summary>
	public class User
	{
		
		#region Membervariablen

		/// <summary>
		/// Database handle used by every query and write in this class; set by the constructor and
		/// shared with copies made through User(User).
		/// </summary>
		private DB _db;
		private DateTime fbirthday;
		private String fcity;
		private Common.EnergyUnit fenergyUnit;
		private String fexportDir;
		private String ffirstname;
		private String ffolderName;
		private String falias;

		/// <summary>
		/// Globally unique identifier as text. clear creates a new one, while copyFrom, fromXML and
		/// fromBinary take it from the source, so the same person keeps one GUID across exports.
		/// </summary>
		private String fguid;
		/// <summary>
		/// Reset to 0 by updateTrainingSettings, updateZones, importData and addUserWeight after
		/// they write to the database; otherwise only changed through SyncVersion.
		/// </summary>
		private Int64 fsyncVersion;
        private Int64 flastSyncVersion;
        private Boolean fSyncUser;

        private Common.UserGender fgender;
		private double fheight;
		/// <summary>
		/// Database key. It is -1 after clear and after deleteUser, and Valid treats only values
		/// above 0 as a stored user. The == and != operators compare users by this value alone.
		/// </summary>
		private int fid;
		private Common.MemorySlot fmemorySlot;
		private String fname;
        /// <summary>
        /// Holds a hash, not the typed text: setPassword and clear store a result of
        /// Common.createMD5, and setPasswordDB stores a value that is already hashed.
        /// </summary>
        private String fpassword;
        /// <summary>
        /// Key of the parent UserGroup; -1 means none, as set by clear and by setParent(null).
        /// </summary>
        private int fpid;
		private Common.RouteUnit frouteUnit;
		private Common.SpeedUnit fspeedUnit;
		private String fstreet;
		private double fweight;
		/// <summary>
		/// A value of 0 or below means no power limit, as LimitPowerOn checks.
		/// </summary>
		private int flimitPower;
		private int flimitPulse;
		private int fpowerFactor;
		/// <summary>
		/// A value of 0 or below means no speed limit, as LimitSpeedOn checks.
		/// </summary>
		private int flimitSpeed;

		private int fminLimitPower;

		private bool fenableGradeFromPitchCross;

		private Common.GearSet fgearSet;

		private bool fuseAutoGear;

		private int fmaxPowerAutoGear;

		private int fLimitPowerCross;
		private int fPowerFactorCross;
		private int fMinLimitPowerCross;
		private bool fUseAutoGearCross;
		private int fMaxAutoGearPowerCross;

		private String portalUsername;
		private String portalPassword;

		/// <summary>
		/// A value of 0 or below means no custom value, so UsedMaxPulse falls back to the age
		/// formula in getMaxPulse.
		/// </summary>
		private int fCustomMaxPulse;

		private int fWeightInputReminder;

		private Common.SportTypeEnum fSportType;
		private int fidlePulse;
		private String kettfitUsername;
		private String kettfitPassword;
		private String externalKey;

		/// <summary>
		/// Filled by loadTrainingSettings, fromXML or fromBinary; copyFrom does not copy it, so a
		/// new copy starts with null here.
		/// </summary>
		private UserTrainingSettings trainingSettings;
		/// <summary>
		/// toXml and toBinary write zones only when this list holds exactly five entries, and
		/// fromBinary always reads five. It is never null after construction, because both clear
		/// and copyFrom create the list.
		/// </summary>
		private List<UserZone> zones;
		/// <summary>
		/// Weights read by fromBinary and later merged into the database by importData; null until
		/// fromBinary runs.
		/// </summary>
		private List<UserWeight> weightData;

		private String heartRateDevice;

		#endregion
		
		#region Lokale Methoden

		/// <summary>
		/// Copies every stored field from another user, including ID and GUID, so the copy refers
		/// to the same database record. Zones are copied item by item through the UserZone copy
		/// constructor, so editing the copy's zone list leaves the source unchanged. Training
		/// settings and imported weights are not copied. Assumes user.zones is not null, which
		/// holds for any User built by these constructors.
		/// </summary>
		private void copyFrom(User user)
		{
			fid			= user.fid;
			fguid		= user.fguid;
			fsyncVersion= user.fsyncVersion;
            flastSyncVersion = user.flastSyncVersion;
            fSyncUser   = user.fSyncUser;
			fbirthday	= user.fbirthday;
			fcity		= user.fcity;
			fenergyUnit	= user.fenergyUnit;
			fexportDir	= user.fexportDir;
			ffirstname	= user.ffirstname;
			fgender		= user.fgender;
			fheight		= user.fheight;
			fmemorySlot	= user.fmemorySlot;
			fname		= user.fname;
			fpassword	= user.fpassword;
			fpid		= user.fpid;
			frouteUnit	= user.frouteUnit;
			fspeedUnit	= user.fspeedUnit;
			fstreet		= user.fstreet;
			fweight		= user.fweight;
			flimitPower	= user.flimitPower;
			flimitPulse	= user.flimitPulse;
			fpowerFactor= user.fpowerFactor;
			flimitSpeed	= user.flimitSpeed;
			ffolderName = user.ffolderName;
			fminLimitPower = user.fminLimitPower;
			fenableGradeFromPitchCross = user.fenableGradeFromPitchCross;

			portalUsername = user.portalUsername;
			portalPassword = user.portalPassword;
			fgearSet = user.fgearSet;
			fmaxPowerAutoGear = user.fmaxPowerAutoGear;
			fuseAutoGear = user.fuseAutoGear;

			fLimitPowerCross = user.fLimitPowerCross;
			fPowerFactorCross = user.fPowerFactorCross;
			fMinLimitPowerCross = user.fMinLimitPowerCross;
			fUseAutoGearCross = user.fUseAutoGearCross;
			fMaxAutoGearPowerCross = user.fMaxAutoGearPowerCross;
			fCustomMaxPulse = user.fCustomMaxPulse;
			fWeightInputReminder = user.fWeightInputReminder;

			fSportType = user.fSportType;
			fidlePulse = user.fidlePulse;

			kettfitPassword = user.kettfitPassword;
			kettfitUsername = user.kettfitUsername;

			externalKey = user.externalKey;

			falias = user.falias;

			heartRateDevice = user.heartRateDevice;

			zones = new List<UserZone>();

			foreach( UserZone z in user.zones )
			{
				zones.Add( new UserZone( z ) );
			}
		}

		#endregion
		
		#region Konstruktoren & Destruktoren

		/// <summary>
		/// Konstruktor des Benutzers
		/// </summary>
		public User(User user, DB database)
		{
			// Every constructor checks this flag first and throws before any field is set, so a
			// User exists only after the database layer has been initialized.
			if( !GARVATRO.Database.Common.Initialized )
			{
				throw new Exception("NOT INITIALIZED!");
			}

			_db = database;

			// Only the database handle comes from the argument; all data fields, including the ID,
			// come from the source user.
			copyFrom(user);
		}

		/// <summary>
		/// Konstruktor des Benutzers
		/// </summary>
		public User(User user)
		{
			if( !Common.Initialized )
			{
				throw new Exception("NOT INITIALIZED!");
			}

			// The copy uses the same database handle as the source.
			_db = user._db;

			copyFrom( user );
		}

		/// <summary>
		/// Konstruktor des Benutzers
		/// </summary>
		public User(DB database)
		{
			if( !Common.Initialized )
			{
				throw new Exception("NOT INITIALIZED!");
			}

			_db = database;

			// clear sets default values, a fresh GUID and ID -1, so the new user is not yet in the
			// database.
			this.clear();
		}

		/// <summary>
		/// Konstruktor des Benutzers
		/// </summary>
		public User()
		{
			if( !Common.Initialized )
			{
				throw new Exception("NOT INITIALIZED!");
			}

			// Uses the shared DB.Instance when no database is passed in.
			_db = DB.Instance;

			this.clear();
		}
		#endregion
		
		#region Exportmethoden

		/// <summary>
		/// Exports the given trainings without anonymizing.
		/// </summary>
		public void toXml(System.Xml.XmlElement targetElement, System.Xml.XmlDocument refDocument, List<int> trainings, bool minimizeData)
		{
			toXml( targetElement, refDocument, trainings, minimizeData, false );
		}

		/// <summary>
		/// Full export of the given trainings, neither minimized nor anonymized.
		/// </summary>
		public void toXml(System.Xml.XmlElement targetElement, System.Xml.XmlDocument refDocument, List<int> trainings)
		{
			toXml( targetElement, refDocument, trainings, false, false );
		}
		/// <summary>
		/// Full export of all the user's trainings, since a null list turns off the ID filter
		/// below.
		/// </summary>
		public void toXml(System.Xml.XmlElement targetElement, System.Xml.XmlDocument refDocument)
		{
			toXml( targetElement, refDocument, null );
		}
		/// <summary>
		/// Writes the profile as child elements of targetElement, then the selected trainings.
		/// minimizeData drops the unit, limit, credential and settings elements and the zones, and
		/// leaves City and Street out when they are empty. anonymize replaces the name and birthday
		/// and omits City, Street and all three password elements. trainings lists the training IDs
		/// to include; null includes every training of the user.
		/// </summary>
		public void toXml(System.Xml.XmlElement targetElement, System.Xml.XmlDocument refDocument, List<int> trainings, bool minimizeData, bool anonymize )
		{
			// Numbers use a period as decimal separator whatever the machine's culture, so a
			// height of 175.5 is written as "175.5" and not "175,5".
			System.Globalization.NumberFormatInfo nf = new System.Globalization.NumberFormatInfo();
			nf.NumberDecimalSeparator = ".";

			PELLERIX.Common.Helper.addElement( refDocument, targetElement, "GUID", fguid );
			if( !anonymize )
			{
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "Name", fname );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "FirstName",	ffirstname );
			}
			else
			{
				// Anonymized exports put the portal user name in place of the real name and leave
				// FirstName empty.
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "Name", this.portalUsername );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "FirstName", "" );
			}
			// City is written unless anonymizing; in minimized mode it is written only when
			// non-empty. Street below follows the same rule.
			if( !anonymize && ( !minimizeData || fcity != "" ) )
			{
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "City", fcity );
			}
			if( !anonymize && ( !minimizeData || fstreet != "" ) )
			{
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "Street", fstreet );
			}
			if( !anonymize )
			{
				// Uses the invariant yyyy-MM-dd form, which fromXML parses back with the invariant
				// culture.
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "Birthday",	fbirthday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) );
			}
			else
			{
				// Anonymized exports replace the birthday with the export day's date.
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "Birthday", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) );
			}
			if( !minimizeData )
			{
				// Enum values are written as their integer values, and fromXML casts them back.
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "EnergyUnit", ((int)fenergyUnit).ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "ExportDir", fexportDir );
			}
			PELLERIX.Common.Helper.addElement( refDocument, targetElement, "Gender", ((int)fgender).ToString(nf) );
			// Anonymized output carries the portal user name as Alias.
			if( anonymize )
			{
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "Alias", this.portalUsername );
			}
			if( !minimizeData )
			{
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "Height", fheight.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "MemorySlot", ((int)fmemorySlot).ToString(nf) );
				if( !anonymize )
					PELLERIX.Common.Helper.addElement( refDocument, targetElement, "Password", fpassword );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "RouteUnit", ((int)frouteUnit).ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "SpeedUnit", ((int)fspeedUnit).ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "Weight",	fweight.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "LimitPower",	flimitPower.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "LimitPulse",	flimitPulse.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "PowerFactor",	fpowerFactor.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "LimitSpeed",	flimitSpeed.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "FolderName",	ffolderName );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "MinLimitPower", fminLimitPower.ToString(nf) );
				// Booleans are written through bool.ToString, which gives "True" or "False";
				// fromXML reads them with getElementBoolValue.
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "EnableGradeFromPitchCross", fenableGradeFromPitchCross.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "PortalUsername",	portalUsername );
				if( !anonymize )
					PELLERIX.Common.Helper.addElement( refDocument, targetElement, "PortalPassword",	portalPassword );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "GearSet",	((int)fgearSet).ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "UseAutoGear",	UseAutoGear.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "MaxAutoGearPower",	MaxPowerAutoGear.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "LimitPowerCross",	LimitPowerCross.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "PowerFactorCross",	PowerFactorCross.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "MinLimitPowerCross",	MinLimitPowerCross.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "UseAutoGearCross",	UseAutoGearCross.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "MaxAutoGearPowerCross",	MaxAutoGearPowerCross.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "MaxPulse",	CustomMaxPulse.ToString(nf) );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "WeightInputReminder", fWeightInputReminder.ToString() );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "SportType", ((int)fSportType).ToString() );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "IdlePulse", fidlePulse.ToString() );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "KettFitUsername", kettfitUsername );
				if( !anonymize )
					PELLERIX.Common.Helper.addElement( refDocument, targetElement, "KettFitPassword", kettfitPassword );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "ExternalKey", externalKey );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "Alias", falias );
				PELLERIX.Common.Helper.addElement( refDocument, targetElement, "HeartRateDevice", heartRateDevice );

				// Reloads the settings from the database, so the export shows the stored values
				// rather than what this object last held.
				loadTrainingSettings();

				// Settings are written only when loaded and marked Valid; otherwise the element is
				// absent and fromXML skips settings.
				if( trainingSettings != null && trainingSettings.Valid )
				{
					System.Xml.XmlElement settingsElement = PELLERIX.Common.Helper.addElement( refDocument, targetElement, "TrainingSettings" );
					trainingSettings.toXml( settingsElement, refDocument );
				}

				// Zones are reloaded too, and written only as a complete set of five, each as a
				// Zone element under Zones.
				loadZones();

				if( this.zones.Count == 5 )
				{
					System.Xml.XmlElement zonesElement = PELLERIX.Common.Helper.addElement( refDocument, targetElement, "Zones" );
					foreach( UserZone zone in zones )
					{
						System.Xml.XmlElement zElement = PELLERIX.Common.Helper.addElement( refDocument, zonesElement, "Zone" );
						zone.ToXml( zElement, refDocument );
					}
				}
			}
			// Trainings
			List<Training> trainingData = this.Trainings;
			// Trainings runs a database query on each access, so the list is fetched once above.
			// Each training is then checked against the ID filter, and with a null filter every
			// training is exported.
			for( int i = 0; i < trainingData.Count; i++ )
			{
				if (trainings == null || trainings.Contains(trainingData[i].ID))
				{
					// Minimized trainings are appended inline as XML elements of the output
					// document.
					if (minimizeData)
					{
						System.Xml.XmlElement tElement = refDocument.CreateElement("Training");
						trainingData[i].toXml( tElement, refDocument, minimizeData );
						targetElement.AppendChild( tElement );
					}
					else
					{
						// Full trainings are built in a separate document and embedded as a CDATA
						// section holding their inner XML, so their content travels as one text
						// block. fromXML recognizes this form and parses the text back into
						// elements.
						System.Xml.XmlDocument trElemDoc = new System.Xml.XmlDocument();
						System.Xml.XmlElement trainingElement = trElemDoc.CreateElement("Training");
						trainingData[i].toXml( trainingElement, trElemDoc );
						System.Xml.XmlElement tElement = refDocument.CreateElement("Training");
						tElement.AppendChild( refDocument.CreateCDataSection( trainingElement.InnerXml ) );
						targetElement.AppendChild( tElement );
					}
				}
			}
		}

		/// <summary>
		/// Reads a profile in the form toXml writes into this object, then inserts it as a new
		/// database user under the current parent group. Settings, zones and trainings are then
		/// imported for that new ID. Returns true only when the user was created and every training
		/// imported; returns false when create gives -1 or less or any training throws.
		/// </summary>
		public bool fromXML(System.Xml.XmlElement element)
		{
			int i;
			System.Xml.XmlElement userElement = element;
			// Training elements are collected first but processed only after the user row exists,
			// because each training needs the new user ID.
			List<System.Xml.XmlElement> trainings = PELLERIX.Common.Helper.getElements(userElement, "Training");
			Training training = null;
			System.Xml.XmlDocument trDocument = null;
			System.Xml.XmlElement trainingElement = null;
			System.Xml.XmlNode cDataNode = null;

			// User
			String userGUID	= PELLERIX.Common.Helper.getElementValue(userElement, "GUID");
			// Text fields are taken as read, with no fallback value.
			this.fguid = userGUID;

			String username	= PELLERIX.Common.Helper.getElementValue(userElement, "Name");
			this.fname = username;

			String userFirstName= PELLERIX.Common.Helper.getElementValue(userElement, "FirstName");
			this.ffirstname = userFirstName;

			String userCity = PELLERIX.Common.Helper.getElementValue(userElement, "City");
			this.fcity = userCity;

			String userStreet	= PELLERIX.Common.Helper.getElementValue(userElement, "Street");
			this.fstreet= userStreet;

			// A birthday that cannot be parsed is ignored, leaving fbirthday unchanged.
			try
			{
				DateTime userBirthday = System.Convert.ToDateTime(PELLERIX.Common.Helper.getElementValue(userElement, "Birthday"), CultureInfo.InvariantCulture);
				this.fbirthday = userBirthday;
			}
			catch (Exception /*e*/)
			{}

			Common.EnergyUnit userENunit= (Common.EnergyUnit)PELLERIX.Common.Helper.getElementIntValue(userElement, "EnergyUnit", 0);
				this.fenergyUnit = userENunit;

			String userExportDir= PELLERIX.Common.Helper.getElementValue(userElement, "ExportDir");
				this.fexportDir = userExportDir;

			Common.UserGender gender = (Common.UserGender)PELLERIX.Common.Helper.getElementIntValue(userElement, "Gender", 1);
				this.fgender = gender;

			double height = PELLERIX.Common.Helper.getElementDoubleValue(userElement, "Height");
				this.fheight = height;

			Common.MemorySlot MemorySlot = (Common.MemorySlot)PELLERIX.Common.Helper.getElementIntValue(userElement, "MemorySlot", 0);
				this.fmemorySlot = MemorySlot;

			// The password is stored as read, without hashing again, because toXml writes the
			// stored hash.
			String password = PELLERIX.Common.Helper.getElementValue( userElement, "Password", Common.createMD5( Common.EMPTY_PASSWORD ) );
				this.fpassword = password;

			Common.RouteUnit RouteUnit = (Common.RouteUnit)PELLERIX.Common.Helper.getElementIntValue(userElement, "RouteUnit", 0);
				this.frouteUnit = RouteUnit;

			Common.SpeedUnit SpeedUnit = (Common.SpeedUnit)PELLERIX.Common.Helper.getElementIntValue(userElement, "SpeedUnit", 0);
				this.fspeedUnit = SpeedUnit;

			double userWeight = PELLERIX.Common.Helper.getElementDoubleValue(userElement, "Weight");
				this.fweight = userWeight;

			int userLimitPower = PELLERIX.Common.Helper.getElementIntValue(userElement, "LimitPower");
				this.flimitPower = userLimitPower;

			int userLimitPulse = PELLERIX.Common.Helper.getElementIntValue(userElement, "LimitPulse");
				this.flimitPulse = userLimitPulse;

			// From here on, fields are set through properties; these setters only assign the
			// backing fields, so the effect matches the direct assignments above.
			this.PowerFactor = PELLERIX.Common.Helper.getElementIntValue(userElement, "PowerFactor", 20);

			this.LimitSpeed = PELLERIX.Common.Helper.getElementIntValue(userElement, "LimitSpeed");

			this.FolderName = PELLERIX.Common.Helper.getElementValue(userElement, "FolderName");

			this.MinLimitPower = PELLERIX.Common.Helper.getElementIntValue(userElement, "MinLimitPower");

			this.EnableGradeFromPitchCross = PELLERIX.Common.Helper.getElementBoolValue( userElement, "EnableGradeFromPitchCross", true );

			this.PortalUsername = PELLERIX.Common.Helper.getElementValue(userElement, "PortalUsername");

			this.PortalPassword = PELLERIX.Common.Helper.getElementValue(userElement, "PortalPassword");

			this.GearSet = (Common.GearSet)PELLERIX.Common.Helper.getElementIntValue(userElement, "GearSet", 1);

			this.UseAutoGear = PELLERIX.Common.Helper.getElementBoolValue(userElement, "UseAutoGear");

			this.MaxPowerAutoGear = PELLERIX.Common.Helper.getElementIntValue(userElement, "MaxAutoGearPower", 200);

			this.LimitPowerCross = PELLERIX.Common.Helper.getElementIntValue(userElement, "LimitPowerCross");

			this.PowerFactorCross = PELLERIX.Common.Helper.getElementIntValue(userElement, "PowerFactorCross", 20);

			this.MinLimitPowerCross = PELLERIX.Common.Helper.getElementIntValue(userElement, "MinLimitPowerCross");

			this.UseAutoGearCross = PELLERIX.Common.Helper.getElementBoolValue(userElement, "UseAutoGearCross");

			this.MaxAutoGearPowerCross = PELLERIX.Common.Helper.getElementIntValue(userElement, "MaxAutoGearPowerCross", 200);

			this.CustomMaxPulse = PELLERIX.Common.Helper.getElementIntValue(userElement, "MaxPulse");

			this.fWeightInputReminder = PELLERIX.Common.Helper.getElementIntValue(userElement, "WeightInputReminder");

			this.fSportType = (Common.SportTypeEnum)PELLERIX.Common.Helper.getElementIntValue(userElement, "SportType", 0);

			this.fidlePulse = PELLERIX.Common.Helper.getElementIntValue(userElement, "IdlePulse", 60);
			this.kettfitUsername = PELLERIX.Common.Helper.getElementValue(userElement, "KettFitUsername");
			this.kettfitPassword = PELLERIX.Common.Helper.getElementValue(userElement, "KettFitPassword");

			this.externalKey = PELLERIX.Common.Helper.getElementValue(userElement, "ExternalKey");

			this.falias = PELLERIX.Common.Helper.getElementValue(userElement, "Alias");

			this.heartRateDevice = PELLERIX.Common.Helper.getElementValue( userElement, "HeartRateDevice" );

			// create sets the name and parent ID and asks the database to insert a new user under
			// the group that ParentID names. The GUID read above is kept.
			if( this.create( username, this.Parent ) > -1 )
			{
				System.Xml.XmlElement trainingSettingsElement = PELLERIX.Common.Helper.getElement( userElement, "TrainingSettings" );
				if( trainingSettingsElement != null )
				{
					UserTrainingSettings settings = new UserTrainingSettings();
					// The settings are tied to the newly created user ID before they are parsed
					// and saved.
					settings.PID = this.ID;

					settings.fromXML( trainingSettingsElement );

					this.TrainingSettings = settings;

					// Writes the settings and resets SyncVersion to 0.
					this.updateTrainingSettings();
				}

				// Zones already in memory are dropped, so only the imported ones are saved; if the
				// Zones element is missing, the empty list is still passed to updateZones.
				this.zones.Clear();
				System.Xml.XmlElement zonesElement = PELLERIX.Common.Helper.getElement( userElement, "Zones" );
				if( zonesElement != null )
				{
					foreach( System.Xml.XmlElement zElement in PELLERIX.Common.Helper.getElements( zonesElement, "Zone" ) )
					{
						UserZone zone = new UserZone();
						zone.FromXML( zElement );
						this.zones.Add( zone );
					}
				}
				this.updateZones();

				// allTrainings becomes false at the first failing training, but the loop goes on,
				// so the remaining trainings are still imported.
				bool allTrainings = true;
				for( i = 0; i < trainings.Count; i ++ )
				{
					try
					{
						training = new Database.Training(_db);
						// Each training is attached to the new user before it is parsed.
						training.ParentID = this.ID;

						trDocument = new System.Xml.XmlDocument();
						trainingElement = trDocument.CreateElement( "Training" );

						// A training holds its XML either as a text or CDATA node (the full form
						// from toXml) or as plain child elements (the minimized form); the type of
						// the first child decides which.
						bool cdataSection = false;
						if( trainings[i].ChildNodes.Count > 0 )
						{
							cDataNode = trainings[i].ChildNodes[0];
							if( cDataNode.GetType() == typeof( System.Xml.XmlText ) || cDataNode.GetType() == typeof( System.Xml.XmlCDataSection ) )
							{
								cdataSection = true;
								// The text of that node is serialized inner XML, so assigning it
								// to InnerXml parses it back into elements under a fresh Training
								// element.
								trainingElement.InnerXml = cDataNode.InnerText;
							}
						}
						if( !cdataSection )
						{
							trainingElement.InnerXml = trainings[i].InnerXml;
						}

						// Each training is parsed from its own freshly built element in its own
						// document.
						training.fromXML( trainingElement );
					}
					catch( Exception /*e*/ )
					{
						// The user is kept; a training that fails is reported by the result.
						allTrainings = false;
					}
				}

				// Reached only after the user was created.
				return allTrainings;
			}
			return false;
		}

		/// <summary>
		/// Builds a binary message in a fixed order. It starts with outer type 0 and the export
		/// version, then a nested type 1 message with the user fields. Next comes a flag and block
		/// for training settings, then a flag and five zone blocks. Last is a weight count followed
		/// by one block per weight. fromBinary reads these parts in exactly this order, so both
		/// sides must keep the same sequence.
		/// </summary>
		public BinMsgIOV2 toBinary()
		{
			double userWeight = this.fweight;
			double userHeight = this.fheight;
			BinMsgIOV2 msg = new BinMsgIOV2();

			msg.initWriter();

			// Type 0 marks the outer user record; fromBinary returns false for any other type.
			msg.writeMessageType( ( short ) 0 );

			// The version is written twice, once outside and once inside the nested block.
			// fromBinary requires both to be at least 10000, and reads HeartRateDevice only when
			// the inner one is at least 10003.
			msg.writeShortValue( ( short ) GARVATRO.Database.Common.BinaryExportVersion );

			BinMsgIOV2 userData = new BinMsgIOV2();
			userData.initWriter();
			userData.writeMessageType((short)1);
			userData.writeShortValue( ( short ) GARVATRO.Database.Common.BinaryExportVersion );
			// Values follow in a fixed order with no field names, so only their position
			// identifies each value.
			userData.writeStringValue( this.fguid );
			userData.writeStringValue( this.fname );
			userData.writeStringValue( this.ffirstname );
			userData.writeStringValue( this.fcity );
			userData.writeStringValue( this.fstreet );
			userData.writeStringValue( this.fbirthday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) );
			userData.writeIntValue( (int)this.fenergyUnit );
			userData.writeIntValue( (int)this.fgender );
			userData.writeStringValue( this.portalUsername );
			// Height and weight are narrowed to float, so a double such as 72.35 comes back as a
			// slightly different double after a round trip.
			userData.writeFloatValue( (float)userHeight );
			userData.writeIntValue( (int)this.fmemorySlot );
			userData.writeStringValue( this.fpassword );
			userData.writeIntValue( (int)this.frouteUnit );
			userData.writeIntValue( (int)this.fspeedUnit );
			userData.writeFloatValue( (float)userWeight );
			userData.writeIntValue( this.flimitPower );
			userData.writeIntValue( this.flimitPulse );
			userData.writeBoolValue( true );		// Was powerFactor in older versions
			userData.writeIntValue( this.fpowerFactor );
			userData.writeIntValue( this.flimitSpeed );
			userData.writeIntValue( this.fminLimitPower );
			userData.writeBoolValue( this.fenableGradeFromPitchCross );
			userData.writeIntValue( (int)this.fgearSet );
			userData.writeBoolValue( this.fuseAutoGear );
			userData.writeIntValue( this.fmaxPowerAutoGear );
			userData.writeIntValue( this.fLimitPowerCross );
			userData.writeBoolValue( true );		// Was powerFactor in older versions
			userData.writeIntValue( this.PowerFactorCross );
			userData.writeIntValue( this.MinLimitPowerCross );
			userData.writeBoolValue( this.UseAutoGearCross );
			userData.writeIntValue( this.MaxAutoGearPowerCross );
			userData.writeIntValue( this.fCustomMaxPulse );
			userData.writeIntValue( this.fWeightInputReminder );
			userData.writeIntValue( (int)this.SportType );
			userData.writeIntValue( this.fidlePulse );
			userData.writeStringValue(this.Alias);
			userData.writeStringValue( this.heartRateDevice );

			msg.writeBinMsgIOValue(userData);
			userData.Dispose();

			// Settings and zones are reloaded from the database before writing, so unsaved
			// in-memory changes are not exported.
			this.loadTrainingSettings();

			// A leading bool tells the reader whether a settings block follows.
			if( trainingSettings != null && trainingSettings.Valid )
			{
				msg.writeBoolValue( true );
				BinMsgIOV2 settingsData = this.trainingSettings.toBinary();
				msg.writeBinMsgIOValue( settingsData );
				settingsData.Dispose();
			}
			else
			{
				msg.writeBoolValue( false );
			}

			this.loadZones();

			// Zones are exported only as a full set of five; any other count writes just the false
			// flag.
			if( zones.Count == 5 )
			{
				msg.writeBoolValue( true );

				for( int i = 0; i < 5; i++ )
				{
					BinMsgIOV2 zoneData = this.zones[i].toBinary();
					msg.writeBinMsgIOValue( zoneData );
					zoneData.Dispose();
				}
			}
			else
			{
				msg.writeBoolValue( false );
			}

			// UserWeights queries the database, so the stored weight history is exported. Its
			// count comes first, so the reader knows how many blocks follow.
			List<UserWeight> userWeights = this.UserWeights;
			msg.writeIntValue( userWeights.Count );
			foreach( UserWeight weight in userWeights )
			{
				BinMsgIOV2 weightData = weight.toBinary();
				msg.writeBinMsgIOValue( weightData );
				weightData.Dispose();
			}

			return msg;
		}

		/// <summary>
		/// Reads a message in the form toBinary writes into the fields of this object, without
		/// touching the database; importData then stores the result. Returns false when the outer
		/// type is not 0, or when the outer or inner version is below 10000. msg is disposed on
		/// every return path, so callers must not use it afterwards.
		/// </summary>
		public bool fromBinary(BinMsgIOV2 msg)
		{
			msg.reset();
			if( msg.getMessageType() == 0 )	// userData
			{
				int i;
				uint j;
				bool result = true;
				// Messages below version 10000 are rejected as a whole, leaving the fields
				// unchanged.
				int version = msg.getShortValue();
				if( version >= 10000 )
				{
					BinMsgIOV2 userData = msg.getBinMsgIOValue();
					userData.reset();
					// If the nested block is not type 1, its fields are skipped and result stays
					// true; the settings, zones and weights after it are still read.
					if( userData.getMessageType() == 1 )
					{
						int userVersion = userData.getShortValue();
						if( userVersion >= 10000 )
						{
							String userGUID = userData.getStringValue();
							this.fguid = userGUID;
							String username = userData.getStringValue();
							this.fname = username;
							String userFirstName = userData.getStringValue();
							this.ffirstname = userFirstName;
							String userCity = userData.getStringValue();
							this.fcity = userCity;
							String userStreet = userData.getStringValue();
							this.fstreet = userStreet;

							String userBirthdayStr = userData.getStringValue();
							try
							{
								DateTime userBirthday = System.Convert.ToDateTime(userBirthdayStr, CultureInfo.InvariantCulture);
								// A birthday that cannot be parsed leaves the current value.
								this.Birthday = userBirthday;
							}
							catch( System.Exception /*e*/ )
							{
							}
							this.fenergyUnit = (Common.EnergyUnit)userData.getIntValue();
							this.fgender = (Common.UserGender)userData.getIntValue();
							this.portalUsername = userData.getStringValue();
							this.fheight = userData.getFloatValue();
							this.MemorySlot = (Common.MemorySlot)userData.getIntValue();
							this.fpassword = userData.getStringValue();
							this.RouteUnit = (Common.RouteUnit)userData.getIntValue();
							this.SpeedUnit = (Common.SpeedUnit)userData.getIntValue();
							this.fweight = userData.getFloatValue();
							this.LimitPower = userData.getIntValue();
							this.LimitPulse = userData.getIntValue();
							// This bool is read and discarded, keeping the position aligned with
							// the constant true that toBinary writes before PowerFactor.
							bool powerFactor = userData.getBoolValue();
							this.PowerFactor = userData.getIntValue();
							this.LimitSpeed = userData.getIntValue();
							this.MinLimitPower = userData.getIntValue();
							this.EnableGradeFromPitchCross = userData.getBoolValue();
							this.GearSet = (Common.GearSet)userData.getIntValue();
							this.UseAutoGear = userData.getBoolValue();
							this.MaxPowerAutoGear = userData.getIntValue();
							this.LimitPowerCross = userData.getIntValue();
							// The same discarded placeholder, before PowerFactorCross.
							bool powerFactorCross = userData.getBoolValue();
							this.PowerFactorCross = userData.getIntValue();
							this.MinLimitPowerCross = userData.getIntValue();
							this.UseAutoGearCross = userData.getBoolValue();
							this.MaxAutoGearPowerCross = userData.getIntValue();
							this.CustomMaxPulse = userData.getIntValue();
							this.WeightInputReminder = userData.getIntValue();
							this.SportType = (Common.SportTypeEnum)userData.getIntValue();
							this.IdlePulse = userData.getIntValue();
							this.Alias = userData.getStringValue();

							// HeartRateDevice exists only from inner version 10003 on; for older
							// data the field keeps its current value.
							if( userVersion >= 10003 )
							{
								this.HeartRateDevice = userData.getStringValue();
							}
						}
						else
						{
							result = false;
						}
					}

					// Settings, zones and weights follow the nested block in msg itself, in the
					// order toBinary wrote them.
					userData.Dispose();
					if( msg.getBoolValue() )
					{
						BinMsgIOV2 settingsData = msg.getBinMsgIOValue();
						UserTrainingSettings settings = new UserTrainingSettings();
						// The new settings object is attached to the user before it is filled.
						this.trainingSettings = settings;
						settings.fromBinary( settingsData );
					}

					if( msg.getBoolValue() )
					{
						// Zones are replaced, and exactly five blocks are read, matching toBinary,
						// which sets the flag only with five zones. j counts 5, 4, 3, 2, 1 and
						// stops at 0.
						this.zones.Clear();
						j = 5;
						do
						{
							BinMsgIOV2 zoneData = msg.getBinMsgIOValue();
							UserZone zone = new UserZone();
							zone.fromBinary( zoneData );
							this.zones.Add( zone );
							j--;
						} while( j != 0 );
					}

					// weightData gets a new list even when no weights follow, so an earlier import
					// is discarded; importData later treats this list as the full history.
					this.weightData = new List<UserWeight>();
					int numWeights = msg.getIntValue();
					// A count of 0 or below reads nothing; otherwise the do-while reads exactly
					// numWeights blocks, so 3 reads three.
					if( numWeights > 0 )
					{
						i = numWeights;
						do
						{
							UserWeight weight = new UserWeight();
							weight.fromBinary( msg.getBinMsgIOValue() );
							this.weightData.Add( weight );
							i--;
						}
						while( i != 0 );
					}
				}
				else
				{
					result = false;
				}
				msg.Dispose();

				return result;
			}
			msg.Dispose();
			return false;
		}

		/// <summary>
		/// Stores data filled by fromBinary. It inserts the user when there is no ID yet, then
		/// saves settings and zones and merges the weight history with weightData. Always returns
		/// true. If the insert leaves the ID at 0 or below, nothing else is written.
		/// </summary>
		public bool importData()
		{
			if( this.fid <= 0 )
			{
				_db.newUser( this );
			}

			// Goes on only if the user existed or newUser has set fid above 0.
			if( this.fid > 0 )
			{
				_db.updateTrainingSettings( this );
				// SyncVersion is reset to 0 after each write, as in updateTrainingSettings and
				// updateZones.
				this.fsyncVersion = 0;
				_db.updateZones( this );
				this.fsyncVersion = 0;

				// Weights are matched by their UTC time formatted to whole seconds, so times that
				// differ only in milliseconds count as the same entry.
				List<UserWeight> currentWeights = _db.getUserWeights( this.fid );
				List<int> updatedIDs = new List<int>();
				foreach( UserWeight weight in this.weightData )
				{
					bool found = false;
					foreach( UserWeight currentWeight in currentWeights )
					{
						// A match keeps the existing row and records its ID; its weight value is
						// not updated.
						if( weight.TimeUTC.ToString( "yyyy-MM-dd HH:mm:ss" ) == currentWeight.TimeUTC.ToString( "yyyy-MM-dd HH:mm:ss" ) )
						{
							found = true;
							updatedIDs.Add( currentWeight.ID );
							break;
						}
					}

					if( !found )
					{
						// Imported weights with no match are added with their own time and value.
						_db.addUserWeight( this.fid, weight.TimeUTC, weight.Weight );
					}
				}

				// Stored weights that no imported weight matched are deleted. If the database
				// holds 08:00 and 09:00 and the import holds 09:00 and 10:00, then 10:00 is added,
				// 09:00 is kept and 08:00 is deleted.
				foreach( UserWeight weight in currentWeights )
				{
					if( !updatedIDs.Contains( weight.ID ) )
					{
						_db.deleteUserWeight( weight.ID );
					}
				}
			}
			return true;
		}

		#endregion

		#region Operatoren

		/// <summary>
		/// Users are equal when both references are null, or when both have the same fid; other
		/// fields are ignored, so two unsaved users with fid -1 compare equal.
		/// </summary>
		public static bool operator ==(User u1, User u2)
		{
			if( System.Object.ReferenceEquals( u1, null ) && System.Object.ReferenceEquals( u2, null ) )
			{
				return true;
			}
			if( !System.Object.ReferenceEquals( u1, null ) && !System.Object.ReferenceEquals( u2, null ) )
			{
				return ( u1.fid == u2.fid );
			}
			return false;
		}
		
		/// <summary>
		/// The exact inverse of ==: true when only one side is null or the IDs differ.
		/// </summary>
		public static bool operator !=(User u1, User u2)
		{
			if( System.Object.ReferenceEquals( u1, null ) && !System.Object.ReferenceEquals( u2, null ) )
			{
				return true;
			}
			if( !System.Object.ReferenceEquals( u1, null ) && System.Object.ReferenceEquals( u2, null ) )
			{
				return true;
			}
			if( !System.Object.ReferenceEquals( u1, null ) && !System.Object.ReferenceEquals( u2, null ) )
			{
				return ( u1.fid != u2.fid );
			}
			return false;
		}

		#endregion

		#region Zugriffsmethoden

		/// <summary>
		/// Überprüft das übergebene Passwort
		/// </summary>
		public bool comparePassword(String pw)
		{
			// Hashes the input the same way setPassword does and compares the result with the
			// stored hash. The input is tripled before hashing, so "ab" becomes "ababab". An empty
			// or null input yields "" and is replaced by Common.EMPTY_PASSWORD, so it matches the
			// default password that clear stores.
			Boolean result;

            String theString = pw + pw + pw;
			if( theString == "" )
				theString = Common.EMPTY_PASSWORD;
            String passwd = Common.createMD5(theString);
			result = (fpassword == passwd);
			return result;
		}


		/// <summary>
		/// Diese Methode greift auf die Trainingsdaten dieses Benutzers zu
		/// </summary>
		/// <returns>List Trainingsdatenlist<Training></Training></returns>
		public List<Training> getTrainingData(String orderBy)
		{
			// A null orderBy is passed on unchanged, as the Trainings property does.
			return _db.getUserTrainings(this.fid, orderBy);
		}

		/// <summary>
		/// Abfrage des Anzeigefilters
		/// </summary>
		/// <param name="mode">Anzeigenmodus</param>
		/// <returns>List UserView Anzeigenmaske</returns>
		public List<UserView> getUserView(Common.ViewMode mode)
		{
			return _db.getUserView(this.fid, mode);
		}

		/// <summary>
		/// Abfrage des statusfilters
		/// </summary>
		/// <returns>List UserStatusView Anzeigenmaske des Status</returns>
		public List<UserStatusView> getUserStatusView()
		{
			return _db.getUserStatusView(this.fid);
		}

		/// <summary>
		/// Setzen des Anzeigefilter mit Übergabe des Views UserView
		/// </summary>
		/// <param name="mode">Anzeigenmodus</param>
		public void setUserView(Common.ViewMode mode, List<UserView> uv)
		{
			_db.setUserView(this.fid, mode, uv);
		}

		/// <summary>
		/// Hinzufügen des Status Filters
		/// </summary>
		/// <param name="usv">Statusfilter</param>
		public void setUserStatusView(List<UserStatusView> usv)
		{
			_db.setUserStatusView(this.fid, usv);
		}


		/// <summary>
		/// Diese Methode lädt den Benutzer mit der gewünschten ID
		/// </summary>
		public void getUser(int userID)
		{
			// Fills this object from the database record with the given ID.
			_db.getUser( userID, this );
		}

		/// <summary>
		/// Stores the hash of the tripled password, with null or empty input replaced by
		/// Common.EMPTY_PASSWORD; after setPassword(x), comparePassword(x) returns true.
		/// </summary>
		public void setPassword(String pw)
		{
			String theString = pw + pw + pw;
			if( theString == "" )
				theString = Common.EMPTY_PASSWORD;
			fpassword = Common.createMD5( theString );
		}

		public void setPasswordDB(String pw)
		{
			// Stores an already hashed value, such as one read from the database, unchanged;
			// getPasswordDB returns it the same way.
			fpassword = pw;
		}
		
		public String getPasswordDB()
		{
			return fpassword;
		}

		/// <summary>
		/// Diese Methode schreibt die Änderungen in die Datenbank
		/// </summary>
		public void update()
		{
			_db.updateUser( this );
		}

		public void updateTrainingSettings()
		{
			_db.updateTrainingSettings( this );
			// A write of dependent data resets SyncVersion to 0.
			this.fsyncVersion = 0;
		}
		public void loadTrainingSettings()
		{
			// Replaces the in-memory training settings with those stored for this user.
			_db.loadTrainingSettings( this );
		}

		public void loadZones()
		{
			_db.loadZones( this );
		}

		public void updateZones()
		{
			_db.updateZones( this );
			this.fsyncVersion = 0;
		}

		/// <summary>
		/// Erstellt den Benutzer
		/// </summary>
		public int create(String name, UserGroup parent)
		{
			// Sets the name and parent ID, asks the database to insert the user and returns fid
			// afterwards; fromXML treats -1 or less as failure. parent must not be null, since its
			// ID is read.
			this.fname = name;
			this.fpid = parent.ID;
			_db.newUser( this );
			return fid;
		}

		/// <summary>
		/// Löscht den Benutzer
		/// </summary>
		public void deleteUser()
		{
			_db.deleteUser( this.fid );
			// After deletion the object keeps its data but is marked as unsaved, so Valid turns
			// false.
			fid = -1;
		}

		/// <summary>
		/// Löscht alle Felder
		/// </summary>
		public void clear()
		{
			// Each call creates a new GUID, so clear also gives the object a new identity for
			// export.
			Guid n = Guid.NewGuid();
			this.fguid = n.ToString();
			this.fsyncVersion = 0;
			this.flastSyncVersion = 0;
			this.fSyncUser = false;
			this.fbirthday = DateTime.Now;
			this.fcity = "";
			this.fenergyUnit = Common.EnergyUnit.euJ;
			this.fexportDir = "";
			this.ffirstname = "";
			this.fgender = Common.UserGender.ugMale;
			this.fheight = 0;
			// -1 marks a user that is not yet in the database.
			this.fid = -1;
			this.fmemorySlot = Common.MemorySlot.msGuest;
			this.fname = "";
			// The default password is the hash of Common.EMPTY_PASSWORD, which emptyPassword
			// checks for.
			this.fpassword = Common.createMD5( Common.EMPTY_PASSWORD );
			this.fpid = -1;
			this.frouteUnit = Common.RouteUnit.ruKM;
			this.fspeedUnit = Common.SpeedUnit.suRoutePerHour;
			this.fstreet = "";
			this.fweight = 0;
			this.flimitPower = 0;
			this.flimitPulse = 0;
			this.flimitSpeed = 0;
			this.fpowerFactor = 80;
			this.ffolderName = "";
			this.fminLimitPower = 0;
			this.fenableGradeFromPitchCross = true;

			this.portalPassword = "";
			this.portalUsername = "";
			this.fgearSet = Common.GearSet.gsTourenrad;
			this.fmaxPowerAutoGear = 200;
			this.fuseAutoGear = false;

			this.fLimitPowerCross = 0;
			this.fPowerFactorCross = 80;
			this.fMinLimitPowerCross = 0;
			this.fUseAutoGearCross = false;
			this.fMaxAutoGearPowerCross = 200;
			this.fCustomMaxPulse = 0;
			this.fWeightInputReminder = 0;
			this.fidlePulse = 60;

			this.fSportType = Common.SportTypeEnum.stNone;

			this.kettfitUsername = "";
			this.kettfitPassword = "";

			this.externalKey = "";

			this.falias = "";
			this.heartRateDevice = "";

			// A fresh empty zone list; the export methods write no zones until five are loaded.
			zones = new List<UserZone>();
		}

		public bool emptyPassword()
		{
            // True exactly when the stored hash equals the one that clear and setPassword("")
            // store.
            String passwd = Common.createMD5( Common.EMPTY_PASSWORD );
            return fpassword == passwd;
		}

		#region distance

		/// <summary>
		/// Abfragemethode zur Berechnung der Entfernung eines Objektes.
		/// </summary>
		/// <param name="km">Wert in Kilometern</param>
		/// <returns>Wert entsprechend der eingestellten Entfernungsart</returns>
		public double getDistance(double km)
		{
			// Only miles are converted, by a factor of 0.621, so 10 km gives 6.21; any other unit
			// returns the value unchanged.
			switch(frouteUnit)
			{
				case Common.RouteUnit.ruKM: 
					return km;
				case Common.RouteUnit.ruMeilen: 
					return km*0.621;
				default: 
					return km;
			}
		}
		#endregion
			
		/// <summary>
		/// Abfragemethode zur Berechnung der Geschwindigkeit für die Ausgabe an den Benutzer
		/// </summary>
		/// <param name="kmh">Wert</param>
		/// <returns>Geschwindigkeit</returns>
		public double getSpeed(double kmh, bool getBaseValue)
		{
			// First converts the distance part as getDistance does, so 30 km/h becomes 18.63 in
			// miles; with getBaseValue true that figure is returned without applying the speed
			// unit.
			double result = kmh;
			switch(frouteUnit)
			{
				case Common.RouteUnit.ruKM: 
					result = kmh;
                    break;
				case Common.RouteUnit.ruMeilen: 
					result = kmh*0.621;
                    break;
			}

            if (getBaseValue)
                return result;

			switch(fspeedUnit)
			{
				case Common.SpeedUnit.suRoutePerHour: 
					return result;
				case Common.SpeedUnit.suMinutePerRoute: 
					// Pace per unit: 30 km/h gives (1/30)*60 = 2 minutes per km, and a speed of 0
					// gives positive infinity through double division.
					return (1 / result) * 60;
				case Common.SpeedUnit.suSecondsPerRoute: 
					// The same pace in seconds: 30 km/h gives 120 seconds per km.
					return (1 / result) * 3600;
				default: 
					return result;
			}
		}

		#region energy
		/// <summary>
		/// Abfragemethode zur Berechnung der Kalorien um den Benutzer in die gewünschte Form umzurechnen.
		/// </summary>
		/// <param name="joule">Wert</param>
		/// <returns>Kalorien in eigestellter Einheit umgerechnet</returns>
		public double getEnergy(double joule)
		{
			// Only the kcal unit converts, multiplying by 0.2388, so 1000 becomes 238.8; other
			// units return the input.
			switch(fenergyUnit)
			{
				case Common.EnergyUnit.euJ: 
					return joule;
				case Common.EnergyUnit.euKCal: 
					return joule*0.2388;
				default:
					return joule;
			}
		}
		#endregion
		#endregion

		#region Eigenschaften

		/// <summary>
		/// Generiert eine Liste der Trainings, zu denen der Benutzer im Besitz der Rechte ist.
		/// </summary>
		/// <returns>List<Training></returns>
		public List<Training> Trainings
		{
			get
			{
				// Each read runs a new database query, with no sort order given.
				return getTrainingData( null );
			}
		}

		/// <summary>
		/// Eigenschaft des Geburstages
		/// </summary>
		public System.DateTime Birthday
		{
			get
			{
				return fbirthday;
			}
			set
			{
				fbirthday = value;
			}
		}
		
		/// <summary>
		/// Eigenschaft des Wohnorts
		/// </summary>
		public String City
		{
			get
			{
				return fcity;
			}
			set
			{
				fcity = value;
			}
		}

		/// <summary>
		/// Eigenschaft der einheit des Energieumsatzes
		/// </summary>
		public Common.EnergyUnit EnergyUnit
		{
			get
			{
				return fenergyUnit;
			}
			set
			{
				fenergyUnit = value;
			}
		}

		/// <summary>
		/// Eigenschaft des Exportverzeichnisses
		/// </summary>
		public String ExportDir
		{
			get
			{
				return fexportDir;
			}
			set
			{
				fexportDir = value;
			}
		}

		/// <summary>
		/// Eigenschaft des Vornamens
		/// </summary>
		public String FirstName
		{
			get
			{
				return ffirstname;
			}
			set
			{
				ffirstname = value;
			}
		}

		public String Alias
		{
			get
			{
				return falias;
			}
			set
			{
				falias = value;
			}
		}

		public String GetAliasOrName()
		{
			// A non-blank alias wins and is returned trimmed, so "  Bob " gives "Bob"; an alias of
			// only spaces falls back to the last name.
			if( falias.Trim() != "" )
			{
				return falias.Trim();
			}
			return fname;
		}

		/// <summary>
		/// Eigenschaft des Geschlechts
		/// </summary>
		public Common.UserGender Gender
		{
			get
			{
				return fgender;
			}
			set
			{
				fgender = value;
			}
		}
		
		/// <summary>
		/// Eigenschaft der Größe
		/// </summary>
		public double Height
		{
			get
			{
				return fheight;
			}
			set
			{
				fheight = value;
			}
		}

		/// <summary>
		/// Eigenschaft der ID
		/// </summary>
		public int ID
		{
			get
			{
				return fid;
			}
			set
			{
				fid = value;
			}
		}

		public String GUID
		{
			get
			{
				return fguid;
			}
			set
			{
				fguid = value;
			}
		}

		public Int64 SyncVersion
		{
			get
			{
				return fsyncVersion;
			}
			set
			{
				fsyncVersion = value;
			}
		}

        public Int64 LastSyncVersion
        {
            get
            {
                return flastSyncVersion;
            }
            set
            {
                flastSyncVersion = value;
            }
        }

		public Boolean SyncUser
		{
			get
			{
				return fSyncUser;
			}
			set
			{
				fSyncUser = value;
			}
		}

		/// <summary>
		/// Eigenschaft der Speicherung <see cref="GARVATRO.Database.Common">MemorySlot<see>
		/// </summary>
		public Common.MemorySlot MemorySlot
		{
			get
			{
				return fmemorySlot;
			}
			set
			{
				fmemorySlot = value;
			}
		}

		/// <summary>
		/// Name des Benutzers.
		/// </summary>
		public String Name
		{
			get
			{
				return fname;
			}
			set
			{
				fname = value;
			}
		}

		/// <summary>
		/// Eigenschaft der übergeordneten Verzeichnisstruktur
		/// </summary>
		public UserGroup Parent
		{
			get
			{
				// Each read builds a new UserGroup and loads it by ParentID; setting it stores
				// only the group's ID.
				return parent();
			}
			set
			{
				setParent(value);
			}
		}

		/// <summary>
		/// Eigenschaft der iD des übergeordneten Verzeichnisses
		/// </summary>
		public int ParentID
		{
			get
			{
				return fpid;
			}
			set
			{
				fpid = value;
			}
		}

		/// <summary>
		/// Eigenschaft der Entfernungseinheiten
		/// </summary>
		public Common.RouteUnit RouteUnit
		{
			get
			{
				return frouteUnit;
			}
			set
			{
				frouteUnit = value;
			}
		}

		/// <summary>
		/// Eigenschaft der Geschwindigkeitseinheit
		/// </summary>
		public Common.SpeedUnit SpeedUnit
		{
			get
			{
				return fspeedUnit;
			}
			set
			{
				fspeedUnit = value;
			}
		}

		/// <summary>
		/// Eigenschaft der Strasse
		/// </summary>
		public String Street
		{
			get
			{
				return fstreet;
			}
			set
			{
				fstreet = value;
			}
		}

		/// <summary>
		/// Eigenschaft des Gewichts
		/// </summary>
		public double Weight
		{
			get
			{
				return fweight;
			}
			set
			{
				fweight = value;
			}
		}

		public Boolean Valid
		{
			get
			{
				// True only for a positive ID, that is once the database has assigned one.
				return valid();
			}
		}

		/// <summary>
		/// Stellt den Ordnernamen des Benutzers bereit und nimmt ihm entgegen
		/// </summary>
		public String FolderName
		{
			get
			{
				return ffolderName;
			}
			set
			{
				ffolderName = value;
			}
		}

		/// <summary>
		/// Stellt die maximal erreichbare Leistung bereit und nimmt diese entgegen
		/// </summary>
		public int LimitPower
		{
			get
			{
				return flimitPower;
			}
			set
			{
				flimitPower = value;
			}
		}

		public bool LimitPowerOn
		{
			get
			{
				// A limit of 0 or below counts as off.
				return flimitPower > 0;
			}
		}

		/// <summary>
		/// Stellt die maximal erreichbare Herzfrequenz bereit nimmt diese entgegen
		/// </summary>
		public int LimitPulse
		{
			get
			{
				return flimitPulse;
			}
			set
			{
				flimitPulse = value;
			}
		}

		/// <summary>
		/// Stellt die minimale Leistung bereit und nimmt diese entgegen
		/// </summary>
		public int MinLimitPower
		{
			get
			{
				return fminLimitPower;
			}
			set
			{
				fminLimitPower = value;
			}
		}

		/// <summary>
		/// Stellt den PowerFactor bereit und nimmt diesen entgegen
		/// </summary>
		public int PowerFactor
		{
			get
			{
				return fpowerFactor;
			}
			set
			{
				fpowerFactor = value;
			}
		}
		
		/// <summary>
		/// Stellt Geschwindigkeit bereit und nimmt sie entgegen
		/// </summary>
		public int LimitSpeed
		{
			get
			{
				return flimitSpeed;
			}
			set
			{
				flimitSpeed = value;
			}
		}

		/// <summary>
		/// Ermittel ob das LimitSpeed gesetzt ist
		/// </summary>
		public bool LimitSpeedOn
		{
			get
			{
				return flimitSpeed > 0;
			}
		}

		public int MaxPulse
		{
			get
			{
				// Computed from the birthday on each read; -1 when the age falls outside 5 to 100.
				return getMaxPulse();
			}
		}

		public int UsedMaxPulse
		{
			get
			{
				// A custom value above 0 overrides the formula; with no custom value and age 40,
				// the result is 220 - 40 = 180.
				int result = fCustomMaxPulse;
				if( result > 0 )
				{
					return result;
				}
				return getMaxPulse();
			}
		}

		public bool HasCustomMaxPulse
		{
			get
			{
				return fCustomMaxPulse > 0;
			}
		}

		public int CustomMaxPulse
		{
			get
			{
				return fCustomMaxPulse;
			}
			set
			{
				fCustomMaxPulse = value;
			}
		}


		public bool EnableGradeFromPitchCross
		{
			get
			{
				return fenableGradeFromPitchCross;
			}
			set
			{
				fenableGradeFromPitchCross = value;
			}
		}

		public String PortalUsername
		{
			get
			{
				return portalUsername;
			}
			set
			{
				portalUsername = value;
			}
		}

		public String PortalPassword
		{
			get
			{
				return portalPassword;
			}
			set
			{
				portalPassword = value;
			}
		}

		public Common.GearSet GearSet
		{
			get
			{
				return fgearSet;
			}
			set
			{
				fgearSet = value;
			}
		}

		public int GearSetInt
		{
			get
			{
				// Integer view of GearSet; the setter casts any int to the enum as it is.
				return (int)fgearSet;
			}
			set
			{
				fgearSet = (Common.GearSet) value;
			}
		}

		public bool UseAutoGear
		{
			get
			{
				return fuseAutoGear;
			}
			set
			{
				fuseAutoGear = value;
			}
		}

		public int MaxPowerAutoGear
		{
			get
			{
				return fmaxPowerAutoGear;
			}
			set
			{
				fmaxPowerAutoGear = value;
			}
		}

		public int LimitPowerCross
		{
			get
			{
				return fLimitPowerCross;
			}
			set
			{
				fLimitPowerCross = value;
			}
		}

		public bool LimitPowerCrossOn
		{
			get
			{
				return this.fLimitPowerCross > 0;
			}
		}

		public int PowerFactorCross
		{
			get
			{
				return this.fPowerFactorCross;
			}
			set
			{
				this.fPowerFactorCross = value;
			}
		}

		public int MinLimitPowerCross
		{
			get
			{
				return this.fMinLimitPowerCross;
			}
			set
			{
				this.fMinLimitPowerCross = value;
			}
		}

		public bool UseAutoGearCross
		{
			get
			{
				return this.fUseAutoGearCross;
			}
			set
			{
				this.fUseAutoGearCross = value;
			}
		}

		public int MaxAutoGearPowerCross
		{
			get
			{
				return this.fMaxAutoGearPowerCross;
			}
			set
			{
				this.fMaxAutoGearPowerCross = value;
			}
		}

		public int Age
		{
			get
			{
				return this.getAge();
			}
		}

		public double BMI
		{
			get
			{
				// BMI is the weight divided by the square of the height in metres, with height
				// held in centimetres, so 80 and 180 give 80 / (1.8 * 1.8) ≈ 24.7. Results are
				// capped at 100, and 0 is returned when weight or height is not positive.
				double result = 0;
				double weight = fweight;
				double height = fheight;
				if( weight > 0.0 && height > 0.0 )
				{
					height = height/100;
					result = weight/(height*height);
					if( result > 100 )
					{
						result = 100;
					}
					else
					{
						if( result < 0 )
						{
							result = 0;
						}
					}
				}
				return result;
			}
		}

		public int WeightInputReminder
		{
			get
			{
				return fWeightInputReminder;
			}
			set
			{
				fWeightInputReminder = value;
			}
		}

		public String Fullname
		{
			get
			{
				return this.ToString();
			}
		}

		public override string ToString()
		{
			return ffirstname + " " + fname;
		}

		public List<UserWeight> UserWeights
		{
			get
			{
				// Queries the database on each read, unlike ImportedWeights, which returns the
				// list that fromBinary filled.
				return _db.getUserWeights( this.fid );
			}
		}

		public Common.SportTypeEnum SportType
		{
			get
			{
				return fSportType;
			}
			set
			{
				fSportType = value;
			}
		}

		public int IdlePulse
		{
			get
			{
				return fidlePulse;
			}
			set
			{
				fidlePulse = value;
			}
		}

		public void addUserWeight( double w )
		{
			// Stores the weight for this user's ID and resets SyncVersion to 0.
			_db.addUserWeight( this.fid, w );
			this.fsyncVersion = 0;
		}

		public DateTime getLastUserWeight()
		{
			return _db.getLastWeight( this.fid );
		}

		public int getTrainingCount( Int64 courseID )
		{
			int result = 0;
			// Returns 0 without querying when the connection is not open.
			if( _db.isOpen() )
			{
				try
				{
					// The shared connection mutex is held for the whole query and released in
					// finally, even when the query throws.
					_db.ConnectionMutex.WaitOne();
					using System.Data.SQLite.SQLiteCommand cmd = _db.Connection.CreateCommand();
					// Values are bound as named parameters rather than inserted into the SQL text.
					cmd.CommandText = "SELECT COUNT(*) FROM Training WHERE PID = @uid AND CourseID = @cid";
					cmd.Parameters.AddWithValue( "uid", this.fid );
					cmd.Parameters.AddWithValue( "cid", courseID );

					using System.Data.SQLite.SQLiteDataReader reader = cmd.ExecuteReader();
					if( reader.Read() )
					{
						// The count is read as decimal and converted through uint to int.
						result = (int)Convert.ToUInt32(reader.GetDecimal( 0 ));
					}
					reader.Close();
				}
				finally
				{
					_db.ConnectionMutex.ReleaseMutex();
				}
			}
			return result;
		}

		public double BFResult
		{
			get
			{
				Training training = null;
				double result = 0;
				// Uses the latest IPN test of this user and returns 0 when there is none or it has
				// no IPN data. The stored value is divided by 1000.0, so 25300 becomes 25.3.
				training = _db.getLatestIPNTest( this.fid );
				if( training != null )
				{
					if( training.WithIPN )
					{
						result = training.IPN.BFResult / 1000.0;
					}
				}
				return result;
			}
		}

		public bool HasIPN
		{
			get
			{
				Training training = null;
				bool result = false;
				// The same lookup as BFResult, reduced to whether the latest test has IPN data.
				training = _db.getLatestIPNTest( this.fid );
				if( training != null )
				{
					if( training.WithIPN )
					{
						result = true;
					}
				}
				return result;
			}
		}

		public String KettFitUsername
		{
			get
			{
				return kettfitUsername;
			}
			set
			{
				kettfitUsername = value;
			}
		}

		public String KettFitPassword
		{
			get
			{
				return kettfitPassword;
			}
			set
			{
				kettfitPassword = value;
			}
		}

		public System.String ExternalKey
		{
			get
			{
				return externalKey;
			}
			set
			{
				externalKey = value;
			}
		}

		public UserTrainingSettings TrainingSettings
		{
			get
			{
				return trainingSettings;
			}
			set
			{
				trainingSettings = value;
			}
		}

		public List<UserZone> Zones
		{
			get
			{
				// Returns the live list, so changes made through it affect what updateZones and
				// the export methods see.
				return zones;
			}
		}

		public List<UserWeight> ImportedWeights
		{
			get
			{
				// Null until fromBinary runs.
				return weightData;
			}
		}

		public String HeartRateDevice
		{
			get
			{
				return heartRateDevice;
			}
			set
			{
				heartRateDevice = value;
			}
		}

		#endregion

		#region private Methoden

		/// <summary>
		/// Diese Methode lädt das übergeordnete Verzeichnis
		/// </summary>
		/// <returns>UserGroup</returns>
		private UserGroup parent()
		{
			// A new group object is built on every call and loaded by fpid.
			UserGroup parent = new UserGroup( _db );
			parent.getUserGroup( fpid );

			return parent;
		}

		/// <summary>
		/// Diese Methode speichert den übergeordnete Verzeichnis
		/// </summary>
		private void setParent(UserGroup parent)
		{
			// A null group clears the link to -1.
			if( !ReferenceEquals( parent, null ) )
				fpid = parent.ID;
			else
				fpid = -1;
		}

		/// <summary>
		/// Diese Methode überprüft, ob der Benutzer eine gültige ID besitzt.
		/// </summary>
		/// <returns>Boolean</returns>
		private Boolean valid()
		{
			Boolean result = fid > 0;
			return result;
		}

		private int getMaxPulse()
		{
			// Uses 220 minus the age only for ages 5 through 100, so age 30 gives 190 and age 4
			// gives -1.
			int age = this.getAge();

			int result = -1;
			if( ( age > 4 ) && ( age <= 100 ) )
			{
				result = 220 - age;
			}
			return result;
		}

		private int getAge()
		{
			int result = -1;
			try
			{
				// Age is the difference in years, reduced by one while this year's birthday has
				// not yet come; a gap of 34 years read before the birthday gives 33.
				result = System.DateTime.Now.Year - fbirthday.Year;
				// For a 29 February birthday in a non-leap year this constructor throws, and the
				// catch leaves the plain year difference as the result.
				System.DateTime now = new DateTime(System.DateTime.Now.Year, this.fbirthday.Month, this.fbirthday.Day);
				System.TimeSpan diff = System.DateTime.Now - now;
				// diff is negative only while today is before this year's birthday; on the
				// birthday itself the new age already counts.
				if (diff.TotalDays < 0)
				{
					result--;
				}
			}
			catch (Exception /*e*/)
			{}
			return result;
		}
		#endregion

	}
}
