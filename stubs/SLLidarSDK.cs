// Stand-in for the lidar vendor's SDK, a device driver that can't be had here; no lidar is
// attached. OnConnect loads scan.txt from the program's folder, a point a line, "theta distance"
// (degrees, mm), a blank line between frames; GetData replays the frames in a loop, one frame a
// motor turn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace SLLidarCSDemo
{
    public static class SLLidarSDK
    {
        private static List<LidarData[]> s_Frames = new List<LidarData[]>();
        private static bool s_Scanning;
        private static uint s_Rpm;
        private static int s_Next;
        private static DateTime s_Due;

        public static void OnConnect(int mode, string port, int baudrate)
        {
            List<LidarData[]> frames = new List<LidarData[]>();
            List<LidarData> frame = new List<LidarData>();
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan.txt");
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            foreach (string line in lines)
            {
                string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    frame.Add(new LidarData
                    {
                        theta = float.Parse(parts[0], CultureInfo.InvariantCulture),
                        distant = float.Parse(parts[1], CultureInfo.InvariantCulture)
                    });
                }
                else if (frame.Count > 0)
                {
                    frames.Add(frame.ToArray());
                    frame.Clear();
                }
            }
            if (frame.Count > 0)
            {
                frames.Add(frame.ToArray());
            }
            s_Frames = frames;
            s_Next = 0;
        }

        public static bool StartScan(bool force, bool typical, int options, int mode)
        {
            s_Scanning = s_Frames.Count > 0;
            s_Due = DateTime.UtcNow;
            return s_Scanning;
        }

        public static bool StartScanExpress(bool force, int mode, int options, int outMode, int timeout)
        {
            return StartScan(force, true, options, mode);
        }

        public static void setMotorSpeed(uint rpm)
        {
            s_Rpm = rpm;
        }

        /// <summary>
        /// Waits until the next frame is due, copies it into data and returns its point count; 0
        /// when not scanning or with the motor stopped.
        /// </summary>
        public static int GetData(ref LidarData[] data)
        {
            List<LidarData[]> frames = s_Frames;
            uint rpm = s_Rpm;
            if (!s_Scanning || rpm == 0 || frames.Count == 0)
            {
                return 0;
            }
            TimeSpan wait = s_Due - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                Thread.Sleep(wait);
            }
            s_Due = DateTime.UtcNow.AddMilliseconds(60000.0 / rpm);
            s_Next %= frames.Count;
            LidarData[] next = frames[s_Next++];
            Array.Copy(next, data, next.Length);
            return next.Length;
        }

        public static void EndScan()
        {
            s_Scanning = false;
        }

        public static void OnDisconnect()
        {
            s_Frames = new List<LidarData[]>();
        }

        public static void ReleaseDrive()
        {
            s_Frames = new List<LidarData[]>();
        }
    }
}
