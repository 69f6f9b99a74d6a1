namespace GARVATRO.Database
{
    /// <summary>
    /// A point of a course (track start, training position or geo position).
    /// </summary>
    public class DBPoint2D
    {
        private double fx;
        private double fy;

        public DBPoint2D(double x, double y)
        {
            fx = x;
            fy = y;
        }

        public double X { get { return fx; } set { fx = value; } }
        public double Y { get { return fy; } set { fy = value; } }
    }
}
