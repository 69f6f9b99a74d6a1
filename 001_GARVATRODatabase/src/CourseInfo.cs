/*
 * Holds one CourseInfo table row in memory: a user ID, a course ID, the last-use time in local and
 * UTC form, a finished flag, and the last point, time and training ID. Loading, inserting and
 * deleting go through the DB object the record was built with. update writes the columns itself,
 * inside the queue's transaction when one is set. The related User and Training objects are loaded
 * lazily from the stored IDs and cached until those IDs change.
 */
using System;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using PELLERIX.Common;
using PELLERIX.Binary;


namespace GARVATRO.Database {
    public class CourseInfo : QueueObject {
        private DB _db;
        private int fid;
        private int fuser;
        private string fcourseID;
        private DateTime flastUse;
        private DateTime flastUseUTC;
        private bool ffinished;
        private int flastPoint;
        private int flastTime;
        private int flastTraining;
        /// <summary>
        /// These two caches back LastTraining and ParentUser. Null means not loaded yet, and every
        /// setter that changes fuser or flastTraining resets its cache, so the next read loads from
        /// the new ID.
        /// </summary>
        private Training _lastTraining;
        private User _parent;

        /// <summary>
        /// Copies the stored column values but not the cached User and Training, so the copy loads
        /// its own on first access.
        /// </summary>
        public CourseInfo(CourseInfo cinfo) {
            // Every constructor refuses to run before Common is initialized.
            if (!Common.Initialized) throw new Exception("NOT INITIALIZED!");
            _db = cinfo._db;
            fid = cinfo.fid;
            fuser = cinfo.fuser;
            fcourseID = cinfo.fcourseID;
            flastUse = cinfo.flastUse;
            flastUseUTC = cinfo.flastUseUTC;
            ffinished = cinfo.ffinished;
            flastPoint = cinfo.flastPoint;
            flastTime = cinfo.flastTime;
            flastTraining = cinfo.flastTraining;
            _lastTraining = null;
            _parent = null;
        }
        public CourseInfo(DB database) {
            if (!Common.Initialized) throw new Exception("NOT INITIALIZED!");
            _db = database;
            // -1 marks an unsaved record. Valid tests fid > 0, so an ID of 0 is also invalid.
            // flastUse and flastUseUTC keep DateTime's default of 0001-01-01, which update would
            // write as "0001-01-01 00:00:00" unless LastUse is set first.
            fid = -1;
            fuser = -1;
            fcourseID = "";
            ffinished = false;
            flastPoint = 0;
            flastTime = 0;
            flastTraining = -1;
            _lastTraining = null;
            _parent = null;
        }
        public CourseInfo() {
            if (!Common.Initialized) throw new Exception("NOT INITIALIZED!");
            // Same defaults as the DB constructor, but bound to the shared DB.Instance.
            _db = DB.Instance;
            fid = -1;
            fuser = -1;
            fcourseID = "";
            ffinished = false;
            flastPoint = 0;
            flastTime = 0;
            flastTraining = -1;
            _lastTraining = null;
            _parent = null;
        }
        public override void insert() { _db.newInfo(this); }
        /// <summary>
        /// Writes every column back under the connection mutex. A database error reaches the caller
        /// (in the queue it rolls back the batch), and the command is disposed either way.
        /// </summary>
        public override void update() {
            try {
                _db.ConnectionMutex.WaitOne();
                using SQLiteCommand cmd = _db.Connection.CreateCommand();
                // Joining the queue's transaction makes this write commit or roll back with the
                // rest of the batch.
                if (Transaction != null) cmd.Transaction = Transaction;
                cmd.CommandText = "UPDATE CourseInfo SET ";
                cmd.CommandText += "User = @User, CourseID = @CourseID, LastUse = @LastUse, Finished = @Finished, ";
                cmd.CommandText += "LastPoint = @LastPoint, LastTime = @LastTime, LastTraining = @LastTraining, LastUseUTC = @LastUseUTC WHERE ID = @id";
                cmd.Parameters.AddWithValue("User", fuser);
                cmd.Parameters.AddWithValue("CourseID", fcourseID);
                // The format drops fractional seconds and the DateTime Kind; 14:05:09.750 is
                // stored as 14:05:09. Finished is stored as integer 1 or 0.
                cmd.Parameters.AddWithValue("LastUse", flastUse.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("LastUseUTC", flastUseUTC.ToString("yyyy-MM-dd HH:mm:ss"));
                int finished = ffinished ? 1 : 0;
                cmd.Parameters.AddWithValue("Finished", finished);
                cmd.Parameters.AddWithValue("LastPoint", flastPoint);
                cmd.Parameters.AddWithValue("LastTime", flastTime);
                cmd.Parameters.AddWithValue("LastTraining", flastTraining);
                // Rows are matched by ID alone, so a record still at fid -1 changes no row unless
                // one has ID -1.
                cmd.Parameters.AddWithValue("id", fid);
                cmd.ExecuteNonQuery();
            }
            finally {
                _db.ConnectionMutex.ReleaseMutex();
            }
        }
        public override void deleteObject() { _db.deleteInfo(fid); }
        public override void execute() { }

        public int ID { get { return fid; } set { fid = value; } }
        /// <summary>
        /// The setter keeps only the user's ID, or -1 for an invalid user, and drops the cached
        /// User. A null value throws when Valid is read.
        /// </summary>
        public User ParentUser { get { return getUser(); } set { _parent = null; if (value.Valid) fuser = value.ID; else fuser = -1; } }
        public int ParentID { get { return fuser; } set { fuser = value; _parent = null; } }
        public string CourseID { get { return fcourseID; } set { fcourseID = value; } }
        /// <summary>
        /// Setting either time also sets the other, so both describe the same instant. In a UTC+2
        /// zone, LastUse = 12:00 gives LastUseUTC = 10:00. ToUniversalTime treats an Unspecified
        /// Kind as local.
        /// </summary>
        public DateTime LastUse { get { return flastUse; } set { flastUse = value; flastUseUTC = value.ToUniversalTime(); } }
        public DateTime LastUseUTC { get { return flastUseUTC; } set { flastUseUTC = value; flastUse = flastUseUTC.ToLocalTime(); } }
        public bool Finished { [return: MarshalAs(UnmanagedType.U1)] get { return ffinished; } [param: MarshalAs(UnmanagedType.U1)] set { ffinished = value; } }
        public int LastPoint { get { return flastPoint; } set { flastPoint = value; } }
        public int LastTime { get { return flastTime; } set { flastTime = value; } }
        /// <summary>
        /// Keeps only the training's ID, or -1 for an invalid one, and clears the cached Training.
        /// </summary>
        public Training LastTraining { get { return lastTraining(); } set { _lastTraining = null; if (value.Valid) flastTraining = value.ID; else flastTraining = -1; } }
        public int LastTrainingID { get { return flastTraining; } set { flastTraining = value; _lastTraining = null; } }
        public bool Valid { [return: MarshalAs(UnmanagedType.U1)] get { return fid > 0; } }

        public void getByID(int id) { _db.getInfo(id, this); }
        public void getByCourseAndUser(string courseID, User user) { _db.getInfoByCourseAndUser(courseID, user.ID, this); }
        /// <summary>
        /// The raw setters change one time without adjusting the other, unlike LastUse and
        /// LastUseUTC.
        /// </summary>
        internal void setLastUseRaw(DateTime dt) { flastUse = dt; }
        internal void setLastUseUTCRaw(DateTime dt) { flastUseUTC = dt; }
        /// <summary>
        /// Loads the User for fuser once and reuses it until ParentID or ParentUser resets the
        /// cache. getUser is called even when fuser is -1.
        /// </summary>
        User getUser() {
            if (_parent != null) return _parent;
            _parent = new User(_db);
            _parent.getUser(fuser);
            return _parent;
        }
        void setUser(User user) {
            _parent = null;
            if (user.Valid) fuser = user.ID; else fuser = -1;
        }
        /// <summary>
        /// Same lazy pattern as getUser, keyed by flastTraining.
        /// </summary>
        Training lastTraining() {
            if (_lastTraining != null) return _lastTraining;
            _lastTraining = new Training(_db);
            _lastTraining.getTraining(flastTraining);
            return _lastTraining;
        }
        void setLastTraining(Training training) {
            _lastTraining = null;
            if (training.Valid) flastTraining = training.ID; else flastTraining = -1;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        bool valid() { return fid > 0; }
    }
}
