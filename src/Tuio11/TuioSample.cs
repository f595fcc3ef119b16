/*
 * Turns a list of tracked cursors into one TUIO 1.1 /tuio/2Dcur bundle per call and sends it over
 * UDP to a port on the loopback address. ProcessTUIO only sets each cursor's sent flags and
 * session id, so passing the same list every frame sends each event once per flag. The session and
 * frame counters live in the instance and carry over between calls.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using OSCsharp.Data;

namespace Tuio11
{
    /// <summary>
    /// Sends TUIO 1.1 /tuio/2Dcur bundles over UDP to 127.0.0.1.
    /// </summary>
    public class TuioSample
    {
        private const string CURSOR_PROFILE = "/tuio/2Dcur";

        private UdpClient m_Client = new UdpClient();
        private IPEndPoint m_Target;
        /// <summary>
        /// Holds the last session id given out; the pre-increment makes the first id 1, and
        /// m_FrameId likewise starts fseq at 1.
        /// </summary>
        private int m_SessionId;
        private int m_FrameId;

        public TuioSample(int port)
        {
            m_Target = new IPEndPoint(IPAddress.Loopback, port);
        }

        /// <summary>
        /// Sends each listed cursor's unsent event and marks it sent: a DOWN gets a new session id.
        /// The bundle's alive holds every listed cursor that is not UP, and it has a set for each
        /// cursor born or moved in this call.
        /// </summary>
        public void ProcessTUIO(List<TrackingPoint> points)
        {
            OscBundle bundle = new OscBundle();
            OscMessage alive = new OscMessage(CURSOR_PROFILE);
            alive.Append("alive");
            List<OscMessage> sets = new List<OscMessage>();
            foreach (TrackingPoint tp in points)
            {
                bool changed = false;
                // A DOWN that was already sent matches no branch, so it sends no set but stays in
                // alive.
                if (tp.ptEvent == TrackingPoint.POINT_EVENT.DOWN && !tp.hasBorn)
                {
                    tp.sessionId = ++m_SessionId;
                    tp.hasBorn = true;
                    changed = true;
                }
                else if (tp.ptEvent == TrackingPoint.POINT_EVENT.MOVE && !tp.hasMoved)
                {
                    tp.hasMoved = true;
                    changed = true;
                }
                else if (tp.ptEvent == TrackingPoint.POINT_EVENT.UP && !tp.hasDead)
                {
                    // An UP sends no set; the cursor simply drops out of alive below.
                    tp.hasDead = true;
                }

                if (tp.ptEvent != TrackingPoint.POINT_EVENT.UP)
                {
                    alive.Append(tp.sessionId);
                }
                if (changed)
                {
                    OscMessage set = new OscMessage(CURSOR_PROFILE);
                    set.Append("set");
                    set.Append(tp.sessionId);
                    set.Append(tp.position.X);
                    set.Append(tp.position.Y);
                    // The speed fields are the raw offset from pre_position, not scaled by time:
                    // moving from 0.50 to 0.52 gives 0.02.
                    set.Append(tp.position.X - tp.pre_position.X);
                    set.Append(tp.position.Y - tp.pre_position.Y);
                    set.Append(0f);
                    sets.Add(set);
                }
            }

            // The bundle carries alive, then the sets, then fseq.
            bundle.Append(alive);
            foreach (OscMessage set in sets)
            {
                bundle.Append(set);
            }
            OscMessage fseq = new OscMessage(CURSOR_PROFILE);
            fseq.Append("fseq");
            fseq.Append(++m_FrameId);
            bundle.Append(fseq);

            byte[] data = bundle.ToByteArray();
            m_Client.Send(data, data.Length, m_Target);
        }
    }
}
