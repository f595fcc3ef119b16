using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Tuio11;
using Xunit;

public class TuioSampleTests
{
    // Decodes one received bundle into its messages' arguments (the address is always /tuio/2Dcur).
    private static List<object[]> Receive(UdpClient listener)
    {
        IPEndPoint from = null;
        byte[] b = listener.Receive(ref from);
        int pos = 0;
        Assert.Equal("#bundle", ReadString(b, ref pos));
        Assert.Equal(1L, BitConverter.ToInt64(b.Skip(pos).Take(8).Reverse().ToArray(), 0));
        pos += 8;
        List<object[]> messages = new List<object[]>();
        while (pos < b.Length)
        {
            int end = pos + 4 + ReadInt(b, ref pos);
            Assert.Equal("/tuio/2Dcur", ReadString(b, ref pos));
            string tags = ReadString(b, ref pos);
            List<object> args = new List<object>();
            foreach (char tag in tags.Substring(1))
            {
                if (tag == 'i') args.Add(ReadInt(b, ref pos));
                else if (tag == 'f') args.Add(BitConverter.Int32BitsToSingle(ReadInt(b, ref pos)));
                else args.Add(ReadString(b, ref pos));
            }
            Assert.Equal(end, pos);
            messages.Add(args.ToArray());
        }
        return messages;
    }

    private static int ReadInt(byte[] b, ref int pos)
    {
        int value = BitConverter.ToInt32(b.Skip(pos).Take(4).Reverse().ToArray(), 0);
        pos += 4;
        return value;
    }

    private static string ReadString(byte[] b, ref int pos)
    {
        int end = Array.IndexOf(b, (byte)0, pos);
        string value = Encoding.ASCII.GetString(b, pos, end - pos);
        pos = (end / 4 + 1) * 4;
        return value;
    }

    [Fact]
    public void SendsDownMoveAndUpOfCursorsAsTuioBundles()
    {
        using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            listener.Client.ReceiveTimeout = 5000;
            TuioSample tuio = new TuioSample(((IPEndPoint)listener.Client.LocalEndPoint).Port);
            TrackingPoint a = new TrackingPoint(0.25f, 0.5f);
            TrackingPoint b = new TrackingPoint(0.75f, 0.125f);
            List<TrackingPoint> points = new List<TrackingPoint> { a, b };

            tuio.ProcessTUIO(points);
            List<object[]> m = Receive(listener);
            Assert.Equal(new object[] { "alive", a.sessionId, b.sessionId }, m[0]);
            Assert.NotEqual(a.sessionId, b.sessionId);
            Assert.Equal(new object[] { "set", a.sessionId, 0.25f, 0.5f, 0f, 0f, 0f }, m[1]);
            Assert.Equal(new object[] { "set", b.sessionId, 0.75f, 0.125f, 0f, 0f, 0f }, m[2]);
            Assert.Equal("fseq", m[3][0]);
            int frame = (int)m[3][1];
            Assert.True(a.hasBorn && b.hasBorn);

            a.ptEvent = TrackingPoint.POINT_EVENT.MOVE;
            a.pre_position = a.position;
            a.position.X = 0.5f;
            tuio.ProcessTUIO(points);
            m = Receive(listener);
            Assert.Equal(new object[] { "alive", a.sessionId, b.sessionId }, m[0]);
            Assert.Equal(new object[] { "set", a.sessionId, 0.5f, 0.5f, 0.25f, 0f, 0f }, m[1]);
            Assert.Equal(new object[] { "fseq", frame + 1 }, m[2]);

            a.ptEvent = TrackingPoint.POINT_EVENT.UP;
            tuio.ProcessTUIO(points);
            m = Receive(listener);
            Assert.Equal(new object[] { "alive", b.sessionId }, m[0]);
            Assert.Equal(new object[] { "fseq", frame + 2 }, m[1]);
            Assert.True(a.hasDead);
        }
    }
}
