// Stand-in for the native WebRTC_VoiceEngine.dll that WebRTC_VoiceEngine.cs calls: it exports the
// same entry points and hands the work on to Debian's WebRTC audio processing module.
#include <algorithm>
#include <webrtc/modules/audio_processing/include/audio_processing.h>
#include <webrtc/modules/interface/module_common_types.h>

using namespace webrtc;

struct Processor
{
    AudioProcessing* apm;
    int input_sample_rate_hz;
    int output_sample_rate_hz;
    int reverse_sample_rate_hz;
};

// Keeps the first non-zero status of a run of library calls.
static void keep(int& status, int result)
{
    if (status == 0)
        status = result;
}

extern "C"
{
int webrtc_audioprocessing_get_handlesize()
{
    return sizeof(Processor);
}

int webrtc_audioprocessing_create(Processor** handle)
{
    AudioProcessing* apm = AudioProcessing::Create();
    *handle = apm ? new Processor{apm} : nullptr;
    return apm ? 0 : -1;
}

int webrtc_audioprocessing_init(Processor* p, int input_sample_rate_hz, int output_sample_rate_hz, int reverse_sample_rate_hz, int delayCorrectionActive, int echoSuppressionLevel, int noiseSuppressionActive, int noiseSuppressionLevel)
{
    p->input_sample_rate_hz = input_sample_rate_hz;
    p->output_sample_rate_hz = output_sample_rate_hz;
    p->reverse_sample_rate_hz = reverse_sample_rate_hz;
    Config config;
    config.Set<ExtendedFilter>(new ExtendedFilter(delayCorrectionActive != 0));
    p->apm->SetExtraOptions(config);
    int status = p->apm->Initialize(input_sample_rate_hz, output_sample_rate_hz, reverse_sample_rate_hz, AudioProcessing::kMono, AudioProcessing::kMono, AudioProcessing::kMono);
    EchoCancellation* aec = p->apm->echo_cancellation();
    keep(status, aec->Enable(true));
    keep(status, aec->enable_delay_logging(true));
    keep(status, aec->set_suppression_level(static_cast<EchoCancellation::SuppressionLevel>(echoSuppressionLevel)));
    NoiseSuppression* ns = p->apm->noise_suppression();
    keep(status, ns->set_level(static_cast<NoiseSuppression::Level>(noiseSuppressionLevel)));
    keep(status, ns->Enable(noiseSuppressionActive != 0));
    return status;
}

int webrtc_audioprocessing_set_noise_suppression(Processor* p, int noiseSuppressionActive)
{
    return p->apm->noise_suppression()->Enable(noiseSuppressionActive != 0);
}

int webrtc_audioprocessing_play(Processor* p, const float* play_frm)
{
    return p->apm->AnalyzeReverseStream(&play_frm, p->reverse_sample_rate_hz / 100, p->reverse_sample_rate_hz, AudioProcessing::kMono);
}

int webrtc_audioprocessing_play_int(Processor* p, const short* play_frm)
{
    AudioFrame frame;
    frame.UpdateFrame(0, 0, play_frm, p->reverse_sample_rate_hz / 100, p->reverse_sample_rate_hz, AudioFrame::kNormalSpeech, AudioFrame::kVadUnknown);
    return p->apm->AnalyzeReverseStream(&frame);
}

int webrtc_audioprocessing_record(Processor* p, const float* rec_frm, float* out_frm, int delay_ms)
{
    int status = p->apm->set_stream_delay_ms(delay_ms);
    keep(status, p->apm->ProcessStream(&rec_frm, p->input_sample_rate_hz / 100, p->input_sample_rate_hz, AudioProcessing::kMono, p->output_sample_rate_hz, AudioProcessing::kMono, &out_frm));
    return status;
}

int webrtc_audioprocessing_record_int(Processor* p, const short* rec_frm, short* out_frm, int delay_ms)
{
    AudioFrame frame;
    frame.UpdateFrame(0, 0, rec_frm, p->input_sample_rate_hz / 100, p->input_sample_rate_hz, AudioFrame::kNormalSpeech, AudioFrame::kVadUnknown);
    int status = p->apm->set_stream_delay_ms(delay_ms);
    keep(status, p->apm->ProcessStream(&frame));
    std::copy(frame.data_, frame.data_ + p->output_sample_rate_hz / 100, out_frm);
    return status;
}

int webrtc_get_delay_metrics(Processor* p, int* median, int* std, float* fraction_poor_delays)
{
    return p->apm->echo_cancellation()->GetDelayMetrics(median, std, fraction_poor_delays);
}

int testCopyArray(const float* inArray, float* outArray)
{
    std::copy(inArray, inArray + 7, outArray);
    return 0;
}
}
