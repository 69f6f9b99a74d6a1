/*
 * Plain record of one track's sync state: a record ID, a PID, the CourseID, a GUID, a version
 * number, a modified time and a deleted flag, with no database access of its own.
 */
using System;
namespace GARVATRO.Database
{
	
	public class TrackSync 
	{
		/// <summary>
		/// IDs start at -1, Version at 0, GUID at an empty string and Deleted at false; Modified is
		/// not set, so it keeps the DateTime default.
		/// </summary>
		public TrackSync() 
		{
            fID = -1;
            fpid = -1;
            fCourseID = -1;
            fVersion = 0;
            fGUID = "";
            fDeleted = false;
		}

		public long ID
		{
			get { return fID; }
			set { fID = value; }
		}

		public int PID
		{
            get { return fpid; }
            set { fpid = value; }
		}

        public long CourseID
        {
            get { return fCourseID; }
            set { fCourseID = value; }
        }

        public String GUID
        {
            get { return fGUID; }
            set { fGUID = value; }
        }

        public long Version
        {
            get { return fVersion; }
            set { fVersion = value; }
        }

        public DateTime Modified
        {
            get { return fModified; }
            set { fModified= value; }
        }

        public bool Deleted
        {
            get { return fDeleted; }
            set { fDeleted = value; }
        }

        private long fID;
        private int fpid;
        private long fCourseID;
        private String fGUID;
        private long fVersion;
        private DateTime fModified;
        private bool fDeleted;
	}
}
