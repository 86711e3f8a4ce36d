/*
 * Tests the voice engine on synthetic noise frames of 160 samples. Each test creates and
 * initializes an engine, then feeds it pairs of far-end and recorded frames, always playing a
 * frame before recording the matching one. Results are judged by comparing output power with input
 * power in dB, or by checking the status codes and delay metrics the engine returns.
 */
using System;
using System.Linq;
using Xunit;

namespace WebRTC_CSWrapper.Tests
{
    public class WebRTC_VoiceEngineTests
    {
        /// <summary>
        /// Asserts a zero status from both Create and Init, so a failing setup stops the test here;
        /// only the third Init argument differs between tests.
        /// </summary>
        private static WebRTC_VoiceEngine Engine(int noiseSuppressionActive)
        {
            var engine = new WebRTC_VoiceEngine();
            Assert.Equal(0, engine.Create());
            Assert.Equal(0, engine.Init(1, 1, noiseSuppressionActive, 1));
            return engine;
        }

        // 500 frames of far-end noise, and recorded frames that hold it echoGain times and
        // echoFrames later plus near-end noise.
        private static (float[][] Far, float[][] Rec) Signals(float farLevel, float echoGain, int echoFrames, float nearLevel)
        {
            // The fixed seed gives every run the same signals, which keeps the dB thresholds
            // repeatable.
            var random = new Random(7);
            float[][] far = new float[500][], rec = new float[500][];
            for (int i = 0; i < 500; i++)
            {
                far[i] = Enumerable.Range(0, 160).Select(j => farLevel * (float)(random.NextDouble() * 2 - 1)).ToArray();
                // With echoFrames 2, frame 5 holds 0.5 times far frame 3 plus near noise, while
                // frames 0 and 1 hold near noise only.
                rec[i] = Enumerable.Range(0, 160).Select(j => (i >= echoFrames ? echoGain * far[i - echoFrames][j] : 0) + nearLevel * (float)(random.NextDouble() * 2 - 1)).ToArray();
            }
            return (far, rec);
        }

        private static float[][] Run(WebRTC_VoiceEngine engine, float[][] far, float[][] rec)
        {
            var outs = new float[rec.Length][];
            for (int i = 0; i < rec.Length; i++)
            {
                outs[i] = new float[160];
                // Play comes before Record for each frame so the engine already has the matching
                // far-end frame when it cancels; the delay argument is 0.
                Assert.Equal(0, engine.Play(far[i]));
                Assert.Equal(0, engine.Record(rec[i], outs[i], 0));
            }
            return outs;
        }

        // Power of the last half of the frames, in dB.
        private static double Db(float[][] frames)
        {
            // Skipping the first half gives the canceller time to converge, so with 500 frames
            // only the last 250 count.
            return 10 * Math.Log10(frames.Skip(frames.Length / 2).SelectMany(f => f).Average(x => (double)x * x));
        }

        [Fact]
        public void InitReturnsZeroForValidSettingsAndAnErrorForOutOfRangeLevels()
        {
            var engine = Engine(1);
            Assert.NotEqual(0, engine.Init(1, 3, 1, 1));
            Assert.NotEqual(0, engine.Init(1, 1, 1, 4));
        }

        [Fact]
        public void RecordCancelsTheEchoOfFloatFrames()
        {
            var (far, rec) = Signals(0.3f, 0.5f, 2, 0.003f);
            // Engine(0) turns noise suppression off, so the 15 dB drop has to come from echo
            // cancellation alone.
            Assert.True(Db(Run(Engine(0), far, rec)) < Db(rec) - 15);
        }

        [Fact]
        public void Record_intCancelsTheEchoOfShortFrames()
        {
            var engine = Engine(0);
            var (far, rec) = Signals(0.3f, 0.5f, 2, 0.003f);
            var outs = new float[rec.Length][];
            for (int i = 0; i < rec.Length; i++)
            {
                var frame = new short[160];
                // Scaling by 32767 maps floats in [-1, 1] onto the 16-bit range, and the output is
                // divided back so Db compares like with like.
                Assert.Equal(0, engine.Play_int(far[i].Select(x => (short)(x * 32767)).ToArray()));
                Assert.Equal(0, engine.Record_int(rec[i].Select(x => (short)(x * 32767)).ToArray(), frame, 0));
                outs[i] = frame.Select(x => x / 32767f).ToArray();
            }
            Assert.True(Db(outs) < Db(rec) - 15);
        }

        [Fact]
        public void SetNoiseSuppressionSwitchesTheSuppressorOff()
        {
            var engine = Engine(1);
            var (far, rec) = Signals(0, 0, 0, 0.1f);
            // With far and echo gain both zero, only noise suppression can lower the power here.
            Assert.True(Db(Run(engine, far, rec)) < Db(rec) - 6);
            Assert.Equal(0, engine.SetNoiseSuppression(0));
            // The same engine is reused, so this shows the switch acting on a running engine:
            // output power stays within 1 dB of the input.
            Assert.InRange(Db(Run(engine, far, rec)), Db(rec) - 1, Db(rec) + 1);
        }

        [Fact]
        public void Get_delay_metricsFindsTheEchoDelay()
        {
            var engine = Engine(1);
            var (far, rec) = Signals(0.3f, 0.5f, 6, 0.003f);
            Run(engine, far, rec);
            int median = 0, std = 0;
            float fraction_poor_delays = 0;
            Assert.Equal(0, engine.Get_delay_metrics(ref median, ref std, ref fraction_poor_delays));
            // The echo lags by 6 frames of 10 ms, so about 60 ms, and the range allows 15 ms
            // either way.
            Assert.InRange(median, 45, 75);
        }

        [Fact]
        public void RecordWithNegativeDelayWarnsAndStillFillsTheFrame()
        {
            var engine = Engine(1);
            var (far, rec) = Signals(0.3f, 0.5f, 2, 0.003f);
            var frame = new float[160];
            Assert.Equal(0, engine.Play(far[0]));
            // A negative delay gives a non-zero status, yet the output frame is still written.
            Assert.NotEqual(0, engine.Record(rec[0], frame, -10));
            Assert.Contains(frame, x => x != 0);
        }

        [Fact]
        public void TestCopyArrayCopiesSevenValues()
        {
            var engine = new WebRTC_VoiceEngine();
            float[] values = { 1, 2, 3, 4, 5, 6, 7 }, copy = new float[7], shortCopy = new float[3];
            engine.TestCopyArray(values, copy);
            // The shorter destination receives only the first three values.
            engine.TestCopyArray(values, shortCopy);
            Assert.Equal(values, copy);
            Assert.Equal(new float[] { 1, 2, 3 }, shortCopy);
        }
    }
}
