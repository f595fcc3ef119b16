/*
 * Reads 2D lidar scans over a serial port or over TCP/UDP through SLLidarSDK, draws them as a
 * radar view, and turns returns inside a configured screen rectangle into touch input: OS mouse
 * events, TUIO cursors, or both. The constructor loads settings and starts two endless tasks.
 * RPLidarAX copies each scan into m_Data under m_DataLock and sets m_DataChanged. UpdateScan then
 * runs MultiTouch and MouseEmulator under the same lock and posts DrawScan to the UI thread.
 * Positions pass from angle and distance through ad2xy into the rectangle's frame, and getMousePos
 * maps them to screen pixels. lgbx gathers one frame of log text across all of these steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.CodeDom;
using System.Windows.Media.Imaging;
using Tuio11;
using OSCsharp.Data;
using Point = System.Drawing.Point;

namespace SLLidarCSDemo {
    public partial class MainWindow : Window {

        /// <summary>
        /// TCP is 0 and UDP is 1, but StartScan passes the SDK its own codes (1 for TCP, 2 for UDP)
        /// rather than these values.
        /// </summary>
        public enum EthProtocol { TCP = 0,UDP};
        /// <summary>
        /// Chooses what StartScan passes to OnConnect: either a serial device path with a baud
        /// rate, or a dotted IP address with the port in the baud-rate argument.
        /// </summary>
        public enum ConType { Serial,Ethernet};
        /// <summary>
        /// Disable sends no OS mouse events. Click moves and clicks once per new contact. Drag
        /// presses on contact, moves while the contact lasts and releases when the field empties.
        /// TUIO mouse output in MouseEmulator runs in every mode.
        /// </summary>
        public enum Emulator { Disable,Click,Drag};
        
        //Protocol, TCP or UDP optional
        public EthProtocol EPC = EthProtocol.TCP;
        /// <summary>
        /// Overwritten by ReadConfigFile from the "connectivative" key, where "0" means serial and
        /// anything else means Ethernet.
        /// </summary>
        public ConType CONTYPE = ConType.Ethernet;
        public Emulator EMU = Emulator.Disable;

        /// <summary>
        /// Holds the result of the SDK start call. Both background loops do work only while it is
        /// true, and OnDestroy clears it before shutting the SDK down.
        /// </summary>
        private bool m_OnScan;
        /// <summary>
        /// Scan buffer shared under m_DataLock. StartScan allocates it, so it is null until the
        /// first start, and only its first m_DataCount entries are current.
        /// </summary>
        private LidarData[] m_Data;
        /// <summary>
        /// Capacity of both the reader's local buffer and m_Data. Array.Copy in RPLidarAX copies
        /// m_DataCount entries, so a count above this would throw.
        /// </summary>
        private static readonly Int32 s_MaxLength = 32768;
        /// <summary>
        /// Both tasks are started in the constructor and never awaited; they loop for the life of
        /// the process.
        /// </summary>
        private Task m_ThreadReceive, m_ThreadUpdate;
        // m_DataLock guards m_Data, m_DataCount and allTouchPoints between the reader, update and UI
        // threads. The reader holds m_SdkLock while it is inside the SDK.
        private readonly object m_DataLock = new object();
        private readonly object m_SdkLock = new object();

        /* Structs for detection */
        private List<int[]> m_Vert = new List<int[]>();
        private List<int> m_Index = new List<int>();
        
        //for cursor generation
        private float last_d = float.MaxValue;
        /// <summary>
        /// Angle and distance of the previous scan's nearest return. Starting at MaxValue makes the
        /// first contact differ by more than the 15-unit and 1° thresholds in MouseEmulator.
        /// </summary>
        private float last_a = float.MaxValue;

        /// <summary>
        /// Set by the reader after each non-empty scan and cleared by UpdateScan once that scan has
        /// been processed and posted for drawing.
        /// </summary>
        private bool m_DataChanged;
        /// <summary>
        /// Rebuilt by every MultiTouch call and read by DrawScan, both under m_DataLock.
        /// </summary>
        private List<MTData> allTouchPoints = new List<MTData>();
        private List<MTData> lastTouchPoints = new List<MTData>();

        /// <summary>
        /// Number of valid entries at the front of m_Data; it is zero after a read that returned
        /// nothing.
        /// </summary>
        private int m_DataCount;
        /// <summary>
        /// Largest Cartesian gap between neighbouring returns that still join one blob. It is also
        /// the size given to a blob made of one return.
        /// </summary>
        private float MinDist = 50f;
        /// <summary>
        /// Upper bound on |Δdistance/Δangle| between neighbouring returns in one blob. MaxSlopeTB
        /// is parsed as an integer, so only whole values can be set.
        /// </summary>
        private float MaxSlope = 25f;

        /// <summary>
        /// Distance shown at the edge of the radar view: half of the image's smaller side maps to
        /// this many distance units.
        /// </summary>
        private int displayRange;
        /// <summary>
        /// The touch area in the frame that ad2xy produces, plus the pixel size it maps to.
        /// BiasX..BiasX+SizeX bounds the sine component and BiasY..BiasY+SizeY bounds the cosine
        /// component.
        /// </summary>
        public struct ScreenData
        {
            public int BiasX;
            public int BiasY;
            /// <summary>
            /// screen_set stores both sizes as absolute values, so Bias is always the lower corner
            /// of the rectangle.
            /// </summary>
            public int SizeX;
            public int SizeY;
            /// <summary>
            /// Output resolution in pixels for getMousePos; TUIO positions are pixel positions
            /// divided by these values.
            /// </summary>
            public int ResX;
            public int ResY;
        }
        /// <summary>
        /// Filled by screen_set from the text boxes and read by the detection, mouse and drawing
        /// code.
        /// </summary>
        private ScreenData screen;

        /// <summary>
        /// Mouse emulator state: 0 with no contact, 1 after a press, 2 once the contact has moved.
        /// Any value above 0 counts as pressed.
        /// </summary>
        private int clicked = 0;
        /// <summary>
        /// Degrees added to every drawn angle. The button cycles it through 0, 90, 180 and 270,
        /// while the config may load any integer. It affects drawing only, not detection.
        /// </summary>
        private int drawingRotataion;

        /// <summary>
        /// Applied in getMousePos: invertxy swaps the axes before scaling, and invertx and inverty
        /// mirror the result.
        /// </summary>
        private bool invertxy = false;
        private bool invertx = false;
        private bool inverty = false;
        /// <summary>
        /// One frame of log text. The reader resets it on each new scan, detection and drawing
        /// append to it, and UpdateScan shows it in LogBox.
        /// </summary>
        private string lgbx = "";
        /// <summary>
        /// Set true at the end of the constructor; while it is true, MultiTouch merges nearby
        /// blobs.
        /// </summary>
        private bool mergeEN = false;
        /// <summary>
        /// Extra distance, beyond the mean of two blob sizes, within which MultiTouch merges the
        /// two blobs.
        /// </summary>
        private float MERGE_GAP = 80;
        /// <summary>
        /// A GDI+ bitmap built over wBitmap's back buffer with the same stride, so drawing into it
        /// writes straight into the WPF image. Format24bppRgb keeps bytes in blue, green, red
        /// order, as Bgr24 does. Draw on it only between wBitmap.Lock and Unlock.
        /// </summary>
        private Bitmap bmp;
        private WriteableBitmap wBitmap;

        /// <summary>
        /// Angular width in degrees, centred on 180°, whose returns MultiTouch keeps out of blob
        /// detection. screen_set sets it to either 30 or 0.
        /// </summary>
        private float CLEARAREA = 0.0f;

        /* TUIO Port */
        private bool tuioMouseEN = false;
        /// <summary>
        /// Enables multi-touch TUIO tracking. The two TUIO checkboxes disable each other, so the UI
        /// sets only one of these flags at a time.
        /// </summary>
        private bool tuioMTEN = false;
        /// <summary>
        /// When set, DrawScan also draws a gray ray from the origin to each return.
        /// </summary>
        private bool drawlineEN = false;
        /// <summary>
        /// ReadConfigFile loads this before the constructor builds TUIOsvr, so the sender uses the
        /// configured port.
        /// </summary>
        private int TUIO_PORT = 3333;
        
        /// <summary>
        /// Returns at or below this distance are ignored by both MultiTouch and MouseEmulator.
        /// </summary>
        private int MIN_DIST = 30;
        /// <summary>
        /// Number of scans a tracked cursor survives without a match; TrackPointWatchDog counts HP
        /// down from this value.
        /// </summary>
        private int MAX_HP = 3;
        /// <summary>
        /// Largest pixel distance over which MultiTouch hands a tracked cursor on to a new blob.
        /// </summary>
        private int MAX_SPEED = 1000;

        /// <summary>
        /// Scan rate as text with two decimals, shown in the UI and passed to the Kalman filter.
        /// </summary>
        private string fps = "20";
        /// <summary>
        /// Measures the time between non-empty scans in RPLidarAX.
        /// </summary>
        private System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

        private TuioSample TUIOsvr;
        /// <summary>
        /// The single cursor reused for TUIO mouse mode.
        /// </summary>
        private TrackingPoint tuioTP;
        /// <summary>
        /// Live TUIO cursors. In mouse mode MouseEmulator replaces the content with tuioTP; in
        /// multi-touch mode MultiTouch and TrackPointWatchDog manage it.
        /// </summary>
        private List<TrackingPoint> trackingPoints;
        private int tiktak = System.Environment.TickCount;

        //Kalman Filter;
        private float kalman_q = 0.00001f;
        /// <summary>
        /// Process and measurement noise passed to TrackingPoint.KalmanFilterXY when kalmanEN is
        /// set.
        /// </summary>
        private float kalman_r = 15f;

        private bool kalmanEN = false;


        /// <summary>
        /// ReadConfigFile runs before TUIOsvr and displayRange are set up, so both take the loaded
        /// port and slider value. Here the slider value is used as is, while
        /// trackDisplayRange_ValueChanged adds 1 to it.
        /// </summary>
        public MainWindow() {
            InitializeComponent();
            refresh_serial_list();
            ReadConfigFile();
            //Image

            wBitmap = new WriteableBitmap((Int32)PointMap.Width, (Int32)PointMap.Height, 72, 72, System.Windows.Media.PixelFormats.Bgr24, null);
            PointMap.Source = wBitmap;
            bmp = new Bitmap(wBitmap.PixelWidth, wBitmap.PixelHeight, wBitmap.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format24bppRgb, wBitmap.BackBuffer);

            currPort.Text = Convert.ToString(TUIO_PORT);
            newPort.Text = Convert.ToString(TUIO_PORT);
            //UDP data sender.
            TUIOsvr = new TuioSample(TUIO_PORT);
            tuioTP = new TrackingPoint(0, 0);
            trackingPoints = new List<TrackingPoint>();

            displayRange = Convert.ToInt32(trackDisplayRange.Value);
            MaxSlope = Convert.ToInt32(MaxSlopeTB.Text);

            // Both tasks start at once but stay idle until StartScan sets m_OnScan.
            m_ThreadReceive = Task.Run(() => RPLidarAX());
            m_ThreadUpdate = Task.Run(() => UpdateScan());
            screen_set();
            mergeEN = true;
        }

        /// <summary>
        /// Allocates m_Data, connects, starts a standard or express scan, then applies the motor
        /// speed from the UI. Serial uses mode 0, the port name with the Win32 \\.\ device prefix
        /// and TboxBDR as the baud rate. Ethernet uses mode 1 for TCP or 2 for UDP, the four IP
        /// boxes joined with dots, and PORT in place of the baud rate. TboxBDR is parsed even for
        /// Ethernet, so non-numeric text there throws before any SDK call.
        /// </summary>
        private void StartScan()
        {

            sw.Start();

            m_Data = new LidarData[s_MaxLength];
            for (Int32 i = 0; i < 720; i++) {
                m_Index.Add(i);
            }

            int COMMOD = 0;
            string comportname = @"\\.\" + CombSerLst.Text;
            int baudrate = Convert.ToInt32(TboxBDR.Text);
            

            if (CONTYPE == ConType.Ethernet)
            {
                if (EPC == EthProtocol.TCP)
                {
                    COMMOD = 1;
                    Console.WriteLine("Using TCP");
                }
                else
                {
                    COMMOD = 2;
                    Console.WriteLine("Using UDP");
                }
                comportname = IP0.Text + "." + IP1.Text + "." + IP2.Text + "." + IP3.Text;
                baudrate = Convert.ToInt32(PORT.Text);
                Console.WriteLine(string.Format("IP:{0}, PORT: {1}",comportname,baudrate));
            }
            SLLidarSDK.OnConnect(COMMOD, comportname, baudrate);
            Console.WriteLine("Connected");

            // LeEN selects the standard scan. Otherwise an express scan runs with a mode from 0 to
            // 7; any other number is reported and replaced by 0. A false result from the SDK
            // leaves m_OnScan false and both loops idle.
            if (LeEN.IsChecked == true)
            {
                m_OnScan = SLLidarSDK.StartScan(false, true, 0, 0);
                Console.WriteLine("Scanning in default mod");
            }
            else
            {
                int mod = Convert.ToInt32(ScanMod.Text);
                if(mod>7||mod<0)
                {
                    MessageBox.Show(string.Format("Invalid ScanMod {0}, set to 0!",mod));
                    mod = 0;
                }
                m_OnScan = SLLidarSDK.StartScanExpress(false, mod, 0, 0, 2000);
                Console.WriteLine(string.Format("Scanning in {0} mod", mod));
            }
            // The motor speed is sent after the scan has started, on every start.
            changeMotorSpeed();
        }

        //ending all jobs
        private void OnDestroy()
        {
            sw.Stop();

            // With no scan running, only the stopwatch is stopped; stop_scan still resets the
            // buttons.
            if (!m_OnScan)
            {
                Console.WriteLine("No lidar running!");
                return;
            }
            // The flag is cleared first so the reader makes no new SDK call, and m_SdkLock waits
            // for a call in progress before the SDK is shut down.
            m_OnScan = false;
            Console.WriteLine("Ending tasks!");
            lock (m_SdkLock)
            {
                SLLidarSDK.EndScan();
                SLLidarSDK.OnDisconnect();
                SLLidarSDK.ReleaseDrive();
            }

            m_OnScan = false;
        }

        //ThreadReader
 
        private void RPLidarAX()
        {
            // A scan is read into this buffer and then copied whole into m_Data, so the touch
            // detection and the drawing never see one half written.
            LidarData[] scan = new LidarData[s_MaxLength];
            // Runs for the life of the process and makes no SDK call while m_OnScan is false.
            while (true)
            {
                if (m_OnScan)
                {
                    int count;
                    lock (m_SdkLock)
                    {
                        // Checked again under the lock, as a stop may have shut the SDK down since.
                        count = m_OnScan ? SLLidarSDK.GetData(ref scan) : 0;
                    }
                    // The copy and the count change together under m_DataLock. MultiTouch,
                    // MouseEmulator and DrawScan hold the same lock, so they see a count that
                    // matches the data.
                    lock (m_DataLock)
                    {
                        Array.Copy(scan, m_Data, count);
                        m_DataCount = count;
                    }
                    if (m_DataCount == 0)
                    {
                        // After an empty read the loop waits 5 ms before asking again.
                        Thread.Sleep(5);
                    }
                    else
                    {
                        // The rate is 1000 divided by the milliseconds since the previous
                        // non-empty scan. For example, 50 ms gives "20.00"; two scans within the
                        // same millisecond give infinity.
                        sw.Stop();
                        double fp = sw.ElapsedMilliseconds;
                        sw.Restart();
                        fps = (1000.00 / fp).ToString("F2");

                        // The log is reset here, so each frame's text starts with this scan's
                        // count.
                        m_DataChanged = true;
                        lgbx = "";
                        lgbx += string.Format("get data: {0}\n", m_DataCount);
                    }
                }
            }
        }

        /// <summary>
        /// Posts the drawing to the UI thread, which owns wBitmap, and returns at once. Locking the
        /// bitmap lets bmp write into its back buffer. m_DataLock stops the reader from replacing
        /// the scan mid-draw. Marking the whole image dirty before Unlock makes WPF show the new
        /// pixels.
        /// </summary>
        private void UpdateIMG()
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                wBitmap.Lock();

                lock (m_DataLock)
                {
                    DrawScan(bmp);
                }
                wBitmap.AddDirtyRect(new Int32Rect(0, 0, wBitmap.PixelWidth, wBitmap.PixelHeight));
                wBitmap.Unlock();
            }));
        }

        private void UpdateScan()
        {
            // Runs for the life of the process and acts only on a scan that has not yet been
            // processed.
            while (true)
            {
                if (m_OnScan)
                {
                    if (m_DataChanged)
                    {
                        // Detection and mouse emulation run on the same scan within one lock hold,
                        // so both see the same data.
                        lock (m_DataLock)
                        {
                            MultiTouch();
                            MouseEmulator();
                        }
                        
                        // UpdateIMG only queues work on the dispatcher, so this wait covers just
                        // the queueing. If that takes longer than 5 ms, the loop logs "overtime!"
                        // and goes on without waiting further.
                        var task = Task.Run(() => {UpdateIMG(); });
                        if (!task.Wait(5))
                        {
                            Console.WriteLine("overtime!");
                        }
                        // lgbx and fps are read when the UI thread runs this, not when it is
                        // queued.
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            LogBox.Text = lgbx;
                            tbxRefreshRate.Text = fps;
                        }));
                        // Cleared last, so the next scan the reader marks starts a new pass.
                        m_DataChanged = false;


                        
                    }
                }
            }
        }


        /// <summary>
        /// Scales p about center by scale, then rotates the result about center by angle degrees
        /// and rounds to whole pixels with Convert.ToInt32. Because y points down, positive angles
        /// turn clockwise on screen. Example: p (110,100), center (100,100), angle 90 and scale 2
        /// give an offset of (20,0), which ends at (100,120).
        /// </summary>
        private Point pointRotation(Point p, Point center, float angle, float scale=1.0f)
        {
            float x_new = center.X + (p.X - center.X) * scale;
            float y_new = center.Y + (p.Y - center.Y) * scale;
            double rad = Math.PI / 180 * angle;

            return new Point(Convert.ToInt32((x_new - center.X) * (float)Math.Cos(rad) - (y_new - center.Y) * (float)Math.Sin(rad) + center.X),
                            Convert.ToInt32((x_new - center.X) * (float)Math.Sin(rad) + (y_new - center.Y) * (float)Math.Cos(rad) + center.Y));
        }

        /*Graphics*/
        private void DrawScan(System.Drawing.Image img)
        {
            // Paints, in order, the background, returns, crosshair, screen rectangle, range rings
            // and touch blobs, so later items cover earlier ones. The caller holds m_DataLock and
            // the bitmap lock.
            Graphics imggraph = Graphics.FromImage(img);
            Point center = new Point(img.Width / 2, img.Height / 2);
            // Pixels per distance unit: half the smaller side (integer division) divided by
            // displayRange. A 600×600 image with displayRange 6001 gives 300/6001 ≈ 0.05.
            float scale = (float)(Math.Min(img.Height, img.Width) / 2) / displayRange;
            int thick = 2;

            imggraph.FillRectangle(SystemBrushes.Window, 0, 0, img.Width, img.Height);

            // Screen X carries the rectangle's Y bounds and screen Y its X bounds, because returns
            // are drawn with cosine on X and sine on Y, while ad2xy puts sine first. The corners
            // are offsets in distance units from center. pointRotation's scale turns them into
            // pixels, and its angle matches the rotation added to each return.
            Point ScBase = new Point() { X = center.X + screen.BiasY, Y = center.Y + screen.BiasX };
            Point ScSize = new Point() { X = center.X + screen.BiasY + screen.SizeY, Y = center.Y + screen.BiasX + screen.SizeX };
            Point bliP = new Point() { X = center.X + screen.BiasY, Y = center.Y + screen.BiasX + screen.SizeX };
            Point brP = new Point() { X = center.X + screen.BiasY + screen.SizeY, Y = center.Y + screen.BiasX };

            ScBase = pointRotation(ScBase, center, drawingRotataion, scale);
            ScSize = pointRotation(ScSize, center, drawingRotataion, scale);
            bliP = pointRotation(bliP, center, drawingRotataion, scale);
            brP = pointRotation(brP, center, drawingRotataion, scale);

            for (int i = 0; i < m_DataCount; i++)
            {
                // Zero-distance entries are skipped; they would all land on the origin.
                if (m_Data[i].distant <= float.Epsilon)
                {
                    continue;
                }

                // Adds the view rotation and wraps once into 0..360; for example, 300 + 90 gives
                // 30. A single wrap is enough while theta and the rotation are each below 360.
                float theta = m_Data[i].theta + drawingRotataion >= 360 ? m_Data[i].theta + drawingRotataion - 360 : m_Data[i].theta + drawingRotataion;

                Point pp = new Point()
                {
                    X = (int)(m_Data[i].distant * scale * (float)Math.Cos(Math.PI / 180 * theta)) + center.X,
                    Y = (int)(m_Data[i].distant * scale * (float)Math.Sin(Math.PI / 180 * theta)) + center.Y
                };
                // Draws a 2×2 pixel dot centred on the return.
                imggraph.FillEllipse(System.Drawing.Brushes.Black, pp.X - thick / 2, pp.Y - thick / 2, thick, thick);
                if (drawlineEN)
                {
                    imggraph.DrawLine(System.Drawing.Pens.Gray, pp.X, pp.Y, center.X, center.Y);
                }
            }

            //draw cross
            imggraph.DrawLine(System.Drawing.Pens.Red, 0, center.Y, img.Width, center.Y);
            // Red crosshair through the lidar origin.
            imggraph.DrawLine(System.Drawing.Pens.Red, center.X, 0, center.X, img.Height);

            // Blue outline of the touch rectangle, with a pink marker at its Bias corner.
            imggraph.DrawLine(System.Drawing.Pens.Blue, ScBase.X, ScBase.Y, bliP.X, bliP.Y);
            imggraph.DrawLine(System.Drawing.Pens.Blue, ScBase.X, ScBase.Y, brP.X, brP.Y);
            imggraph.DrawLine(System.Drawing.Pens.Blue, ScSize.X, ScSize.Y, bliP.X, bliP.Y);
            imggraph.DrawLine(System.Drawing.Pens.Blue, ScSize.X, ScSize.Y, brP.X, brP.Y);
            imggraph.FillEllipse(System.Drawing.Brushes.Pink, ScBase.X - 5, ScBase.Y - 5, 10, 10);


            //Draw grid
            int range_step = Math.Max(1, (int)(img.Width / scale) / 10);
            // Rings are range_step units apart: a tenth of the image width in distance units, and
            // at least 1. The labels divide by 1000 and add "m", treating distances as
            // millimetres. Example: 600 pixels wide at scale 0.05 gives a step of 1200, labelled
            // 1.2m, 2.4m and so on up to displayRange.
            for (int i = range_step; i <= displayRange; i += range_step)
            {
                float rad = i * scale;
                imggraph.DrawEllipse(System.Drawing.Pens.LightGreen, center.X - rad, center.Y - rad, rad * 2, rad * 2);
                imggraph.DrawString(String.Format("{0:N1}m", i / 1000.0f), System.Drawing.SystemFonts.DialogFont, System.Drawing.Brushes.LightGreen, new PointF(center.X + rad + 5, center.Y + 5));
                
            }

            if(allTouchPoints.Count > 0)
            {
                lgbx += String.Format("Found {0} touch Point\n",allTouchPoints.Count);
                for (int i = 0; i < allTouchPoints.Count; i++)
                {
                    // Uses the same axis swap as the rectangle: the cosine part goes on X and the
                    // sine part on Y, then pointRotation scales and rotates the point. The
                    // circle's diameter is the blob's size in pixels.
                    float[] pxy = ad2xy(allTouchPoints[i].angle, allTouchPoints[i].distance);
                    Point tp = new Point( center.X + (int)pxy[1], center.Y + (int)pxy[0]);
                    tp = pointRotation(tp, center, drawingRotataion, scale);
                    float radi = allTouchPoints[i].size*scale;
                    imggraph.DrawEllipse(System.Drawing.Pens.Red, tp.X-radi/2, tp.Y-radi/2, radi, radi);
                }
            }
            imggraph.Dispose();
        }

        /*Touch Points Processing*/
        private float distXY(float a, float b, float m, float n)
        {
            // Euclidean distance between (a, b) and (m, n).
            return (float)Math.Pow(Math.Pow((a - m), 2) + Math.Pow((b - n), 2), 0.5);
        }

        /// <summary>
        /// Law of cosines: the distance between two points, each given by an angle in degrees and a
        /// distance. Example: 0° at 3 and 90° at 4 give sqrt(9 + 16 − 0) = 5.
        /// </summary>
        public float PolarDist(float a1, float a2, float d1, float d2)
        {
            float theta1 = (float)(Math.PI / 180.0 * a1);
            float theta2 = (float)(Math.PI / 180.0 * a2);
            return (float)Math.Pow((d1 * d1) + (d2 * d2) - (2 * d1 * d2 * Math.Cos(theta1 - theta2)), 0.5);
        }

        /// <summary>
        /// Empties destination, then adds each item of source in order.
        /// </summary>
        public void ListDeepCopy<T>(ref List<T> source, ref List<T> destination)
        {
            destination.Clear();
            foreach (T item in source)
            {
                destination.Add(item);
            }
        }

        /// <summary>
        /// Ages every TUIO cursor by one HP per call; MultiTouch runs it once per scan. A cursor
        /// above 0 is kept with one HP less. A cursor at 0 is set to UP with HP −1. A cursor
        /// already below 0 is dropped. Example with MAX_HP 3: a cursor last matched at scan N goes
        /// to 2, 1 and 0 over the next three scans, then is sent as UP and removed at the fourth.
        /// </summary>
        public void TrackPointWatchDog()
        {
            bool hasDeadTP = false;
            List<TrackingPoint> _tmpPoints = new List<TrackingPoint>();
            for (int i = 0; i < trackingPoints.Count; i++)
            {
                TrackingPoint _tpoint = trackingPoints[i];
                lgbx += string.Format("TPHEALTH: ID {0}, Health {1}, STATUS {2}\n", i, _tpoint.HP, _tpoint.ptEvent);
                Console.WriteLine(string.Format("TPHEALTH: ID {0}, Health {1}, STATUS {2}\n", i, _tpoint.HP, _tpoint.ptEvent));
                if (_tpoint.HP > 0)
                {
                    _tpoint.HP = _tpoint.HP - 1;
                    _tmpPoints.Add(_tpoint);
                }
                else if (_tpoint.HP == 0)
                {
                    hasDeadTP = true;
                    _tpoint.HP = _tpoint.HP - 1;
                    _tpoint.ptEvent = TrackingPoint.POINT_EVENT.UP;
                    _tpoint.hasDead = false;
                    _tmpPoints.Add(_tpoint);
                }
            }
            ListDeepCopy(ref _tmpPoints, ref trackingPoints);
            _tmpPoints.Clear();

            // The UP frame is sent before the removal below, so lifted cursors reach TUIO
            // receivers in this frame and in no later one.
            if (hasDeadTP)
            {
                hasDeadTP = false;
                Console.WriteLine("Performing refresh");
                TUIOsvr.ProcessTUIO(trackingPoints);
                foreach (TrackingPoint _tpoint in trackingPoints)
                {
                    if (_tpoint.HP >= 0)
                    {
                        _tmpPoints.Add(_tpoint);
                    }
                }
                ListDeepCopy(ref _tmpPoints, ref trackingPoints);
                _tmpPoints.Clear();
            }

        }

        /// <summary>
        /// Builds this scan's touch blobs into allTouchPoints and, when tuioMTEN is set, matches
        /// them to the TUIO cursors. Returns that lie in the rectangle and beyond MIN_DIST are
        /// sorted by angle and split into blobs. Nearby blobs may then be merged, and blobs are
        /// paired greedily with cursors by pixel distance. The caller holds m_DataLock.
        /// </summary>
        private void MultiTouch()
        {
            allTouchPoints.Clear();
            
            // Ageing runs before detection and before the early return below. Cursors therefore
            // lose HP on every scan, including scans with nothing in the field.
            if (tuioMTEN)
            {
                TrackPointWatchDog();
            }

            // Shadows the field of the same name. Each entry is {x, y, signed angle, distance},
            // with x and y taken from ad2xy.
            List<float[]> m_Vert = new List<float[]>();
            List<float[]> vertAroundCenter = new List<float[]>();

            for (int i_d = 0; i_d < m_DataCount; i_d++)
            {
                if (inTheField(screen, m_Data[i_d].theta, m_Data[i_d].distant))
                {
                 
                    if (m_Data[i_d].distant > MIN_DIST)
                    {
                        // Angles above 180 become negative, giving the range (−180, 180], so
                        // returns on both sides of 0° sort next to each other. For example, 350°
                        // becomes −10° and sorts just before 5°.
                        float tmpTheta = m_Data[i_d].theta > 180 ? m_Data[i_d].theta - 360 : m_Data[i_d].theta;
                        vertAroundCenter.Add(new float[] { tmpTheta, m_Data[i_d].distant });
                        // Returns with 180 − CLEARAREA/2 ≤ θ < 180 + CLEARAREA/2 are left out.
                        // With CLEARAREA 30, that is 165° up to but not including 195°.
                        if(m_Data[i_d].theta < 180 - CLEARAREA / 2 || m_Data[i_d].theta >= 180 + CLEARAREA / 2)
                        {
                            float[] xy = ad2xy(m_Data[i_d].theta, m_Data[i_d].distant);
                            float[] vert = new float[] { xy[0], xy[1], tmpTheta, m_Data[i_d].distant };
                            m_Vert.Add(vert);
                        }
                        
                    }
                }
            }

            lgbx += string.Format("GET {0} peaks!\n", m_Vert.Count);

            // With no returns left there are no blobs, and the TUIO matching below is skipped for
            // this scan.
            if (m_Vert.Count == 0)
            {
                return;
            }
            // Sorting by signed angle places returns that are neighbours in the sweep next to each
            // other.
            m_Vert.Sort(delegate (float[] x, float[] y) { return x[2].CompareTo(y[2]); });
            vertAroundCenter.Sort(delegate (float[] x, float[] y) { return x[0].CompareTo(y[0]); });
            float[] last_P = m_Vert[0];
            int i_v2 = 0;
            /*******distinct touch points detection********/
            bool first = true;
            // Each outer pass builds one blob. A return joins the current blob only if it lies
            // within MinDist of the previous return and |Δdistance/Δangle| stays below MaxSlope.
            // For example, 20 units over 0.5° is 40, above the default 25, so a new blob starts.
            // Two returns at the same angle give an infinite or NaN slope, so they always split.
            while (i_v2 < m_Vert.Count)
            {
                var tmpMTD = new MTData();
                tmpMTD.rawPoints = new List<float[]>();
                for (; i_v2 < m_Vert.Count; i_v2++)
                {
                    
                    if (first)
                    {
                        tmpMTD.rawPoints.Add(m_Vert[i_v2]);
                        last_P = m_Vert[i_v2];
                        first = false;
                    }
                    else if (distXY(last_P[0], last_P[1], m_Vert[i_v2][0], m_Vert[i_v2][1]) < MinDist
                        && (Math.Abs((m_Vert[i_v2][3] - last_P[3]) / (m_Vert[i_v2][2] - last_P[2])) < MaxSlope))
                    {
                        tmpMTD.rawPoints.Add(m_Vert[i_v2]);
                        last_P = m_Vert[i_v2];
                    }
                    else
                    {

                        // The point that ends a run becomes last_P and is not consumed here, so the
                        // next blob starts with it.
                        first = true;
                        last_P = m_Vert[i_v2];
                        break;
                    }
                }
                if (tmpMTD.rawPoints.Count == 0)
                {
                    return;
                }
                // A single return gets zero angular width (s equals e), rad 1 and size MinDist.
                if (tmpMTD.rawPoints.Count == 1)
                {
                    tmpMTD.angle = tmpMTD.rawPoints[0][2];
                    tmpMTD.s = tmpMTD.angle;
                    tmpMTD.e = tmpMTD.angle;
                    tmpMTD.rad = 1;
                    tmpMTD.distance = tmpMTD.rawPoints[0][3];
                    tmpMTD.size = MinDist;
                    allTouchPoints.Add(tmpMTD);
                }
                else
                {
                    // angle is the midpoint of the two end angles, distance the mean of the two
                    // end distances, and size the straight-line distance between the end returns.
                    // Example: ends at (10°, 1000) and (14°, 1020) give angle 12, distance 1010
                    // and rad 4.
                    float _tps = tmpMTD.rawPoints[0][2];
                    float _tpe = tmpMTD.rawPoints[tmpMTD.rawPoints.Count - 1][2];
                    tmpMTD.angle = (_tps + _tpe) / 2;
                    tmpMTD.s = _tps;
                    tmpMTD.e = _tpe;
                    tmpMTD.rad = Math.Abs(tmpMTD.s - tmpMTD.e);
                    tmpMTD.distance = (tmpMTD.rawPoints[0][3] + tmpMTD.rawPoints[tmpMTD.rawPoints.Count - 1][3]) / 2;
                    tmpMTD.size = distXY(tmpMTD.rawPoints[0][0], tmpMTD.rawPoints[0][1], tmpMTD.rawPoints[tmpMTD.rawPoints.Count - 1][0], tmpMTD.rawPoints[tmpMTD.rawPoints.Count - 1][1]);
                    allTouchPoints.Add(tmpMTD);
                }


            }
            // Each blob absorbs every later blob whose centre lies closer than the mean of the two
            // sizes plus MERGE_GAP; sizes 40 and 60 with MERGE_GAP 80 merge below 130. The merged
            // size runs from tp1's first return to tp2's last. Angle and distance are averaged
            // pairwise, and e moves to tp2's end. tp1's rawPoints are not extended, so a later
            // merge measures from the same first return.
            if (mergeEN)
            {
                lgbx += "mergeEN\n";
                List<MTData> tmpTouchPoints = new List<MTData>();
                    i_v2 = 0;
                for (; i_v2 < allTouchPoints.Count; i_v2++)
                {
                    var tp1 = allTouchPoints[i_v2];
                    for (int  j = i_v2 + 1; j < allTouchPoints.Count; j++)
                    {
                        var tp2 = allTouchPoints[j];
                        if (PolarDist(tp1.angle, tp2.angle, tp1.distance, tp2.distance) < (tp1.size+tp2.size)/2+MERGE_GAP)
                        {
                            //touching merged.
                            tp1.size = distXY(tp1.rawPoints[0][0], tp1.rawPoints[0][1], tp2.rawPoints[tp2.rawPoints.Count - 1][0], tp2.rawPoints[tp2.rawPoints.Count - 1][1]);
                            tp1.angle = (tp1.angle + tp2.angle) / 2;
                            tp1.distance = (tp1.distance + tp2.distance) / 2;
                            tp1.e = tp2.e;
                            tp1.rad = tp2.e - tp1.s;
                            // The absorbed blob is taken out of the list, so it is not output on its
                            // own, while the blobs between the two stay.
                            allTouchPoints.RemoveAt(j--);
                            
                        }
                    }
                    tmpTouchPoints.Add(tp1);
                }

                allTouchPoints = tmpTouchPoints;
            }
            if (tuioMTEN)
                {

                    /////////////////////////
                    //start tuio tracking
                    List<MTData> tmpTP = new List<MTData>();
                    // Works on a copy, so matched blobs can be removed while allTouchPoints stays
                    // whole for drawing.
                    ListDeepCopy<MTData>(ref allTouchPoints, ref tmpTP);

                    // With no live cursors, every blob becomes a DOWN cursor at its normalized
                    // position and one frame is sent. For example, pixel (960, 540) on 1920×1080
                    // becomes (0.5, 0.5).
                    if (tmpTP.Count > 0 && trackingPoints.Count == 0)
                    {
                        trackingPoints.Clear();
                        for (int i = 0; i < tmpTP.Count; i++)
                        {
                            float[] xy = ad2xy(tmpTP[i].angle, tmpTP[i].distance);
                            int[] inxy = getMousePos(xy[0], xy[1], screen);
                            TrackingPoint _tp = new TrackingPoint((float)inxy[0] / screen.ResX, (float)inxy[1] / screen.ResY);
                            _tp.ptEvent = TrackingPoint.POINT_EVENT.DOWN;
                            _tp.hasBorn = false;
                            _tp.position.X = (float)inxy[0] / screen.ResX;
                            _tp.position.Y = (float)inxy[1] / screen.ResY;
                            trackingPoints.Add(_tp);
                        }
                        TUIOsvr.ProcessTUIO(trackingPoints);
                    }
                    else if (trackingPoints.Count == 0)
                    {
                        return;
                    }
                    else
                    {
                        lgbx += string.Format("Alive {0},", trackingPoints.Count);
                        //HP-1; if 0 remove, check dist, if out of threshold dist, remove and add to fresh.
                        List<TouchPointPair> distList = new List<TouchPointPair>();
                        // Every blob is paired with every cursor, with the distance measured in
                        // pixels.
                        foreach (MTData _newpoint in tmpTP)
                        {
                            foreach (TrackingPoint _oldpoint in trackingPoints)
                            {
                                float[] xy = ad2xy(_newpoint.angle, _newpoint.distance);
                                int[] inxy = getMousePos(xy[0], xy[1], screen);
                                float tpX = _oldpoint.position.X * screen.ResX;
                                float tpY = _oldpoint.position.Y * screen.ResY;
                                TouchPointPair _tmpTPP = new TouchPointPair();
                                _tmpTPP.dist = distXY(inxy[0], inxy[1], tpX, tpY);
                                _tmpTPP.newPoint = _newpoint;
                                _tmpTPP.oldPoint = _oldpoint;
                                distList.Add(_tmpTPP);
                            }
                        }
                        // Pairs are taken shortest first. A pair is used only while both its blob
                        // and its cursor are still unmatched. The first pair longer than MAX_SPEED
                        // ends the matching, because every later pair is at least as long.
                        distList.Sort(delegate (TouchPointPair x, TouchPointPair y) { return x.dist.CompareTo(y.dist); });
                        List<TrackingPoint> tmpTrackingPoints = new List<TrackingPoint>();
                        foreach (TouchPointPair _tpp in distList)
                        {
                            if (trackingPoints.Contains(_tpp.oldPoint) && tmpTP.Contains(_tpp.newPoint))
                            {
                                if (_tpp.dist > MAX_SPEED)
                                {
                                    break;
                                }
                                //find two nearest points to hand over
                                TrackingPoint tuioP = _tpp.oldPoint;
                                // A matched cursor gets full HP and keeps its old position as
                                // pre_position. It then moves to the blob as a MOVE event,
                                // smoothed by the Kalman filter at the current scan rate when
                                // kalmanEN is set.
                                tuioP.HP = MAX_HP;
                                tuioP.pre_position = tuioP.position;
                                float[] xy = ad2xy(_tpp.newPoint.angle, _tpp.newPoint.distance);
                                int[] inxy = getMousePos(xy[0], xy[1], screen);
                                tuioP.ptEvent = TrackingPoint.POINT_EVENT.MOVE;
                                tuioP.hasMoved = false;
                                tuioP.position.X = (float)inxy[0] / screen.ResX;
                                tuioP.position.Y = (float)inxy[1] / screen.ResY;
                                if (kalmanEN)
                                {
                                    Console.WriteLine("Filter Enabled!");
                                    lgbx += "Filter Enabled\n";
                                    tuioP.KalmanFilterXY(kalman_q, kalman_r, fps);
                                }
                                tmpTrackingPoints.Add(tuioP);
                                tmpTP.Remove(_tpp.newPoint);
                                trackingPoints.Remove(_tpp.oldPoint);
                            }
                        }
                        //unmatched oldpoints drops
                        //unmatched tmpTPs are new points, cpy to trackingPoints and refrersh
                        lgbx += string.Format("Mov {0},Hit {1},New {2}\n", tmpTrackingPoints.Count, trackingPoints.Count, tmpTP.Count);
                        // Unmatched blobs become new DOWN cursors.
                        for (int i = 0; i < tmpTP.Count; i++)
                        {
                            float[] xy = ad2xy(tmpTP[i].angle, tmpTP[i].distance);
                            int[] inxy = getMousePos(xy[0], xy[1], screen);
                            TrackingPoint _tp = new TrackingPoint((float)inxy[0] / screen.ResX, (float)inxy[1] / screen.ResY);
                            _tp.ptEvent = TrackingPoint.POINT_EVENT.DOWN;
                            _tp.hasBorn = false;
                            _tp.position.X = (float)inxy[0] / screen.ResX;
                            _tp.position.Y = (float)inxy[1] / screen.ResY;
                            tmpTrackingPoints.Add(_tp);
                        }
                        // Unmatched cursors are kept unchanged, so they stay until
                        // TrackPointWatchDog counts their HP down.
                        for (int i = 0; i < trackingPoints.Count; i++)
                        {
                            tmpTrackingPoints.Add(trackingPoints[i]);
                            
                        }
                        ListDeepCopy<TrackingPoint>(ref tmpTrackingPoints, ref trackingPoints);
                        // This frame carries moved, new and waiting cursors together.
                        TUIOsvr.ProcessTUIO(trackingPoints);
                    }
                            /////////////////////////
                }
        }

                    /// <summary>
                    /// Emulates a single pointer from the nearest return in the rectangle beyond
                    /// the MIN_DIST field. A contact presses or clicks when it first appears, moves
                    /// while it shifts, and releases once no return qualifies. The local MIN_DIST
                    /// shadows the field, which is read as this.MIN_DIST. The caller holds
                    /// m_DataLock.
                    /// </summary>
                    private void MouseEmulator()
        {
            float MIN_DIST = float.MaxValue;
            float MIN_ANGLE = float.MaxValue;
            for (int i_d = 0; i_d < m_DataCount; i_d++)
            {
                if (inTheField(screen,m_Data[i_d].theta, m_Data[i_d].distant))
                {
                    // The nearest return wins. With no candidate, both locals stay at MaxValue,
                    // which the release branch tests for.
                    if (m_Data[i_d].distant < MIN_DIST && m_Data[i_d].distant > this.MIN_DIST)
                    {
                        MIN_DIST = m_Data[i_d].distant;
                        MIN_ANGLE = m_Data[i_d].theta;
                    }
                }
            }
            if (inTheField(screen, MIN_ANGLE, MIN_DIST))
            {
                if (clicked == 0)
                {
                    // An event needs a change of more than 15 units or 1° from last_d and last_a.
                    // These are updated on every scan with a contact, so drift below the
                    // thresholds on each scan sends nothing. They also survive a release, so a new
                    // contact within them of the last one does not press. Example, with the angle
                    // unchanged: from last_d 1000, 1010 is ignored and 1020 moves.
                    if ((Math.Abs(MIN_DIST - last_d) > 15 || Math.Abs(MIN_ANGLE - last_a) > 1))
                    {
                        float[] xy = ad2xy(MIN_ANGLE, MIN_DIST);
                        int[] inxy = getMousePos(xy[0], xy[1], screen);
                        lgbx += string.Format("clicked at {0}, {1}, {2}, {3}, {4},{5}\n", MIN_ANGLE, MIN_DIST, xy[0], xy[1], inxy[0], inxy[1]);
                        clicked = 1;
                        // Click mode moves and clicks at once; Drag mode moves and holds the
                        // button down until release.
                        if (EMU == Emulator.Click)
                        {
                            MouseContoll.MouseMoveFun(inxy[0], inxy[1]);
                            MouseContoll.DoMouseClick(inxy[0], inxy[1]);
                        }
                        else if (EMU == Emulator.Drag)
                        {
                            MouseContoll.MouseMoveFun(inxy[0], inxy[1]);
                            MouseContoll.DoMouseDown(inxy[0], inxy[1]);
                        }

                        // In TUIO mouse mode, tuioTP is sent alone as a DOWN cursor at normalized
                        // coordinates.
                        if (tuioMouseEN)
                        {
                            tuioTP.ptEvent = TrackingPoint.POINT_EVENT.DOWN;
                            tuioTP.hasBorn = false;
                            tuioTP.position.X = (float)inxy[0] / screen.ResX;
                            tuioTP.position.Y = (float)inxy[1] / screen.ResY;
                            trackingPoints.Clear();
                            trackingPoints.Add(tuioTP);
                            TUIOsvr.ProcessTUIO(trackingPoints);
                        }

                    }
                }
                else if (clicked > 0)
                {
                    if ((Math.Abs(MIN_DIST - last_d) > 15 || Math.Abs(MIN_ANGLE - last_a) > 1))
                    {
                        float[] xy = ad2xy(MIN_ANGLE, MIN_DIST);
                        int[] inxy = getMousePos(xy[0], xy[1], screen);
                        lgbx += string.Format("moving to {0}, {1}, {2}, {3}, {4},{5}\n", MIN_ANGLE, MIN_DIST, xy[0], xy[1], inxy[0], inxy[1]);
                        clicked = 2;

                        if (EMU == Emulator.Click)
                        {
                            MouseContoll.MouseMoveFun(inxy[0], inxy[1]);
                        }
                        else if(EMU == Emulator.Drag)
                        {
                            MouseContoll.MouseMoveFun(inxy[0], inxy[1]);
                        }
                        if (tuioMouseEN)
                        {
                            // The MOVE keeps the previous normalized position in pre_position.
                            tuioTP.ptEvent = TrackingPoint.POINT_EVENT.MOVE;
                            tuioTP.hasMoved = false;
                            tuioTP.pre_position.X = tuioTP.position.X;
                            tuioTP.pre_position.Y = tuioTP.position.Y;
                            tuioTP.position.X = (float)inxy[0] / screen.ResX;
                            tuioTP.position.Y = (float)inxy[1] / screen.ResY;
                            trackingPoints.Clear();
                            trackingPoints.Add(tuioTP);
                            TUIOsvr.ProcessTUIO(trackingPoints);
                        }

                    }
                }

                last_a = MIN_ANGLE;
                last_d = MIN_DIST;
            }
            else if (clicked > 0 && MIN_DIST == float.MaxValue)
            {
                float[] xy = ad2xy(last_a, last_d);
                int[] inxy = getMousePos(xy[0], xy[1], screen);
                lgbx += string.Format("release at {0}, {1}, {2}, {3}, {4},{5}\n", last_a, last_d, xy[0], xy[1], inxy[0], inxy[1]);
                // Only Drag mode holds the button, so only Drag mode sends a mouse up.
                if (EMU != Emulator.Click && EMU == Emulator.Drag)
                {
                    MouseContoll.DoMouseUp(inxy[0], inxy[1]);
                }

                if (tuioMouseEN)
                {
                    tuioTP.ptEvent = TrackingPoint.POINT_EVENT.UP;
                    tuioTP.hasDead = false;
                    tuioTP.position.X = (float)inxy[0] / screen.ResX;
                    tuioTP.position.Y = (float)inxy[1] / screen.ResY;
                    trackingPoints.Clear();
                    trackingPoints.Add(tuioTP);
                    TUIOsvr.ProcessTUIO(trackingPoints);
                }
                // Reset to 0 so the next contact takes the press branch.
                clicked = 0;
            }

        }
        //Convert angle to xy/bias obdstacle direct to front of lidar
        public float[] ad2xy(float angle, float distance)
        {
            // Element 0 is distance·sin(angle) and element 1 is distance·cos(angle), so 0° points
            // along +[1] and 90° along +[0]. Example: 30° at 1000 gives [500, 866].
            return new float[] { distance * (float)Math.Sin(Math.PI / 180 * angle), distance * (float)Math.Cos(Math.PI / 180 * angle) };
        }

        /// <summary>
        /// Maps a point in the ad2xy frame to pixels. Its offset from the Bias corner is scaled by
        /// Res/Size, optionally swapped and mirrored, then clamped: values below 1 become 1, and
        /// values above Res become Res − 1. The offset is cast to int before scaling, so the
        /// arithmetic is integer and truncates. Example: x 500, BiasX −1000, SizeX 2000 and ResX
        /// 1920 give 1500·1920/2000 = 1440. A size of 0 throws DivideByZeroException.
        /// </summary>
        public int[] getMousePos(float x, float y, ScreenData s)
        {
            int _x;
            int _y;
            if (invertxy)
            {
                _x = (int)(y - s.BiasY) * s.ResX / s.SizeY;
                _y = (int)(x - s.BiasX) * s.ResY / s.SizeX;

            }
            else
            {
                _x = (int)(x - s.BiasX) * s.ResX / s.SizeX;
                _y = (int)(y - s.BiasY) * s.ResY / s.SizeY;
            }
            _x = invertx ? s.ResX - _x : _x;
            _y = inverty ? s.ResY - _y : _y;
            _x = _x<1?1: _x;
            _x = _x > s.ResX ? s.ResX - 1 : _x;
            _y = _y < 1 ? 1 : _y;
            _y = _y > s.ResY ? s.ResY - 1 : _y;
            return new int[] { _x, _y };
        }

        /// <summary>
        /// True only strictly inside the rectangle; a return exactly on an edge counts as outside.
        /// </summary>
        public bool inTheField(ScreenData s,float angle, float distance)
        {
            float[] lxy = ad2xy(angle, distance);
            if (lxy[0] > s.BiasX && lxy[0] < s.BiasX + s.SizeX
                && lxy[1] > s.BiasY && lxy[1] < s.BiasY + s.SizeY)
            {
                return true;
            }
            return false;
        }

        private void SelSerialMod(object sender, RoutedEventArgs e) => CONTYPE = ConType.Serial;
        private void SelEthMod(object sender, RoutedEventArgs e) => CONTYPE = ConType.Ethernet;

        /// <summary>
        /// Choosing a protocol also resets PORT to that protocol's fixed default.
        /// </summary>
        private void SelTCPMod(object sender, RoutedEventArgs e) { EPC = EthProtocol.TCP; PORT.Text = "20108"; }
        private void SelUDPMod(object sender, RoutedEventArgs e) { EPC = EthProtocol.UDP; PORT.Text = "8089"; }

        private void EMUModDisabled(object sender, RoutedEventArgs e) => EMU = Emulator.Disable;
        private void EMUModClick(object sender, RoutedEventArgs e) => EMU = Emulator.Click;
        private void EMUModDrag(object sender, RoutedEventArgs e) => EMU = Emulator.Drag;

        private void refresh_clicked(object sender, RoutedEventArgs e) => refresh_serial_list();

        /// <summary>
        /// Fills the serial list from the system's port names and selects the first one, if any.
        /// </summary>
        private void refresh_serial_list()
        {
            string[] serialList = SerialPort.GetPortNames();
            if (serialList != null)
            {
                CombSerLst.Items.Clear();

                foreach (string seriala in serialList) CombSerLst.Items.Add(seriala);
                if (CombSerLst.Items.Count > 0) CombSerLst.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// OnDestroy runs first. The connection groups and the Start button are enabled again even
        /// if no scan was running.
        /// </summary>
        private void stop_scan(object sender, RoutedEventArgs e)
        {
            OnDestroy();
            GroupSerial.IsEnabled = true;
            GroupEther.IsEnabled = true;
            ButStart.IsEnabled = true;
            ButStop.IsEnabled = false;
            GroupMouseScanMod.IsEnabled = true;

        }

        /// <summary>
        /// The controls are switched after StartScan returns, whether or not the SDK start
        /// succeeded. An exception from StartScan leaves them unchanged.
        /// </summary>
        private void start_scan(object sender, RoutedEventArgs e)
        {
            StartScan();
            GroupSerial.IsEnabled = false;
            GroupEther.IsEnabled = false;
            ButStart.IsEnabled = false;
            ButStop.IsEnabled = true;
            GroupMouseScanMod.IsEnabled = false;
        }

        /// <summary>
        /// Turns the view 90° per click, wrapping 360 back to 0.
        /// </summary>
        private void Display_Rotation(object sender, RoutedEventArgs e)
        {
            drawingRotataion += 90;
            drawingRotataion = drawingRotataion >= 360 ? drawingRotataion - 360 : drawingRotataion;
        }

        /// <summary>
        /// Reads the rectangle, resolution and axis flags from the UI. Convert.ToInt32 throws on
        /// non-numeric text, leaving the fields before it already updated.
        /// </summary>
        public void screen_set()
        {
            screen.BiasX = Convert.ToInt32(TBoxBiasX.Text);
            screen.BiasY = Convert.ToInt32(TBoxBiasY.Text);
            screen.SizeX = Math.Abs(Convert.ToInt32(TBoxSizeX.Text));
            screen.SizeY = Math.Abs(Convert.ToInt32(TBoxSizeY.Text));
            screen.ResX = Math.Abs(Convert.ToInt32(TBoxResX.Text));
            screen.ResY = Math.Abs(Convert.ToInt32(TBoxResY.Text));

            invertxy = (bool)Switch_XY.IsChecked;
            invertx = (bool)Invert_X.IsChecked;
            inverty = (bool)Invert_Y.IsChecked;

            // Returns at 180° lie at x = 0 with negative y, since ad2xy gives [0, −d]. When the
            // rectangle reaches below y = 0 and spans x = 0, that direction crosses it, so a 30°
            // wedge around 180° is kept out of blob detection.
            if (screen.BiasY < 0 && (screen.BiasX < 0 && screen.BiasX + screen.SizeX > 0))
            {
                CLEARAREA = 30;
            }
            else
            {
                CLEARAREA = 0;
            }
        }

        private void Set_Screen(object sender, RoutedEventArgs e)
        {
            screen_set();
        }

        private void MERGING_Change(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The two TUIO modes disable each other's checkbox, so the UI allows only one at a time.
        /// </summary>
        private void TUIOMOUSE_Change(object sender, RoutedEventArgs e)
        {
            tuioMouseEN = (bool)TUIOMOUSE.IsChecked;
            TUIOMT.IsEnabled = !tuioMouseEN;
        }
        private void TUIOMT_Change(object sender, RoutedEventArgs e)
        {
            tuioMTEN = (bool)TUIOMT.IsChecked;
            TUIOMOUSE.IsEnabled = !tuioMTEN;
        }

        private void DRAWLINE_Change(object sender, RoutedEventArgs e)
        {
            drawlineEN = (bool)DRAWLINE.IsChecked;
        }

        private void Kalman_STS_Update(object sender, RoutedEventArgs e)
        {
            kalmanEN = (bool)KALMANEN.IsChecked;
        }

        /// <summary>
        /// displayRange is one more than the slider value, so a slider at 0 still gives 1.
        /// </summary>
        private void trackDisplayRange_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            trackRange.Text = Convert.ToString(trackDisplayRange.Value);
            displayRange = Convert.ToInt32(trackDisplayRange.Value)+1;
        }

        /// <summary>
        /// Loads every setting from appSettings into the UI and fields, then applies the rectangle.
        /// A missing key reads as null: the != "0" tests treat it as checked, and Convert.ToInt32
        /// or ToSingle turn it into 0. TUIOsvr is created only in the constructor, so a later
        /// reload changes TUIO_PORT and the shown port but not the running sender.
        /// </summary>
        private void ReadConfigFile()
        {
            string read_BiasX = System.Configuration.ConfigurationManager.AppSettings["biasX"];
            string read_BiasY = System.Configuration.ConfigurationManager.AppSettings["biasY"];
            string read_SizeX = System.Configuration.ConfigurationManager.AppSettings["sizeX"];
            string read_SizeY = System.Configuration.ConfigurationManager.AppSettings["sizeY"];
            string read_ResX = System.Configuration.ConfigurationManager.AppSettings["resX"];
            string read_ResY = System.Configuration.ConfigurationManager.AppSettings["resY"];
            string read_SwXY = System.Configuration.ConfigurationManager.AppSettings["swXY"];
            string read_FlX = System.Configuration.ConfigurationManager.AppSettings["FLX"];
            string read_FlY = System.Configuration.ConfigurationManager.AppSettings["FLY"];

            TBoxBiasX.Text = read_BiasX;
            TBoxBiasY.Text = read_BiasY;
            TBoxSizeX.Text = read_SizeX;
            TBoxSizeY.Text = read_SizeY;
            TBoxResX.Text = read_ResX;
            TBoxResY.Text = read_ResY;
            Switch_XY.IsChecked = (read_SwXY != "0" ? true : false);
            Invert_X.IsChecked = (read_FlX != "0" ? true : false);
            Invert_Y.IsChecked = (read_FlY != "0" ? true : false);
            screen_set();


            string read_BaudRate= System.Configuration.ConfigurationManager.AppSettings["baudrate"];
            string read_IP0 = System.Configuration.ConfigurationManager.AppSettings["ip1"];
            string read_IP1 = System.Configuration.ConfigurationManager.AppSettings["ip2"];
            string read_IP2 = System.Configuration.ConfigurationManager.AppSettings["ip3"];
            string read_IP3 = System.Configuration.ConfigurationManager.AppSettings["ip4"];
            string read_PORT = System.Configuration.ConfigurationManager.AppSettings["port"];
            string read_PROTOCOL = System.Configuration.ConfigurationManager.AppSettings["protocol"];
            string read_CONTYPE = System.Configuration.ConfigurationManager.AppSettings["connectivative"];

            TboxBDR.Text = read_BaudRate;
            IP0.Text = read_IP0;
            IP1.Text = read_IP1;
            IP2.Text = read_IP2;
            IP3.Text = read_IP3;
            // "0" selects TCP; any other value, including a missing key, selects UDP.
            if (read_PROTOCOL == "0")
            {
                EPC = EthProtocol.TCP;
                SelTCP.IsChecked = true;
                SelUDP.IsChecked = false;
            }
            else
            {
                EPC = EthProtocol.UDP;
                SelTCP.IsChecked = false;
                SelUDP.IsChecked = true;
            }
            PORT.Text = read_PORT;
            // "0" selects serial; anything else selects Ethernet.
            if (read_CONTYPE == "0")
            {
                SelSer.IsChecked = true;
                SelEth.IsChecked = false;
                CONTYPE = ConType.Serial;
            }
            else
            {
                SelSer.IsChecked = false;
                SelEth.IsChecked = true;
                CONTYPE = ConType.Ethernet;
            }

             

            string read_ScanMod = System.Configuration.ConfigurationManager.AppSettings["scanmod"];
            string read_DeScan = System.Configuration.ConfigurationManager.AppSettings["defaultscan"];
            string read_maprange = System.Configuration.ConfigurationManager.AppSettings["maprange"];
            string read_maprot = System.Configuration.ConfigurationManager.AppSettings["maprot"];
            string read_mtmerge = System.Configuration.ConfigurationManager.AppSettings["mtmerge"];
            string read_mtslope = System.Configuration.ConfigurationManager.AppSettings["mtslope"];
            string read_mttuio = System.Configuration.ConfigurationManager.AppSettings["mttuio"];
            
            ScanMod.Text = read_ScanMod;
            // "0" selects the standard scan (LeEN); anything else selects express.
            if (read_DeScan == "0")
            {
                LeEN.IsChecked = true;
                ExpressEN.IsChecked = false;
            }
            else
            {
                LeEN.IsChecked = false;
                ExpressEN.IsChecked = true;
            }

            trackDisplayRange.Value = Convert.ToInt32(read_maprange);
            drawingRotataion = Convert.ToInt32(read_maprot);
            MaxSlopeTB.Text = read_mtslope;
            TUIOMT.IsChecked = (read_mttuio != "0" ? true : false);

            string read_tuioPort = System.Configuration.ConfigurationManager.AppSettings["tuioPortCFG"];
            string read_cursorHP = System.Configuration.ConfigurationManager.AppSettings["cursorHPCFG"];
            string read_cursorSpeed = System.Configuration.ConfigurationManager.AppSettings["cursorSpeedCFG"];
            string read_mergeGap = System.Configuration.ConfigurationManager.AppSettings["mergeGapCFG"];

            TUIO_PORT = Convert.ToInt32(read_tuioPort);
            MAX_HP = Convert.ToInt32(read_cursorHP);
            MAX_SPEED = Convert.ToInt32(read_cursorSpeed);
            MERGE_GAP = Convert.ToSingle(read_mergeGap);
            currPort.Text = read_tuioPort;
            cursorHP.Text = read_cursorHP;
            cursorSpeed.Text = read_cursorSpeed;
            mergeGap.Text = read_mergeGap;

            string read_motorSpeed = System.Configuration.ConfigurationManager.AppSettings["motorSpeedCFG"];
            tbxMotorSpeed.Text = read_motorSpeed;

            //Kalman filter configration
            string kqcfg = System.Configuration.ConfigurationManager.AppSettings["kalmanqCFG"];
            string krcfg = System.Configuration.ConfigurationManager.AppSettings["kalmanrCFG"];
            string kencfg = System.Configuration.ConfigurationManager.AppSettings["kalmanEnCFG"];
            kalman_r = Convert.ToSingle(krcfg);
            kalman_q = Convert.ToSingle(kqcfg);
            // Any non-zero number enables the filter; a missing key gives 0 and disables it.
            kalmanEN = Convert.ToSingle(kencfg) == 0 ? false : true;
            kalmanTbx_q.Text = kqcfg;
            kalmanTbx_r.Text = krcfg;
            KALMANEN.IsChecked = kalmanEN;
        }

        /// <summary>
        /// Re-applies the saved settings to the UI and fields.
        /// </summary>
        private void Read_config(object sender, RoutedEventArgs e)
        {
            ReadConfigFile();
        }

        private void SaveConfig(object sender, RoutedEventArgs e)
        {
            SaveConfigFile();
        }

        /// <summary>
        /// The new noise values apply from the next matched cursor on.
        /// </summary>
        private void Kalman_Apply(object sender, RoutedEventArgs e)
        {
           
            kalman_q= Convert.ToSingle(kalmanTbx_q.Text);
            kalman_r = Convert.ToSingle(kalmanTbx_r.Text);
        }

        /// <summary>
        /// Parsed as an integer, so text such as "12.5" throws FormatException.
        /// </summary>
        private void MaxSlope_Apply(object sender, RoutedEventArgs e)
        {
            MaxSlope = Convert.ToInt32(MaxSlopeTB.Text);
        }

        /// <summary>
        /// Applies HP, match distance and merge gap from the UI; all three are read on the next
        /// scan.
        /// </summary>
        private void changeCursorLifeTime()
        {
            MAX_HP = Convert.ToInt32(cursorHP.Text);
            MAX_SPEED = Convert.ToInt32(cursorSpeed.Text);
            MERGE_GAP= Convert.ToSingle(mergeGap.Text);
        }

        private void ChangeCursorLifeTime(object sender, RoutedEventArgs e)
        {
            changeCursorLifeTime();
        }

        /// <summary>
        /// Parses the motor speed as an unsigned integer, so negative or non-numeric text throws.
        /// </summary>
        private void changeMotorSpeed()
        {
            SLLidarSDK.setMotorSpeed(Convert.ToUInt32(tbxMotorSpeed.Text));
        }

        private void ChangeMotorSpeed(object sender, RoutedEventArgs e)
        {
            changeMotorSpeed();
        }

        /// <summary>
        /// Writes the UI values back under the same keys ReadConfigFile reads, storing checkboxes
        /// as "1" or "0". Each key must already exist in the file, because the indexer returns null
        /// for a missing one. Save writes only changed settings, and RefreshSection makes the next
        /// ReadConfigFile see the new values rather than cached ones.
        /// </summary>
        private void SaveConfigFile()
        {
            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);

            config.AppSettings.Settings["biasX"].Value = TBoxBiasX.Text;
            config.AppSettings.Settings["biasY"].Value = TBoxBiasY.Text;
            config.AppSettings.Settings["sizeX"].Value = TBoxSizeX.Text;
            config.AppSettings.Settings["sizeY"].Value = TBoxSizeY.Text;
            config.AppSettings.Settings["resX"].Value = TBoxResX.Text;
            config.AppSettings.Settings["resY"].Value = TBoxResY.Text;
            config.AppSettings.Settings["swXY"].Value = ((bool)Switch_XY.IsChecked) ? "1" : "0"; ;
            config.AppSettings.Settings["FLX"].Value = ((bool)Invert_X.IsChecked) ? "1" : "0";
            config.AppSettings.Settings["FLY"].Value = ((bool)Invert_Y.IsChecked) ? "1" : "0";

            config.AppSettings.Settings["baudrate"].Value = TboxBDR.Text;
            config.AppSettings.Settings["ip1"].Value = IP0.Text;
            config.AppSettings.Settings["ip2"].Value = IP1.Text;
            config.AppSettings.Settings["ip3"].Value = IP2.Text;
            config.AppSettings.Settings["ip4"].Value = IP3.Text;
            config.AppSettings.Settings["port"].Value = PORT.Text;
            // protocol is "1" for UDP and connectivative is "1" for Ethernet, matching the "0"
            // tests on load.
            config.AppSettings.Settings["protocol"].Value = ((bool)SelUDP.IsChecked) ? "1" : "0"; ;
            config.AppSettings.Settings["connectivative"].Value = ((bool)SelEth.IsChecked) ? "1" : "0"; ;


            config.AppSettings.Settings["scanmod"].Value = ScanMod.Text;
            config.AppSettings.Settings["defaultscan"].Value = ((bool)ExpressEN.IsChecked) ? "1" : "0";
            config.AppSettings.Settings["maprange"].Value = Convert.ToString(Convert.ToInt32(trackDisplayRange.Value));
            config.AppSettings.Settings["maprot"].Value = Convert.ToString(drawingRotataion);
            config.AppSettings.Settings["mttuio"].Value = ((bool)TUIOMT.IsChecked) ? "1" : "0";
            config.AppSettings.Settings["mtslope"].Value = MaxSlopeTB.Text;

            // Saves the text of newPort, while loading fills currPort. The saved port takes effect
            // at the next start, when the constructor builds TUIOsvr.
            config.AppSettings.Settings["tuioPortCFG"].Value = newPort.Text;
            config.AppSettings.Settings["cursorHPCFG"].Value = cursorHP.Text;
            config.AppSettings.Settings["cursorSpeedCFG"].Value = cursorSpeed.Text;
            config.AppSettings.Settings["mergeGapCFG"].Value = mergeGap.Text;

            config.AppSettings.Settings["motorSpeedCFG"].Value = tbxMotorSpeed.Text;

            config.AppSettings.Settings["kalmanrCFG"].Value = kalmanTbx_r.Text;
            config.AppSettings.Settings["kalmanqCFG"].Value = kalmanTbx_q.Text;
            config.AppSettings.Settings["kalmanEnCFG"].Value = ((bool)KALMANEN.IsChecked) ? "1" : "0";

            config.Save(System.Configuration.ConfigurationSaveMode.Modified);
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
