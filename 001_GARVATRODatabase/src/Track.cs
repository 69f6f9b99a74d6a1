/*
 * Maps one stored course track, made up of IDs, GUID, name, type, descriptive text, file location,
 * start point, flags and grade and height figures, onto an object whose load, create, update and
 * delete calls all go through the bound DB object. The DB methods receive this same instance and
 * either fill it or read it, so a Track is both the query target and the result. Language strings
 * are never held here; each access goes to the database, keyed by TrackID. The file also defines
 * TrainingStats, a value type that holds summary figures for one training, each with average,
 * maximum and minimum.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GARVATRO.Database
{
    /// <summary>
    /// A track counts as valid only with a positive TrackID and a known course type. Constructors
    /// start with neither set, so a fresh object is invalid until loaded or filled.
    /// </summary>
    public class Track
    {
        private DB _db;

        private long fTrackID;
        private long fCourseID;
        private long fUserID;
        private String fGUID;
        private String fName;
        /// <summary>
        /// Defaults to ctUnknown, which by itself keeps Valid false.
        /// </summary>
        private Common.CourseType fType;
        private double fLength;
        private String fComment1;
        private String fComment2;
        private String fCountry;
        private String fFilePath;  
        private DBPoint2D fStart;
        private DateTime fModified;
        private bool fOnlineCourse;
        private String fVirtualDirectory;
        private bool fCustomizable;
        private bool fhasRLV;

        /// <summary>
        /// These start as NaN to mean "no value yet". Test them with double.IsNaN, because NaN
        /// never compares equal, not even to itself.
        /// </summary>
        private double minGrade;
        private double maxGrade;
        private double heightDiff;
        private double heightUp;
        private double heightDown;

        /// <summary>
        /// Binds to the given database object. Every later load, save and language-string call goes
        /// through it.
        /// </summary>
        public Track(DB database)
        {
            if (!Common.Initialized)
                throw new Exception("NOT INITIALIZED!");

            _db = database;
            fTrackID = -1;
            fCourseID = -1;
            fUserID = -1;
            fLength = 0;
            fGUID = "";
            fOnlineCourse = false;
            fCustomizable = false;
            fhasRLV = false;
            fType = Common.CourseType.ctUnknown;
            // newTrack and updateTrack store Start.X and Start.Y, so a new track starts at 0,0.
            fStart = new DBPoint2D(0, 0);

            minGrade = double.NaN;
            maxGrade = double.NaN;
            heightDiff = double.NaN;
            heightUp = double.NaN;
            heightDown = double.NaN;
        }

        /// <summary>
        /// Same defaults as the other constructor, but binds to the shared DB.Instance.
        /// </summary>
        public Track()
        {
            if (!Common.Initialized)
                throw new Exception("NOT INITIALIZED!");
            
            _db = DB.Instance;
            fTrackID = -1;
            fCourseID = -1;
            fUserID = -1;
            fGUID = "";
            fLength = 0;
            fOnlineCourse = false;
            fCustomizable = false;
            fhasRLV = false;
            fType = Common.CourseType.ctUnknown;
            // newTrack and updateTrack store Start.X and Start.Y, so a new track starts at 0,0.
            fStart = new DBPoint2D(0, 0);

            minGrade = double.NaN;
            maxGrade = double.NaN;
            heightDiff = double.NaN;
            heightUp = double.NaN;
            heightDown = double.NaN;
        }

        /// <summary>
        /// Sends this whole object to the DB, which reads the current property values. It relies on
        /// TrackID naming the stored row.
        /// </summary>
        public void updateTrack()
        {
            _db.updateTrack(this);
        }

        /// <summary>
        /// Passes this object to the DB for insertion. Set the properties first, because the DB
        /// reads them from this instance.
        /// </summary>
        public void createTrack()
        {
            _db.newTrack(this);
        }

        /// <summary>
        /// Removes the stored row by TrackID, then clears CourseID and the course type so Valid
        /// turns false. TrackID itself keeps its old value.
        /// </summary>
        public void deleteTrack()
        {
            _db.deleteTrack(fTrackID);
            fCourseID = -1;
            fType = Common.CourseType.ctUnknown;
        }

        /// <summary>
        /// This and the two lookups below fill this instance in place through the DB and return
        /// nothing. Check the properties afterwards to see what was loaded.
        /// </summary>
        public void getByTrackID(long id)
        {
            _db.getTrack(id, this);
        }

        public void getByGUID(String guid)
        {
            _db.getTrackByGUID(guid, this);
        }

        public void getByCourseID(long id)
        {
            _db.getTrackByCourseID(id, this);
        }

        public bool Valid
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return valid(); }
        }

        /// <summary>
        /// Each get queries the database and each set writes to it, using the current TrackID.
        /// Changes made to a returned list are not stored until the list is assigned back.
        /// </summary>
        public List<TrackLangString> LangStrings
        {
            get { return getLangStrings(); }
            set { updateLangStrings(value); }
        }

        public long TrackID
        {
            get { return fTrackID; }
            set { fTrackID = value; }
        }

        public long CourseID
        {
            get { return fCourseID; }
            set { fCourseID = value; }
        }

        public long UserID
        {
            get { return fUserID; }
            set { fUserID = value; }
        }

        public String GUID
        {
            get { return fGUID; }
            set { fGUID = value; }
        }

        public String Name
        {
            get { return fName; }
            set { fName = value; }
        }

        public Common.CourseType CourseType
        {
            get { return fType; }
            set { fType = value; }
        }

        public double Length
        {
            get { return fLength; }
            set { fLength = value; }
        }

        public String Comment1
        {
            get { return fComment1; }
            set { fComment1 = value; }
        }

        public String Comment2
        {
            get { return fComment2; }
            set { fComment2 = value; }
        }

        public String Country
        {
            get { return fCountry; }
            set { fCountry = value; }
        }

        public String FilePath
        {
            get { return fFilePath; }
            set { fFilePath = value;}
        }

        public DBPoint2D Start
        {
            get { return fStart; }
            set { fStart = value; }
        }

        public DateTime Modified
        {
            get { return fModified; }
            set { fModified = value; }
        }

        public bool OnlineCourse
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return fOnlineCourse; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { fOnlineCourse = value; }
        }

        public String VirtualDirectory
        {
            get { return fVirtualDirectory; }
            set { fVirtualDirectory = value; }
        }

        public bool Customizable
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return fCustomizable; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { fCustomizable = value; }
        }

        public bool HasRLV
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return fhasRLV; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { fhasRLV = value; }
        }       
        
        /// <summary>
        /// Returns Name, which is null until a name is assigned or loaded, because neither
        /// constructor sets it.
        /// </summary>
        public override string ToString()
        {
            return fName;
        }

        /// <summary>
        /// Example: a loaded track with TrackID 0 is invalid here, because the check is greater
        /// than 0, not greater than -1.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool valid()
        {
            if (fTrackID > 0 && fType != Common.CourseType.ctUnknown)
                return true;
            return false;
        }

        private List<TrackLangString> getLangStrings()
        {
            return _db.getTrackLangStrings(fTrackID);
        }

        private void updateLangStrings(List<TrackLangString> langStrings)
        {
            _db.updateTrackLangStrings(fTrackID, langStrings);
        }

        /// <summary>
        /// This and the four height figures below only store what callers assign. NaN from the
        /// constructors means nothing has been set.
        /// </summary>
        public double MinGrade
        {
            get { return minGrade; }
            set { minGrade = value; }
        }

        public double MaxGrade
        {
            get { return maxGrade; }
            set { maxGrade = value; }
        }

        public double HeightDifference
        {
            get { return heightDiff; }
            set { heightDiff = value; }
        }

        public double HeightUp
        {
            get { return heightUp; }
            set { heightUp = value; }
        }

        public double HeightDown
        {
            get { return heightDown; }
            set { heightDown = value; }
        }

    }

    /// <summary>
    /// Being a struct, it is copied on assignment and when passed by value. Setting a property on a
    /// copy leaves the original unchanged.
    /// </summary>
    public struct TrainingStats
    {
        /// <summary>
        /// Backs PID. Valid treats only positive values as a real record.
        /// </summary>
        private int pid;
        private int fduration;
        private double fdistance;
        private double fenergyuse;

        private int fstrokes;

        private double fpower_avg;
        private double fpower_max;
        private double fpower_min;

        private int fbrakelevel_avg;
        private int fbrakelevel_max;
        private int fbrakelevel_min;

        /// <summary>
        /// The average is a double, but the extremes are ints. The same holds for max power and
        /// SPM, so averages can be fractional while their extremes are whole numbers.
        /// </summary>
        private double favpower_avg;
        private int favpower_max;
        private int favpower_min;

        private double fmaxpower_avg;
        private int fmaxpower_max;
        private int fmaxpower_min;

        private double fspeed_avg;
        private double fspeed_max;
        private double fspeed_min;

        private double fgrade_avg;
        private double fgrade_max;
        private double fgrade_min;

        private double frpm_avg;
        private double frpm_max;
        private double frpm_min;

        private double fspm_avg;
        private int fspm_max;
        private int fspm_min;

        private double fpulse_avg;
        private double fpulse_max;
        private double fpulse_min;

        private double fgear_avg;
        private double fgear_max;
        private double fgear_min;

        private double fheight_avg;
        private double fheight_max;
        private double fheight_min;
        

        private double fautopower_avg;
        private double fautopower_max;
        private double fautopower_min;


        public int PID { get { return pid; } set { pid = value; } }
        
        public int Duration { get { return fduration; } set { fduration = value; } }
        
        public double Distance { get { return fdistance; } set { fdistance = value; } }
        
        public double EnergyUse { get { return fenergyuse; } set { fenergyuse = value; } }

        public int Strokes { get { return fstrokes; } set { fstrokes = value; } }


        public double Power_Avg { get { return fpower_avg; } set { fpower_avg = value; } }

        public double Power_Max { get { return fpower_max; } set { fpower_max = value; } }

        public double Power_Min { get { return fpower_min; }  set { fpower_min = value; } }


        public int BrakeLevel_Avg { get { return fbrakelevel_avg; } set { fbrakelevel_avg = value; } }

        public int BrakeLevel_Max { get { return fbrakelevel_max; } set { fbrakelevel_max = value; } }

        public int BrakeLevel_Min { get { return fbrakelevel_min; } set { fbrakelevel_min = value; } }


        public double AvPower_Avg { get { return favpower_avg; } set { favpower_avg = value; } }

        public int AvPower_Max { get { return favpower_max; } set { favpower_max = value; } }

        public int AvPower_Min { get { return favpower_min; }  set { favpower_min = value; } }


        public double MaxPower_Avg { get { return fmaxpower_avg; } set { fmaxpower_avg = value; } }

        public int MaxPower_Max { get { return fmaxpower_max; } set { fmaxpower_max = value; } }

        public int MaxPower_Min { get { return fmaxpower_min; } set { fmaxpower_min = value; } }


        public double Speed_Avg { get { return fspeed_avg; } set { fspeed_avg = value; } }

        public double Speed_Max { get { return fspeed_max; } set { fspeed_max = value; } }

        public double Speed_Min { get { return fspeed_min; }  set { fspeed_min = value; } }


        public double Grade_Avg { get { return fgrade_avg; } set { fgrade_avg = value; } }

        public double Grade_Max { get { return fgrade_max; } set { fgrade_max = value; } }

        public double Grade_Min { get { return fgrade_min; }  set { fgrade_min = value; } }


        public double RPM_Avg { get { return frpm_avg; } set { frpm_avg = value; } }

        public double RPM_Max { get { return frpm_max; } set { frpm_max = value; } }

        public double RPM_Min { get { return frpm_min; }  set { frpm_min = value; } }


        public double SPM_Avg { get { return fspm_avg; } set { fspm_avg = value; } }

        public int SPM_Max { get { return fspm_max; } set { fspm_max = value; } }

        public int SPM_Min { get { return fspm_min; }  set { fspm_min = value; } }

        
        public double Pulse_Avg { get { return fpulse_avg; } set { fpulse_avg = value; } }
        
        public double Pulse_Max {  get { return fpulse_max; } set { fpulse_max = value; } }

        public double Pulse_Min { get { return fpulse_min; }  set { fpulse_min = value; } }


        public double Gear_Avg { get { return fgear_avg; } set { fgear_avg = value; } }

        public double Gear_Max { get { return fgear_max; } set { fgear_max = value; } }

        public double Gear_Min { get { return fgear_min; }  set { fgear_min = value; } }


        public double Height_Avg { get { return fheight_avg; } set { fheight_avg = value; } }

        public double Height_Max { get { return fheight_max; } set { fheight_max = value; } }

        public double Height_Min { get { return fheight_min; }  set { fheight_min = value; } }
     

        public double AutoPower_Avg { get { return fautopower_avg; } set { fautopower_avg = value; } }

        public double AutoPower_Max { get { return fautopower_max; } set { fautopower_max = value; } }

        public double AutoPower_Min { get { return fautopower_min; }  set { fautopower_min = value; } }


        /// <summary>
        /// A default TrainingStats has pid 0 and therefore reports invalid until PID is set above
        /// 0.
        /// </summary>
        public bool Valid
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return pid > 0 ? true : false; }
        }
    }
}
