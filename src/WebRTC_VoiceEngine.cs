/*
 * Wraps a native audio processing library through P/Invoke, keeping one native handle per instance
 * in _handle. Create must run first because it stores the handle that every later call passes back
 * to native code. Init then configures it, with all three sample rates fixed at sample_rate_hz.
 * Play hands frames to the native side, and Record hands recorded frames in and copies processed
 * frames out through a temporary unmanaged block. Status codes from native calls are returned
 * unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace WebRTC_CSWrapper
{
    public class WebRTC_VoiceEngine
    {
        /// <summary>
        /// Every import uses Cdecl, and managed float and short arrays are passed as pointers to
        /// their elements for the duration of each call.
        /// </summary>
        [DllImport("WebRTC_VoiceEngine.dll",CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_get_handlesize();
        [DllImport("WebRTC_VoiceEngine.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_create(out IntPtr p_echo);
        [DllImport("WebRTC_VoiceEngine.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_init(IntPtr handle, int input_sample_rate_hz, int output_sample_rate_hz, int reverse_sample_rate_hz, int delayCorrectionActive, int echoSuppressionLevel, int noiseSuppressionActive, int noiseSuppressionLevel);
        [DllImport("WebRTC_VoiceEngine.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_set_noise_suppression(IntPtr handle, int noiseSuppressionActive);
        [DllImport("WebRTC_VoiceEngine.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_play(IntPtr handle, float[] play_frm);
        [DllImport("WebRTC_VoiceEngine.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_play_int(IntPtr handle, short[] play_frm);
        [DllImport("WebRTC_VoiceEngine.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_record(IntPtr handle, float[] rec_frm, IntPtr out_frm, int delay_ms);
        [DllImport("WebRTC_VoiceEngine.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_audioprocessing_record_int(IntPtr handle, short[] rec_frm, IntPtr out_frm, int delay_ms);
        [DllImport("WebRTC_VoiceEngine.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int webrtc_get_delay_metrics(IntPtr handle, ref int median, ref int std, ref float fraction_poor_delays);
        [DllImport("WebRTC_VoiceEngine.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int testCopyArray(float[] inArray,IntPtr outArray);

        /// <summary>
        /// Stays IntPtr.Zero until Create assigns it from the native create call.
        /// </summary>
        private IntPtr _handle;
        /// <summary>
        /// Sent to Init as the input, output and reverse rate alike, and nothing else in the class
        /// changes it.
        /// </summary>
        private int sample_rate_hz = 16000;

        private float[] writePacket = new float[7];

        public WebRTC_VoiceEngine()
        {

        }
        public int Create()
        {
            int handleSize = webrtc_audioprocessing_get_handlesize();
            _handle = Marshal.AllocHGlobal(handleSize);
            Marshal.FreeHGlobal(_handle);
            // The out parameter overwrites _handle with the handle produced by native code, and
            // its status becomes Create's result.
            return webrtc_audioprocessing_create(out _handle);
           
        }


        /// <summary>
        /// Needs a handle from Create; the four int settings pass straight through to native code.
        /// </summary>
        public int Init(int delayCorrectionActive, int echoSuppressionLevel, int noiseSuppressionActive, int noiseSuppressionLevel)
        {
            return webrtc_audioprocessing_init(_handle, sample_rate_hz, sample_rate_hz, sample_rate_hz, delayCorrectionActive, echoSuppressionLevel, noiseSuppressionActive, noiseSuppressionLevel);
        }
        public int SetNoiseSuppression(int active)
        {
            return webrtc_audioprocessing_set_noise_suppression(_handle, active); ;
        }
        /// <summary>
        /// Passes the managed buffer directly, so its length is whatever native code expects for
        /// one frame.
        /// </summary>
        public int Play(float[] playbuffer)
        {
            return webrtc_audioprocessing_play(_handle, playbuffer);
        }
        public int Play_int(short[] playbuffer)
        {
            return webrtc_audioprocessing_play_int(_handle, playbuffer);
        }
        /// <summary>
        /// Native code writes into an unmanaged block rather than into outbuffer, so the result
        /// must be copied back. For example, a 160-element outbuffer gives a 640-byte block, and
        /// 160 floats are copied before the block is freed.
        /// </summary>
        public int Record(float[] recbuffer, float[] outbuffer, int delay_ms)
        {
           
            
            IntPtr block = Marshal.AllocHGlobal(outbuffer.Length * 4);     
            int status = webrtc_audioprocessing_record(_handle, recbuffer, block, delay_ms);
            Marshal.Copy(block, outbuffer, 0, outbuffer.Length);
            Marshal.FreeHGlobal(block);
            return status;

        }
        /// <summary>
        /// Follows the same steps as Record with short samples, copying outbuffer.Length shorts
        /// back from the block.
        /// </summary>
        public int Record_int(short[] recbuffer, short[] outbuffer, int delay_ms)
        {
            IntPtr block = Marshal.AllocHGlobal(outbuffer.Length * 4);
            int status = webrtc_audioprocessing_record_int(_handle, recbuffer, block, delay_ms);
            Marshal.Copy(block, outbuffer, 0, outbuffer.Length);
            Marshal.FreeHGlobal(block);
            return status;
        }
        public int Get_delay_metrics(ref int median, ref int std, ref float fraction_poor_delays)
        {
            // Fills median, std and fraction_poor_delays in place from the current handle's state.
            return webrtc_get_delay_metrics(_handle, ref median, ref std, ref fraction_poor_delays);
        }
        /// <summary>
        /// Copies at most 7 floats back, so an outArray of 5 receives 5 values and one of 10
        /// receives only its first 7.
        /// </summary>
        public int TestCopyArray(float[] inArray, float[] outArray)
        {
            
            IntPtr block = Marshal.AllocHGlobal(7 * 4);
            int status = testCopyArray(inArray, block);
            Marshal.Copy(block, outArray, 0, Math.Min(outArray.Length, 7));
            Marshal.FreeHGlobal(block);
            return status;
        }

    }
}
