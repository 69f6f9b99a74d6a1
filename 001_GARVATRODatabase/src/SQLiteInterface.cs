/*
 * Defines plain data holders for a view layout, status display entries and per-language track
 * text. It also defines a queue item that rebuilds one training's row in TrainingStats. That item
 * takes the connection mutex, deletes the old summary and reads the training's totals. It then
 * folds every TrainingData sample of that training into an average, minimum and maximum per
 * measured value and inserts the result. All of this runs on one command object, inside the
 * queue's transaction when one is set.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Data.SQLite;
using System.Timers;
using PELLERIX.Common;
using PELLERIX.Binary;

namespace GARVATRO.Database {
    /// <summary>
    /// Layout of one element type in one view mode. A new instance has unknown mode and type, zero
    /// sizes, and is visible.
    /// </summary>
    public class UserView {
        private Common.ViewMode fviewMode;
        private Common.ElementType felementType;
        private double flineHeight;
        private int flineNum;
        private int fcolNum;
        private double fcolWidth;
        private bool fvisible;
        public UserView() {
            fviewMode = Common.ViewMode.vmUnknown;
            felementType = Common.ElementType.etUnknown;
            flineHeight = 0;
            flineNum = 0;
            fcolNum = 0;
            fcolWidth = 0;
            fvisible = true;
        }
        public Common.ViewMode ViewMode { get { return fviewMode; } set { fviewMode = value; } }
        public Common.ElementType ElementType { get { return felementType; } set { felementType = value; } }
        public double LineHeight { get { return flineHeight; } set { flineHeight = value; } }
        public int LineNum { get { return flineNum; } set { flineNum = value; } }
        public int ColNum { get { return fcolNum; } set { fcolNum = value; } }
        public double ColWidth { get { return fcolWidth; } set { fcolWidth = value; } }
        public bool Visible { [return: MarshalAs(UnmanagedType.U1)] get { return fvisible; } [param: MarshalAs(UnmanagedType.U1)] set { fvisible = value; } }
    }
    /// <summary>
    /// One entry of an ordered status display: which value is shown, at what position, and whether
    /// it is visible. The parameterless constructor gives position 0 showing vkName.
    /// </summary>
    public class UserStatusView {
        private int fposition;
        private Common.ValueKey felementType;
        private bool fvisible;
        public UserStatusView(int pos, Common.ValueKey type, [MarshalAs(UnmanagedType.U1)] bool visible) {
            fposition = pos;
            felementType = type;
            fvisible = visible;
        }
        /// <summary>
        /// All three fields are value types, so the copy shares nothing with its source.
        /// </summary>
        public UserStatusView(UserStatusView usv) {
            fposition = usv.fposition;
            felementType = usv.felementType;
            fvisible = usv.fvisible;
        }
        public UserStatusView() {
            fposition = 0;
            felementType = Common.ValueKey.vkName;
            fvisible = true;
        }
        public Common.ValueKey ElementType { get { return felementType; } set { felementType = value; } }
        public int Position { get { return fposition; } set { fposition = value; } }
        public bool Visible { [return: MarshalAs(UnmanagedType.U1)] get { return  fvisible; } [param: MarshalAs(UnmanagedType.U1)] set { fvisible = value; } }
    }
    /// <summary>
    /// Text of one track in one language. ID and TrackID start at -1 and LangID at 0, while the
    /// four strings are left null rather than empty.
    /// </summary>
    public class TrackLangString {
        private long fID;
        private long fTrackID;
        private int fLangID;
        private string fName;
        private string fComment1;
        private string fComment2;
        private string fVirtDir;
        public TrackLangString() {
            fID = -1;
            fTrackID = -1;
            fLangID = 0;
        }
        public long ID { get { return fID; } set { fID = value; } }
        public long TrackID { get { return fTrackID; } set { fTrackID = value; } }
        public int LangID { get { return fLangID; } set { fLangID = value; } }
        public string Name { get { return fName; } set { fName = value; } }
        public string Comment1 { get { return fComment1; } set { fComment1 = value; } }
        public string Comment2 { get { return fComment2; } set { fComment2 = value; } }
        public string VirtualDirectory { get { return fVirtDir; } set { fVirtDir = value; } }
    }

    /// <summary>
    /// Queue item that recomputes statistics for the training whose ID it was built with. Its
    /// insert, update and delete do nothing; all the work is in execute.
    /// </summary>
    class IndexerObject : QueueObject {
        private int _id;

        public IndexerObject(int id) {
            _id = id;
            // Marks the item as a query rather than an insert, update or delete.
            Operation = QueueObject.QueueOperation.qoQuery;
        }
        public override void update() {
        }
        public override void deleteObject() {
        }
        public override void insert() {
        }
        /// <summary>
        /// Deletes the old summary first and then inserts a fresh one, so running it again leaves a
        /// single current row. If the training row does not exist, the old summary is still removed
        /// and nothing is inserted. An error reaches the queue, which rolls back the batch, so a
        /// failure after the delete does not leave the training without its summary.
        /// </summary>
        public override void execute() {
            // Declared outside the try so the finally block can close whichever reader is still
            // open if a statement throws.
            SQLiteDataReader reader = null;
            try {
                // The mutex stays held across the delete, both reads and the insert, so no other
                // user of the connection runs statements in between.
                em.ConnectionMutex.WaitOne();
                using SQLiteCommand cmd = em.Connection.CreateCommand();
                if (Transaction != null) cmd.Transaction = Transaction;
                // Every summary row with this PID is deleted, not just one, so duplicates left by
                // earlier runs are cleared as well.
                cmd.CommandText = "DELETE FROM TrainingStats WHERE PID = @ID;";
                cmd.Parameters.AddWithValue("ID", _id);
                cmd.ExecuteNonQuery();
                // The same command runs all three statements; only its text and parameters change.
                cmd.CommandText = "SELECT Duration, Distance, EnergyUse, Strokes FROM Training WHERE ID = @ID";
                if (Transaction != null) cmd.Transaction = Transaction;
                // Parameters are cleared before each statement because the reused command would
                // otherwise carry a second ID parameter.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("ID", _id);
                reader = cmd.ExecuteReader();
                // Totals default to 0 and stay 0 for any column that is NULL in the training row.
                int Duration = 0;
                double Distance = 0;
                double EnergyUse = 0;
                int Strokes = 0;
                bool have = false;
                // Only the first row is read, since the ID selects a single training.
                if (reader.Read()) {
                    have = true;
                    if (!reader.IsDBNull(0)) Duration = reader.GetInt32(0);
                    if (!reader.IsDBNull(1)) Distance = reader.GetDouble(1);
                    if (!reader.IsDBNull(2)) EnergyUse = reader.GetDouble(2);
                    if (!reader.IsDBNull(3)) Strokes = reader.GetInt32(3);
                }
                // The reader is closed before the command runs its next statement, because a
                // command cannot start a new one while its reader is open.
                reader.Close();
                if (have) {
                    cmd.Parameters.Clear();
                    if (Transaction != null) cmd.Transaction = Transaction;
                    cmd.CommandText = "SELECT Power, Speed, Grade, RPM, Pulse, Gear, Height, AutoPower, BrakeLevel, AvPower, MaxPower, StrokesPerMinute FROM TrainingData WHERE PID = @ID";
                    cmd.Parameters.AddWithValue("ID", _id);
                    reader = cmd.ExecuteReader();
                    // Speed, grade and height keep the AvMinMax default ExcludeValue, while the
                    // nine other aggregates set it to 0.
                    AvMinMax power = new AvMinMax();
                    power.ExcludeValue = 0;
                    AvMinMax speed = new AvMinMax();
                    AvMinMax grade = new AvMinMax();
                    AvMinMax rpm = new AvMinMax();
                    rpm.ExcludeValue = 0;
                    AvMinMax pulse = new AvMinMax();
                    pulse.ExcludeValue = 0;
                    AvMinMax gear = new AvMinMax();
                    gear.ExcludeValue = 0;
                    AvMinMax height = new AvMinMax();
                    AvMinMax autoPower = new AvMinMax();
                    autoPower.ExcludeValue = 0;
                    AvMinMax brakeLevel = new AvMinMax();
                    brakeLevel.ExcludeValue = 0;
                    AvMinMax avPower = new AvMinMax();
                    avPower.ExcludeValue = 0;
                    AvMinMax maxPower = new AvMinMax();
                    maxPower.ExcludeValue = 0;
                    AvMinMax strokesPerMinute = new AvMinMax();
                    strokesPerMinute.ExcludeValue = 0;
                    // Each non-NULL column goes to its own aggregate, so a NULL in one column does
                    // not drop that row's other values. Gear, BrakeLevel and StrokesPerMinute are
                    // read as integers.
                    while (reader.Read()) {
                        if (!reader.IsDBNull(0)) power.addValue(reader.GetDouble(0));
                        if (!reader.IsDBNull(1)) speed.addValue(reader.GetDouble(1));
                        if (!reader.IsDBNull(2)) grade.addValue(reader.GetDouble(2));
                        if (!reader.IsDBNull(3)) rpm.addValue(reader.GetDouble(3));
                        if (!reader.IsDBNull(4)) pulse.addValue(reader.GetDouble(4));
                        if (!reader.IsDBNull(5)) gear.addValue(reader.GetInt32(5));
                        if (!reader.IsDBNull(6)) height.addValue(reader.GetDouble(6));
                        if (!reader.IsDBNull(7)) autoPower.addValue(reader.GetDouble(7));
                        if (!reader.IsDBNull(8)) brakeLevel.addValue(reader.GetInt32(8));
                        if (!reader.IsDBNull(9)) avPower.addValue(reader.GetDouble(9));
                        if (!reader.IsDBNull(10)) maxPower.addValue(reader.GetDouble(10));
                        if (!reader.IsDBNull(11)) strokesPerMinute.addValue(reader.GetInt32(11));
                    }
                    reader.Close();
                    cmd.Parameters.Clear();
                    // The 41 columns and 41 placeholders are matched by position, and each
                    // placeholder needs a parameter of the same name added below. The SPM columns
                    // take the StrokesPerMinute aggregate.
                    cmd.CommandText = "INSERT INTO TrainingStats (PID, Duration, Distance, EnergyUse, Strokes, Power_Avg, Power_Min, Power_Max,";
                    cmd.CommandText += "BrakeLevel_Avg, BrakeLevel_Min, BrakeLevel_Max,";
                    cmd.CommandText += "AvPower_Avg, AvPower_Min, AvPower_Max,";
                    cmd.CommandText += "MaxPower_Avg, MaxPower_Min, MaxPower_Max,";
                    cmd.CommandText += "Speed_Avg, Speed_Min, Speed_Max,";
                    cmd.CommandText += "Grade_Avg, Grade_Min, Grade_Max,";
                    cmd.CommandText += "RPM_Avg, RPM_Min, RPM_Max,";
                    cmd.CommandText += "SPM_Avg, SPM_Min, SPM_Max,";
                    cmd.CommandText += "Pulse_Avg, Pulse_Min, Pulse_Max,";
                    cmd.CommandText += "Gear_Avg,Gear_Min,Gear_Max,";
                    cmd.CommandText += "Height_Avg,Height_Min, Height_Max,";
                    cmd.CommandText += "AutoPower_Avg,AutoPower_Min,AutoPower_Max) VALUES (";
                    cmd.CommandText += "@PID, @Duration, @Distance, @EnergyUse, @Strokes, @Power_Avg, @Power_Min, @Power_Max,";
                    cmd.CommandText += "@BrakeLevel_Avg, @BrakeLevel_Min, @BrakeLevel_Max,";
                    cmd.CommandText += "@AvPower_Avg, @AvPower_Min, @AvPower_Max,";
                    cmd.CommandText += "@MaxPower_Avg, @MaxPower_Min, @MaxPower_Max,";
                    cmd.CommandText += "@Speed_Avg, @Speed_Min, @Speed_Max,";
                    cmd.CommandText += "@Grade_Avg, @Grade_Min, @Grade_Max,";
                    cmd.CommandText += "@RPM_Avg, @RPM_Min, @RPM_Max,";
                    cmd.CommandText += "@SPM_Avg, @SPM_Min, @SPM_Max,";
                    cmd.CommandText += "@Pulse_Avg, @Pulse_Min, @Pulse_Max,";
                    cmd.CommandText += "@Gear_Avg,@Gear_Min,@Gear_Max,";
                    cmd.CommandText += "@Height_Avg,@Height_Min, @Height_Max,";
                    cmd.CommandText += "@AutoPower_Avg,@AutoPower_Min,@AutoPower_Max);";
                    if (Transaction != null) {
                        cmd.Transaction = Transaction;
                    }
                    cmd.Parameters.AddWithValue("PID", _id);
                    // Duration, Distance, EnergyUse and Strokes come from the Training row, not
                    // from the samples.
                    cmd.Parameters.AddWithValue("Duration", Duration);
                    cmd.Parameters.AddWithValue("Distance", Distance);
                    cmd.Parameters.AddWithValue("EnergyUse", EnergyUse);
                    cmd.Parameters.AddWithValue("Strokes", Strokes);
                    cmd.Parameters.AddWithValue("Power_Avg", power.Average);
                    cmd.Parameters.AddWithValue("Power_Min", power.Minimum);
                    cmd.Parameters.AddWithValue("Power_Max", power.Maximum);
                    // BrakeLevel values are stored as rounded integers. Math.Round rounds halves
                    // to even, so an average of 4.5 becomes 4 and 5.5 becomes 6.
                    cmd.Parameters.AddWithValue("BrakeLevel_Avg", (Int32)Math.Round(brakeLevel.Average));
                    cmd.Parameters.AddWithValue("BrakeLevel_Min", (Int32)Math.Round(brakeLevel.Minimum));
                    cmd.Parameters.AddWithValue("BrakeLevel_Max", (Int32)Math.Round(brakeLevel.Maximum));
                    // For AvPower, MaxPower and SPM only the minimum and maximum are rounded to
                    // integers; the average keeps its fraction.
                    cmd.Parameters.AddWithValue("AvPower_Avg", avPower.Average);
                    cmd.Parameters.AddWithValue("AvPower_Min", (Int32)Math.Round(avPower.Minimum));
                    cmd.Parameters.AddWithValue("AvPower_Max", (Int32)Math.Round(avPower.Maximum));
                    cmd.Parameters.AddWithValue("MaxPower_Avg", maxPower.Average);
                    cmd.Parameters.AddWithValue("MaxPower_Min", (Int32)Math.Round(maxPower.Minimum));
                    cmd.Parameters.AddWithValue("MaxPower_Max", (Int32)Math.Round(maxPower.Maximum));
                    cmd.Parameters.AddWithValue("Speed_Avg", speed.Average);
                    cmd.Parameters.AddWithValue("Speed_Min", speed.Minimum);
                    cmd.Parameters.AddWithValue("Speed_Max", speed.Maximum);
                    cmd.Parameters.AddWithValue("Grade_Avg", grade.Average);
                    cmd.Parameters.AddWithValue("Grade_Min", grade.Minimum);
                    cmd.Parameters.AddWithValue("Grade_Max", grade.Maximum);
                    cmd.Parameters.AddWithValue("RPM_Avg", rpm.Average);
                    cmd.Parameters.AddWithValue("RPM_Min", rpm.Minimum);
                    cmd.Parameters.AddWithValue("RPM_Max", rpm.Maximum);
                    cmd.Parameters.AddWithValue("SPM_Avg", strokesPerMinute.Average);
                    cmd.Parameters.AddWithValue("SPM_Min", (Int32)Math.Round(strokesPerMinute.Minimum));
                    cmd.Parameters.AddWithValue("SPM_Max", (Int32)Math.Round(strokesPerMinute.Maximum));
                    cmd.Parameters.AddWithValue("Pulse_Avg", pulse.Average);
                    cmd.Parameters.AddWithValue("Pulse_Min", pulse.Minimum);
                    cmd.Parameters.AddWithValue("Pulse_Max", pulse.Maximum);
                    // Gear is read as an integer, but its aggregates are passed without rounding.
                    cmd.Parameters.AddWithValue("Gear_Avg", gear.Average);
                    cmd.Parameters.AddWithValue("Gear_Min", gear.Minimum);
                    cmd.Parameters.AddWithValue("Gear_Max", gear.Maximum);
                    cmd.Parameters.AddWithValue("Height_Avg", height.Average);
                    cmd.Parameters.AddWithValue("Height_Min", height.Minimum);
                    cmd.Parameters.AddWithValue("Height_Max", height.Maximum);
                    cmd.Parameters.AddWithValue("AutoPower_Avg", autoPower.Average);
                    cmd.Parameters.AddWithValue("AutoPower_Min", autoPower.Minimum);
                    cmd.Parameters.AddWithValue("AutoPower_Max", autoPower.Maximum);
                    cmd.ExecuteNonQuery();
                }
            }
            finally {
                // Closes a reader left open when a statement threw mid-read, then releases the
                // mutex taken at the start.
                if (reader != null && !reader.IsClosed) reader.Close();
                em.ConnectionMutex.ReleaseMutex();
            }
        }
    }
}
