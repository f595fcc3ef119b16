using System;
using Tuio11;
using Xunit;

public class TrackingPointTests
{
    [Fact]
    public void KalmanFilterBringsNoisyConstantSpeedTrackNearerTheTruth()
    {
        Random noise = new Random(7);
        TrackingPoint tp = new TrackingPoint(0.2f, 0.6f);
        double rawError = 0;
        double filteredError = 0;
        for (int frame = 1; frame <= 100; frame++)
        {
            // 20 frames a second, moving 0.3 and -0.2 of the screen a second, noise of +-0.02.
            float x = 0.2f + 0.3f * frame / 20;
            float y = 0.6f - 0.2f * frame / 20;
            float mx = x + (float)(noise.NextDouble() - 0.5) * 0.04f;
            float my = y + (float)(noise.NextDouble() - 0.5) * 0.04f;
            tp.pre_position = tp.position;
            tp.position.X = mx;
            tp.position.Y = my;
            tp.KalmanFilterXY(0.01f, 0.0001f, "20.00");
            if (frame > 50)
            {
                rawError += Math.Abs(mx - x) + Math.Abs(my - y);
                filteredError += Math.Abs(tp.position.X - x) + Math.Abs(tp.position.Y - y);
            }
        }
        Assert.True(filteredError < rawError * 0.5, $"filtered {filteredError}, raw {rawError}");
    }
}
