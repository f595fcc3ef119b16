using System;
using System.Drawing;

namespace Tuio11
{
    /// <summary>
    /// One TUIO cursor, its position normalised to 0..1 of the screen.
    /// </summary>
    public class TrackingPoint
    {
        public enum POINT_EVENT { DOWN, MOVE, UP };

        public POINT_EVENT ptEvent;
        // Each flag is false while its event is still to be sent; TuioSample sets it once sent.
        public bool hasBorn;
        public bool hasMoved;
        public bool hasDead;
        // Frames left without a match; a new cursor lives until it is first matched.
        public int HP = 3;
        public PointF position;
        public PointF pre_position;
        // TUIO session id, given by TuioSample when the DOWN is sent.
        public int sessionId;

        // Kalman state of each axis: position, velocity, and the covariance P00, P01, P11.
        private float[] kalmanX;
        private float[] kalmanY;

        public TrackingPoint(float x, float y)
        {
            position = new PointF(x, y);
            pre_position = position;
        }

        /// <summary>
        /// Smooths position with a constant-velocity Kalman filter on each axis, stepped by 1 / fps
        /// seconds, with process noise q and measurement noise r. The first call starts from
        /// pre_position at rest.
        /// </summary>
        public void KalmanFilterXY(float q, float r, string fps)
        {
            float dt = 1f / Convert.ToSingle(fps);
            if (kalmanX == null)
            {
                // pre_position is the raw position the cursor was born at, so it is as uncertain
                // as a measurement; the speed is unknown, up to about one screen a second.
                kalmanX = new float[] { pre_position.X, 0, r, 0, 1 };
                kalmanY = new float[] { pre_position.Y, 0, r, 0, 1 };
            }
            position.X = KalmanStep(kalmanX, position.X, q, r, dt);
            position.Y = KalmanStep(kalmanY, position.Y, q, r, dt);
        }

        private static float KalmanStep(float[] k, float z, float q, float r, float dt)
        {
            // Predict with F = [1 dt; 0 1] and Q = q * G * G', G = [dt^2 / 2; dt].
            float g0 = dt * dt / 2;
            k[0] += k[1] * dt;
            float p00 = k[2] + dt * (2 * k[3] + dt * k[4]) + q * g0 * g0;
            float p01 = k[3] + dt * k[4] + q * g0 * dt;
            float p11 = k[4] + q * dt * dt;
            // Update with the measured position z, H = [1 0].
            float k0 = p00 / (p00 + r);
            float k1 = p01 / (p00 + r);
            float y = z - k[0];
            k[0] += k0 * y;
            k[1] += k1 * y;
            k[2] = (1 - k0) * p00;
            k[3] = (1 - k0) * p01;
            k[4] = p11 - k1 * p01;
            return k[0];
        }
    }
}
