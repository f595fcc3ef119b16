using System.Collections.Generic;

namespace SLLidarCSDemo
{
    /// <summary>
    /// One touch blob: its scan points ({x, y, theta, distance} each), its centre angle and
    /// distance, its start and end angle, its angular width and its size.
    /// </summary>
    public class MTData
    {
        public List<float[]> rawPoints;
        public float angle;
        public float s;
        public float e;
        public float rad;
        public float distance;
        public float size;
    }
}
