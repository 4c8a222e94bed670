namespace DynamicGraph
{
    /// <summary>
    /// One sample: its time in DateTime ticks (10,000,000 a second) and its value.
    /// </summary>
    public struct timestampedDouble
    {
        public long timeStamp;
        public double data;

        public timestampedDouble(long timeStamp, double data)
        {
            this.timeStamp = timeStamp;
            this.data = data;
        }
    }
}
