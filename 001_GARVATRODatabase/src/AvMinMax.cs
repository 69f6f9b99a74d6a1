namespace GARVATRO.Database
{
    /// <summary>
    /// Running average, minimum and maximum of one channel of training data. A value equal to
    /// ExcludeValue (when set) is not counted. With no counted value all three are 0.
    /// </summary>
    class AvMinMax
    {
        private double sum;
        private int count;
        private double min;
        private double max;
        private bool hasExclude;
        private double exclude;

        public double ExcludeValue
        {
            get { return exclude; }
            set { exclude = value; hasExclude = true; }
        }

        public void addValue(double value)
        {
            if (hasExclude && value == exclude)
                return;
            if (count == 0 || value < min)
                min = value;
            if (count == 0 || value > max)
                max = value;
            sum += value;
            count++;
        }

        public double Average { get { return count == 0 ? 0 : sum / count; } }
        public double Minimum { get { return min; } }
        public double Maximum { get { return max; } }
    }
}
