/*
 * Mirrors one row of the PortalTracks table, keyed by CourseID, and writes it back through the
 * insert, update and deleteObject overrides. Each of these takes ConnectionMutex, builds one
 * parameterized SQLite command, joins it to Transaction when that is set, runs it and releases the
 * mutex in a finally block, so these statements do not interleave with other holders of that
 * mutex. The properties only store and return values, and nothing reaches the database until one
 * of the three writers is called. A track counts as Valid only while CourseID is non-zero, and
 * deleteObject ends by resetting it to zero.
 */
using System;

namespace GARVATRO.Database
{
    public class PortalTrack : QueueObject
    {
		/// <summary>
		/// Starts with CourseID 0, so the object is not Valid until a course id is assigned, and
		/// insert would otherwise store the row under 0.
		/// </summary>
		public PortalTrack(DB database) : base(database)
        {
			_id = 0;
		}

        /// <summary>
        /// Same starting state as the other constructor, but without passing a database to the base
        /// class.
        /// </summary>
        public PortalTrack()
        {
            _id = 0;
        }
        
        /// <summary>
        /// Rewrites every stored column of the row whose CourseID equals the current id. CourseID
        /// itself appears only in the WHERE clause, so this method cannot move a row to a new key.
        /// The affected-row count from ExecuteNonQuery is ignored, so when no row has that id the
        /// call changes nothing and reports nothing.
        /// </summary>
        public override void update()
        {
            try
            {
                // Blocks until no other thread holds the mutex; the finally below releases it
                // whether the command succeeds or throws.
                em.ConnectionMutex.WaitOne();

                using System.Data.SQLite.SQLiteCommand cmd = em.Connection.CreateCommand();

                // Without a transaction the command runs on its own in SQLite's autocommit mode;
                // with one, the change lasts only if that transaction is committed.
                if (Transaction != null)
                {
                    cmd.Transaction = Transaction;
                }

                // The SQL is built in pieces, and each piece ends with a space or a comma and
                // space so the joined text stays valid. Every @name here needs a matching
                // parameter below.
                cmd.CommandText = "UPDATE PortalTracks SET AuthorID = @AuthorID, AuthorUsername = @AuthorUsername, AuthorTeamID = @AuthorTeamID, ";
                cmd.CommandText += "AuthorTeamShortName = @AuthorTeamShortName, Title = @Title, Type = @Type, Length = @Length, Description = @Description, ";
                cmd.CommandText += "DownloadURL = @DownloadURL, StartX = @StartX, StartY = @StartY, TitleEN = @TitleEN, DescriptionEN = @DescriptionEN, Country = @Country, ";
                cmd.CommandText += "HeightDiff = @HeightDiff, MaxGrade = @MaxGrade, MinGrade = @MinGrade, HasRLV = @HasRLV, CountryUID = @CountryUID, CountryISO2 = @CountryISO2, ";
                cmd.CommandText += "CountryISO3 = @CountryISO3, CountryISONr = @CountryISONr, CountryParentTrISONr = @CountryParentTrISONr, CountryCapital = @CountryCapital, ";
                cmd.CommandText += "CountryShortEN = @CountryShortEN, CountryShortDE = @CountryShortDE, HeightUp = @HeightUp, HeightDown = @HeightDown, HasMap = @HasMap, GUID = @GUID, Changed = @Changed ";
                cmd.CommandText += "WHERE CourseID = @id";

                cmd.Parameters.AddWithValue("AuthorID", _authorID);
                cmd.Parameters.AddWithValue("AuthorUsername", _authorUsername);
                cmd.Parameters.AddWithValue("AuthorTeamID", _authorTeamID);
                cmd.Parameters.AddWithValue("AuthorTeamShortName", _authorTeamShortName);
                cmd.Parameters.AddWithValue("Title", _title);
                cmd.Parameters.AddWithValue("Type", _type);
                cmd.Parameters.AddWithValue("Length", _length);
                cmd.Parameters.AddWithValue("Description", _description);
                cmd.Parameters.AddWithValue("DownloadURL", _downloadURL);
                cmd.Parameters.AddWithValue("StartX", _startX);
                cmd.Parameters.AddWithValue("StartY", _startY);
                cmd.Parameters.AddWithValue("TitleEN", _titleEN);
                cmd.Parameters.AddWithValue("DescriptionEN", _descriptionEN);
                cmd.Parameters.AddWithValue("Country", _country);
                cmd.Parameters.AddWithValue("HeightDiff", _heightDiff);
                cmd.Parameters.AddWithValue("MaxGrade", _maxGrade);
                cmd.Parameters.AddWithValue("MinGrade", _minGrade);
                // SQLite has no boolean column type, so the flag is stored as the integer 1 or 0;
                // HasMap below is handled the same way.
                cmd.Parameters.AddWithValue("HasRLV", _hasRLV ? 1 : 0);
                cmd.Parameters.AddWithValue("CountryUID", _countryUID);
                cmd.Parameters.AddWithValue("CountryISO2", _countryISO2);
                cmd.Parameters.AddWithValue("CountryISO3", _countryISO3);
                cmd.Parameters.AddWithValue("CountryISONr", _countryISONR);
                cmd.Parameters.AddWithValue("CountryParentTrISONr", _countryParentTRISONR);
                cmd.Parameters.AddWithValue("CountryCapital", _countryCapital);
                cmd.Parameters.AddWithValue("CountryShortEN", _countryShortEN);
                cmd.Parameters.AddWithValue("CountryShortDE", _countryShortDE);
                cmd.Parameters.AddWithValue("HeightUp", _heightUp);
                cmd.Parameters.AddWithValue("HeightDown", _heightDown);
                cmd.Parameters.AddWithValue("HasMap", _hasMap ? 1 : 0);
                cmd.Parameters.AddWithValue("GUID", _guid);
                // Changed is stored as text with a 24-hour clock and whole seconds. Fractions of a
                // second are dropped and no time-zone marker is written, so a value read back can
                // differ from the one held here by under a second.
                cmd.Parameters.AddWithValue("Changed", Changed.ToString("yyyy-MM-dd HH:mm:ss"));

                // The key goes into the WHERE clause only, so it must be the value the row was
                // inserted with.
                cmd.Parameters.AddWithValue("id", _id);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                em.ConnectionMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Like update and insert, this takes the connection mutex.
        /// </summary>
        public override void deleteObject()
        {
            // Removes the row whose CourseID equals the current id; as with update, when no row
            // matches nothing happens and nothing is reported.
            try
            {
                em.ConnectionMutex.WaitOne();

                using System.Data.SQLite.SQLiteCommand cmd = em.Connection.CreateCommand();

                if (Transaction != null)
                {
                    cmd.Transaction = Transaction;
                }

                cmd.CommandText = "DELETE FROM PortalTracks WHERE CourseID = @id";
                cmd.Parameters.AddWithValue("id", _id);
                cmd.ExecuteNonQuery();
                // Zeroing the id only after the delete has run makes Valid false and keeps a later
                // update or delete on this object from naming the removed row; if ExecuteNonQuery
                // throws, the id is kept.
                _id = 0;
            }
            finally
            {
                em.ConnectionMutex.ReleaseMutex();
            }
        }

		/// <summary>
		/// Adds a new row carrying every field, including CourseID taken from the current id, so
		/// the caller must set CourseID first because no key is generated here. With the id still
		/// at its starting 0, the row is written under CourseID 0.
		/// </summary>
		public override void insert()
        {
            try
            {
                em.ConnectionMutex.WaitOne();

                using System.Data.SQLite.SQLiteCommand cmd = em.Connection.CreateCommand();

                if (Transaction != null)
                {
                    cmd.Transaction = Transaction;
                }

                // The column list and the VALUES list must keep the same order and count, 32
                // entries each. Adding a column means adding it to both lists, to the update text
                // and to both parameter lists.
                cmd.CommandText = "INSERT INTO PortalTracks (CourseID, AuthorID, AuthorUsername, AuthorTeamID, AuthorTeamShortName, Title, Type, Length, ";
                cmd.CommandText += "Description, DownloadURL, StartX, StartY, TitleEN, DescriptionEN, Country, HeightDiff, MaxGrade, MinGrade, HasRLV, ";
                cmd.CommandText += "CountryUID, CountryISO2, CountryISO3, CountryISONr, CountryParentTrISONr, CountryCapital, CountryShortEN, CountryShortDE, ";
                cmd.CommandText += "HeightUp, HeightDown, HasMap, GUID, Changed) VALUES (";
                cmd.CommandText += "@CourseID, @AuthorID, @AuthorUsername, @AuthorTeamID, @AuthorTeamShortName, @Title, @Type, @Length, ";
                cmd.CommandText += "@Description, @DownloadURL, @StartX, @StartY, @TitleEN, @DescriptionEN, @Country, @HeightDiff, @MaxGrade, @MinGrade, @HasRLV, ";
                cmd.CommandText += "@CountryUID, @CountryISO2, @CountryISO3, @CountryISONr, @CountryParentTrISONr, @CountryCapital, @CountryShortEN, @CountryShortDE, ";
                cmd.CommandText += "@HeightUp, @HeightDown, @HasMap, @GUID, @Changed)";
                cmd.Parameters.AddWithValue("CourseID", _id);
                cmd.Parameters.AddWithValue("AuthorID", _authorID);
                cmd.Parameters.AddWithValue("AuthorUsername", _authorUsername);
                cmd.Parameters.AddWithValue("AuthorTeamID", _authorTeamID);
                cmd.Parameters.AddWithValue("AuthorTeamShortName", _authorTeamShortName);
                cmd.Parameters.AddWithValue("Title", _title);
                cmd.Parameters.AddWithValue("Type", _type);
                cmd.Parameters.AddWithValue("Length", _length);
                cmd.Parameters.AddWithValue("Description", _description);
                cmd.Parameters.AddWithValue("DownloadURL", _downloadURL);
                cmd.Parameters.AddWithValue("StartX", _startX);
                cmd.Parameters.AddWithValue("StartY", _startY);
                cmd.Parameters.AddWithValue("TitleEN", _titleEN);
                cmd.Parameters.AddWithValue("DescriptionEN", _descriptionEN);
                cmd.Parameters.AddWithValue("Country", _country);
                cmd.Parameters.AddWithValue("HeightDiff", _heightDiff);
                cmd.Parameters.AddWithValue("MaxGrade", _maxGrade);
                cmd.Parameters.AddWithValue("MinGrade", _minGrade);
                cmd.Parameters.AddWithValue("HasRLV", _hasRLV ? 1 : 0);
                cmd.Parameters.AddWithValue("CountryUID", _countryUID);
                cmd.Parameters.AddWithValue("CountryISO2", _countryISO2);
                cmd.Parameters.AddWithValue("CountryISO3", _countryISO3);
                cmd.Parameters.AddWithValue("CountryISONr", _countryISONR);
                cmd.Parameters.AddWithValue("CountryParentTrISONr", _countryParentTRISONR);
                cmd.Parameters.AddWithValue("CountryCapital", _countryCapital);
                cmd.Parameters.AddWithValue("CountryShortEN", _countryShortEN);
                cmd.Parameters.AddWithValue("CountryShortDE", _countryShortDE);
                cmd.Parameters.AddWithValue("HeightUp", _heightUp);
                cmd.Parameters.AddWithValue("HeightDown", _heightDown);
                cmd.Parameters.AddWithValue("HasMap", _hasMap ? 1 : 0);
                cmd.Parameters.AddWithValue("GUID", _guid);
                // Uses the same text format as update, so both writers store Changed the same way.
                cmd.Parameters.AddWithValue("Changed", Changed.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.ExecuteNonQuery();
            }
            finally
            {
                em.ConnectionMutex.ReleaseMutex();
            }
		}

        /// <summary>
        /// Left empty, so this type does no extra work when execute is called; its database writes
        /// happen only in insert, update and deleteObject.
        /// </summary>
        public override void execute()
        {
        }

        /// <summary>
        /// True while CourseID is non-zero; it does not check that a matching row exists.
        /// </summary>
        public bool Valid
        {
            get { return valid(); }
        }

        /// <summary>
        /// Unsigned 64-bit key that insert writes and that update and deleteObject match on; a
        /// successful delete resets it to 0.
        /// </summary>
        public ulong CourseID
        {
            set { _id = value; }
            get { return _id; }
        }

        public int AuthorID
        {
            set { _authorID = value; }
            get { return _authorID; }
        }

        public string AuthorUsername
        {
            set { _authorUsername = value; }
            get { return _authorUsername; }
        }

        public long AuthorTeamID
        {
            set { _authorTeamID = value; }
            get { return _authorTeamID; }
        }

        public string AuthorTeamShortName
        {
            set { _authorTeamShortName = value; }
            get { return _authorTeamShortName; }
        }

        public string Title
        {
            set { _title = value; }
            get { return _title; }
        }
        
        public uint Type
        {
            set { _type = value; }
            get { return _type; }
        }

        public double Length
        {
            set { _length = value; }
            get { return _length; }
        }

        public string Description
        {
            set { _description = value; }
            get { return _description; }
        }

        public string DownloadURL
        {
            set { _downloadURL = value; }
            get { return _downloadURL; }
        }

        public double StartX
        {
            set { _startX = value; }
            get { return _startX; }
        }

        public double StartY
        {
            set { _startY = value; }
            get { return _startY; }
        }

        public string TitleEN
        {
            set { _titleEN = value; }
            get { return _titleEN; }
        }

        public string DescriptionEN
        {
            set { _descriptionEN = value; }
            get { return _descriptionEN; }
        }

        public string Country
        {
            set { _country = value; }
            get { return _country; }
        }

        public double HeightDiff
        {
            set { _heightDiff = value; }
            get { return _heightDiff; }
        }

        public double MaxGrade
        {
            set { _maxGrade = value; }
            get { return _maxGrade; }
        }

        public double MinGrade
        {
            set { _minGrade = value; }
            get { return _minGrade; }
        }

        public bool HasRLV
        {
            set { _hasRLV = value; }
            get { return _hasRLV; }
        }

        public int CountryUID
        {
            set { _countryUID = value; }
            get { return _countryUID; }
        }

        public string CountryISO2
        {
            set { _countryISO2 = value; }
            get { return _countryISO2; }
        }

        public string CountryISO3
        {
            set { _countryISO3 = value; }
            get { return _countryISO3; }
        }

        public int CountryISONr
        {
            set { _countryISONR = value; }
            get { return _countryISONR; }
        }

        public int CountryParentTrISONr
        {
            set { _countryParentTRISONR = value; }
            get { return _countryParentTRISONR; }
        }

        public string CountryCapital
        {
            set { _countryCapital = value; }
            get { return _countryCapital; }
        }

        public string CountryShortEN
        {
            set { _countryShortEN = value; }
            get { return _countryShortEN; }
        }

        public string CountryShortDE
        {
            set { _countryShortDE = value; }
            get { return _countryShortDE; }
        }

        public double HeightUp
        {
            set { _heightUp = value; }
            get { return _heightUp; }
        }

        public double HeightDown
        {
            set { _heightDown = value; }
            get { return _heightDown; }
        }

        public bool HasMap
        {
            set { _hasMap = value; }
            get { return _hasMap; }
        }

        public string GUID
        {
            set { _guid = value; }
            get { return _guid; }
        }

        /// <summary>
        /// None of the writers sets this value, so callers must fill it before insert or update;
        /// otherwise the DateTime default is written.
        /// </summary>
        public DateTime Changed
        {
            set { _changed = value; }
            get { return _changed; }
        }

        /// <summary>
        /// Zero is the only id treated as invalid; any other value passes, including one with no
        /// stored row.
        /// </summary>
        private bool valid()
        {
            return _id != 0;
        }

        // Membervariablen
        private ulong _id;
		/// <summary>
		/// These fields map one to one onto the PortalTracks columns of the same names in both
		/// insert and update; _id, declared above, maps to CourseID.
		/// </summary>
		private int _authorID;
		private string _authorUsername;
		private long _authorTeamID;
		private string _authorTeamShortName;
		private string _title;
		private uint _type;
		private double _length;
		private string _description;
		private string _downloadURL;
		private double _startX;
		private double _startY;
		private string _titleEN;
		private string _descriptionEN;
		private string _country;
		private double _heightDiff;
		private double _maxGrade;
		private double _minGrade;
		private bool _hasRLV;
        private int _countryUID;
		private string _countryISO2;
        private string _countryISO3;
        private int _countryISONR;
        private int _countryParentTRISONR;
        private string _countryCapital;
        private string _countryShortEN;
        private string _countryShortDE;
        private double _heightUp;
        private double _heightDown;
        private bool _hasMap;
        private string _guid;
        /// <summary>
        /// Backs Changed; only its text form, with whole seconds, reaches the database.
        /// </summary>
        private DateTime _changed;
    }


}
