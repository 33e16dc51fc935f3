/*
 * Defines the contract for the engine that works on a loaded track. Loading a track, or an
 * optional reference, returns an analysis report, and parameter updates, reference matching,
 * auto-mastering, preview analysis and export return their own result objects. Playback, A/B,
 * listen source, looping and device selection act on the loaded audio. Meters and vectorscope
 * samples are polled from it, and because it is IDisposable, its owner must dispose it to release
 * what it holds.
 */
using QuaneVo.Core.Models;

namespace QuaneVo.Core.Abstractions;

public interface IMasteringEngine : IDisposable
{
    AnalysisReport LoadFile(string filePath);

    AnalysisReport LoadReference(string filePath);

    void ClearReference();

    ReferenceMatchSuggestion MatchReference(double amount);

    EqCurveResponse UpdateParams(MasteringParams parameters);

    AutoMasterSuggestion AutoMaster(string presetId, string genreId, string characterId, double intensity);

    AiMixAnalysis AnalyzeAiMix();

    PreviewAnalysisResult PreviewAnalyze(MasteringParams parameters);

    ExportReport ExportMaster(MasteringParams parameters, string outputPath);

    void Play();

    void Pause();

    void Stop();

    void Seek(double seconds);

    void SetAb(bool bypass, bool loudnessMatched);

    void SetListenMode(ListenSourceMode mode, bool loudnessMatched);

    void SetLoop(bool enabled, double startSecs, double endSecs);

    LiveMeters GetLiveMeters();

    IReadOnlyList<AudioOutputDevice> ListAudioDevices();

    string SetAudioDevice(string deviceName);

    /// <summary>
    /// The caller supplies and owns the float buffer, and the returned int is the only size
    /// information the call gives back.
    /// </summary>
    int GetVectorscopeSamples(float[] interleavedLr);
}
