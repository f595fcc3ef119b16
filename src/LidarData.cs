namespace SLLidarCSDemo
{
    /// <summary>
    /// One scan point: theta in degrees, distant in mm.
    /// </summary>
    public struct LidarData
    {
        public float theta;
        public float distant;
    }
}
