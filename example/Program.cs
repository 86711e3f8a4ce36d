using System;
using System.IO;
using WebRTC_CSWrapper;

// Cancels the echo of FAR in MIC, both raw 16-bit mono PCM at 16000 Hz, and writes the result to OUT.
if (args.Length < 3)
{
    Console.WriteLine("usage: dotnet run --project example -- FAR MIC OUT [delay_ms]");
    return;
}
int delay_ms = args.Length > 3 ? int.Parse(args[3]) : 0;
var engine = new WebRTC_VoiceEngine();
engine.Create();
engine.Init(1, 1, 1, 1);

byte[] far = File.ReadAllBytes(args[0]);
byte[] mic = File.ReadAllBytes(args[1]);
// One 10 ms frame is 160 samples of 2 bytes.
byte[] cleaned = new byte[Math.Min(far.Length, mic.Length) / 320 * 320];
short[] playFrame = new short[160], recFrame = new short[160], outFrame = new short[160];
for (int offset = 0; offset < cleaned.Length; offset += 320)
{
    Buffer.BlockCopy(far, offset, playFrame, 0, 320);
    Buffer.BlockCopy(mic, offset, recFrame, 0, 320);
    engine.Play_int(playFrame);
    engine.Record_int(recFrame, outFrame, delay_ms);
    Buffer.BlockCopy(outFrame, 0, cleaned, offset, 320);
}
File.WriteAllBytes(args[2], cleaned);

int median = 0, std = 0;
float fraction_poor_delays = 0;
engine.Get_delay_metrics(ref median, ref std, ref fraction_poor_delays);
Console.WriteLine($"delay median {median} ms, std {std} ms, fraction of poor delays {fraction_poor_delays}");
