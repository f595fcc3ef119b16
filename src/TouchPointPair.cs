using Tuio11;

namespace SLLidarCSDemo
{
    /// <summary>
    /// A candidate match of a new touch blob to a tracked cursor, with their distance in pixels.
    /// </summary>
    public class TouchPointPair
    {
        public float dist;
        public MTData newPoint;
        public TrackingPoint oldPoint;
    }
}
