/*
 * Wraps one native DSP engine instance and exposes its loading, analysis, mastering, export,
 * playback and metering calls. Every call that touches the instance goes through a reader-writer
 * lock. Calls take the read lock, so they can run at the same time. Dispose takes the write lock,
 * so the native instance is never destroyed while a call still holds its raw pointer. Most native
 * calls return a UTF-8 JSON string owned by the native side; ParseFfiResult copies it, frees it,
 * unwraps the envelope and throws NativeEngineException on failure. Parameter objects go the other
 * way as JSON serialised with QuaneVoJson.Options.
 */
using System.Collections.Generic;
using System.Text.Json;
using QuaneVo.Core.Abstractions;
using QuaneVo.Core.Models;

namespace QuaneVo.NativeInterop;

/// <summary>
/// Implémentation managée de <see cref="IMasteringEngine"/> via la DLL native <c>quanevo_dsp.dll</c>.
/// 
/// Cycle de vie : la DLL est chargée automatiquement par le CLR lors de la
/// première invocation d'une <see cref="NativeMethods"/> (P/Invoke lazy).
/// Le handle est sûr via <see cref="EngineSafeHandle"/> : aucun risque de fuite
/// de l'instance native côté C#.
/// </summary>
public sealed class QuaneVoEngine : IMasteringEngine
{
    /// <summary>
    /// Owns the native instance; only Dispose releases it, under the write lock.
    /// </summary>
    private readonly EngineSafeHandle _handle;
    private bool _disposed;
    /// <summary>
    /// Readers check _disposed while holding this lock, so a call either sees false and finishes
    /// before Dispose proceeds, or sees true and never touches the handle. The default policy is no
    /// recursion, so an action passed to WithHandle must not call another locked member of this
    /// class.
    /// </summary>
    private readonly System.Threading.ReaderWriterLockSlim _lifetimeLock = new();

    /// <summary>Construit une instance moteur. La DLL native est chargée à cet instant.</summary>
    public QuaneVoEngine()
    {
        var raw = NativeMethods.lf_engine_create();
        // A zero pointer means the native side could not create an instance; throwing here means
        // no object ever exists without a valid handle.
        if (raw == System.IntPtr.Zero)
        {
            throw new NativeEngineException("Impossible d'initialiser le moteur DSP natif.");
        }
        _handle = new EngineSafeHandle(raw);
    }

    /// <inheritdoc />
    public AnalysisReport LoadFile(string filePath)
    {
        // Validation runs before the lock is taken, so a blank path throws ArgumentException even
        // on a disposed engine.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // The native JSON reply is unwrapped into an AnalysisReport; after Dispose this throws
        // ObjectDisposedException instead.
        return WithHandle(h => ParseFfiResult<AnalysisReport>(
            NativeMethods.lf_load_file(h, filePath)));
    }

    /// <inheritdoc />
    public AnalysisReport LoadReference(string filePath)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        return WithHandle(h => ParseFfiResult<AnalysisReport>(
            NativeMethods.lf_load_reference(h, filePath)));
    }

    /// <inheritdoc />
    public void ClearReference() => WithHandleNoThrow(NativeMethods.lf_clear_reference);

    /// <summary>
    /// The amount is passed to the native side without any check here.
    /// </summary>
    public ReferenceMatchSuggestion MatchReference(double amount) =>
        WithHandle(h => ParseFfiResult<ReferenceMatchSuggestion>(
            NativeMethods.lf_match_reference(h, amount)));

    /// <inheritdoc />
    public EqCurveResponse UpdateParams(MasteringParams parameters)
    {
        System.ArgumentNullException.ThrowIfNull(parameters);
        // The same serialiser options are used in PreviewAnalyze, ExportMaster and ComputeEqCurve,
        // so all four send the same JSON shape.
        var json = JsonSerializer.Serialize(parameters, QuaneVoJson.Options);
        return WithHandle(h => ParseFfiResult<EqCurveResponse>(
            NativeMethods.lf_update_params(h, json)));
    }

    /// <inheritdoc />
    public AutoMasterSuggestion AutoMaster(string presetId, string genreId, string characterId, double intensity)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(presetId);
        // Blank ids fall back to defaults, so the native call always gets non-empty genre and
        // character strings; e.g. AutoMaster("p", "", null, 0.5) sends "auto_neutral" and
        // "balanced".
        var genre = string.IsNullOrWhiteSpace(genreId) ? "auto_neutral" : genreId;
        var character = string.IsNullOrWhiteSpace(characterId) ? "balanced" : characterId;
        return WithHandle(h => ParseFfiResult<AutoMasterSuggestion>(
            NativeMethods.lf_auto_master_v2(h, presetId, genre, character, intensity)));
    }

    /// <inheritdoc />
    public AutoMasterSuggestion AutoMaster(string presetId, string genreId, double intensity)
        => AutoMaster(presetId, genreId, "balanced", intensity);

    /// <inheritdoc />
    public AutoMasterSuggestion AutoMaster(string presetId, double intensity)
        => AutoMaster(presetId, "auto_neutral", "balanced", intensity);

    /// <inheritdoc />
    public AiMixAnalysis AnalyzeAiMix()
    {
        return WithHandle(h => ParseFfiResult<AiMixAnalysis>(
            NativeMethods.lf_analyze_ai_mix(h)));
    }

    /// <inheritdoc />
    public PreviewAnalysisResult PreviewAnalyze(MasteringParams parameters)
    {
        System.ArgumentNullException.ThrowIfNull(parameters);
        var json = JsonSerializer.Serialize(parameters, QuaneVoJson.Options);
        return WithHandle(h => ParseFfiResult<PreviewAnalysisResult>(
            NativeMethods.lf_preview_analyze(h, json)));
    }

    /// <inheritdoc />
    public ExportReport ExportMaster(MasteringParams parameters, string outputPath)
    {
        System.ArgumentNullException.ThrowIfNull(parameters);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        var json = JsonSerializer.Serialize(parameters, QuaneVoJson.Options);
        return WithHandle(h => ParseFfiResult<ExportReport>(
            NativeMethods.lf_export_master(h, json, outputPath)));
    }

    /// <summary>
    /// Unlike Pause and Stop, Play throws after disposal and raises native errors, because the
    /// reply envelope is parsed. The bool payload is discarded, and a missing data field decodes as
    /// false and is accepted.
    /// </summary>
    public void Play() => WithHandle(h => ParseFfiResult<bool>(NativeMethods.lf_playback_play(h)));

    /// <inheritdoc />
    public void Pause() => WithHandleNoThrow(NativeMethods.lf_playback_pause);

    /// <inheritdoc />
    public void Stop() => WithHandleNoThrow(NativeMethods.lf_playback_stop);

    /// <inheritdoc />
    public void Seek(double seconds) =>
        WithHandleNoThrow(h => NativeMethods.lf_playback_seek(h, seconds));

    /// <inheritdoc />
    public void SetAb(bool bypass, bool loudnessMatched) =>
        WithHandleNoThrow(h => NativeMethods.lf_playback_set_ab(h, (uint)(bypass ? 1 : 0), (uint)(loudnessMatched ? 1 : 0)));

    /// <summary>
    /// The enum's numeric value is sent as the native mode, so reordering or renumbering
    /// ListenSourceMode changes what the native side receives.
    /// </summary>
    public void SetListenMode(ListenSourceMode mode, bool loudnessMatched) =>
        WithHandleNoThrow(h => NativeMethods.lf_playback_set_listen_mode(h, (uint)mode, (uint)(loudnessMatched ? 1 : 0)));

    /// <inheritdoc />
    public void SetLoop(bool enabled, double startSecs, double endSecs) =>
        WithHandleNoThrow(h => NativeMethods.lf_playback_set_loop(h, (uint)(enabled ? 1 : 0), startSecs, endSecs));

    /// <summary>
    /// Meant for polling: after disposal, or when the native call reports failure, it returns
    /// default instead of throwing.
    /// </summary>
    public LiveMeters GetLiveMeters()
    {
        _lifetimeLock.EnterReadLock();
        try
        {
            if (_disposed)
            {
                return default;
            }

            // The native side fills a plain struct; a return value of 0 means no meters were
            // written.
            if (NativeMethods.lf_get_live_meters(_handle.DangerousGetHandle(), out var nm) == 0)
            {
                return default;
            }

            // Native 0/1 integer flags become bools; the numeric fields are copied unchanged.
            return new LiveMeters(
                IsPlaying: nm.IsPlaying != 0,
                IsBypassed: nm.IsBypassed != 0,
                PositionSecs: nm.PositionSecs,
                DurationSecs: nm.DurationSecs,
                PeakLeftDb: nm.PeakLeftDb,
                PeakRightDb: nm.PeakRightDb,
                MomentaryLufs: nm.MomentaryLufs,
                CompGrDb: nm.CompGrDb,
                LimiterGrDb: nm.LimiterGrDb,
                StereoCorrelation: nm.StereoCorrelation,
                LoudnessMatchGainDb: nm.LoudnessMatchGainDb,
                LiveTruePeakDb: nm.LiveTruePeakDb);
        }
        finally
        {
            _lifetimeLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Takes no lock and uses no engine handle, so it works before any file is loaded and after
    /// disposal.
    /// </summary>
    public IReadOnlyList<AudioOutputDevice> ListAudioDevices() =>
        ParseFfiResult<List<AudioOutputDevice>>(NativeMethods.lf_list_audio_devices());

    /// <summary>
    /// Returns the string payload of the native envelope; deviceName is not validated here.
    /// </summary>
    public string SetAudioDevice(string deviceName) =>
        WithHandle(h => ParseFfiResult<string>(NativeMethods.lf_set_audio_device(h, deviceName)));

    /// <summary>Lit les derniers points Lissajous (L,R) du bus maître post-MS.</summary>
    public int GetVectorscopeSamples(float[] interleavedLr)
    {
        // The buffer holds interleaved L,R pairs, so fewer than two floats cannot hold one point;
        // the native side is not called.
        if (interleavedLr is null || interleavedLr.Length < 2)
        {
            return 0;
        }

        _lifetimeLock.EnterReadLock();
        try
        {
            if (_disposed)
            {
                return 0;
            }

            // The native side gets half the array length as its point limit; e.g. a 1025-float
            // array allows 512 points and its last float is never used.
            return (int)NativeMethods.lf_get_vectorscope_samples(
                _handle.DangerousGetHandle(),
                interleavedLr,
                (uint)(interleavedLr.Length / 2));
        }
        finally
        {
            _lifetimeLock.ExitReadLock();
        }
    }

    /// <summary>Calcule la courbe EQ statique — fonction pure du DSP, pas d'état.</summary>
    public static EqCurveResponse ComputeEqCurve(MasteringParams parameters, uint sampleRate = 48_000, uint numPoints = 128)
    {
        // Static and needs no handle: it works without an engine instance and takes no lock.
        System.ArgumentNullException.ThrowIfNull(parameters);
        var json = JsonSerializer.Serialize(parameters, QuaneVoJson.Options);
        return ParseFfiResult<EqCurveResponse>(
            NativeMethods.lf_get_eq_curve(json, sampleRate, numPoints));
    }

    /// <summary>
    /// Runs action with the raw pointer under the read lock. The pointer must not outlive the
    /// action, because Dispose may free it once the lock is released.
    /// </summary>
    private T WithHandle<T>(System.Func<System.IntPtr, T> action)
    {
        _lifetimeLock.EnterReadLock();
        try
        {
            System.ObjectDisposedException.ThrowIf(_disposed, this);
            return action(_handle.DangerousGetHandle());
        }
        finally
        {
            _lifetimeLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Same pattern for calls with no reply: after disposal it does nothing, so commands such as
    /// Stop during shutdown don't throw.
    /// </summary>
    private void WithHandleNoThrow(System.Action<System.IntPtr> action)
    {
        _lifetimeLock.EnterReadLock();
        try
        {
            if (_disposed)
            {
                return;
            }

            action(_handle.DangerousGetHandle());
        }
        finally
        {
            _lifetimeLock.ExitReadLock();
        }
    }

    /// <summary>
    /// The pointer is a native-allocated string that this method owns. It is freed in the finally
    /// block even if conversion throws, so callers must never free it again.
    /// </summary>
    private static T ParseFfiResult<T>(System.IntPtr ptr)
    {
        if (ptr == System.IntPtr.Zero)
        {
            throw new NativeEngineException("Réponse nulle du moteur natif.");
        }

        string json;
        try
        {
            // The text must be copied into a managed string before the finally block frees the
            // native memory.
            json = System.Runtime.InteropServices.Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
        }
        finally
        {
            NativeMethods.lf_free_string(ptr);
        }

        // A literal "null" document is rejected here. Empty or malformed text throws
        // JsonException, which is not wrapped.
        var envelope = JsonSerializer.Deserialize<FfiEnvelope<T>>(json, QuaneVoJson.Options)
            ?? throw new NativeEngineException("Réponse JSON invalide du moteur natif.");

        // When ok is false, the native error text becomes the exception message.
        if (!envelope.Ok)
        {
            throw new NativeEngineException(envelope.Error ?? "Erreur inconnue du moteur natif.");
        }

        // For a value type T such as bool this never fires, because a missing data field decodes
        // as default.
        if (envelope.Data is null)
        {
            throw new NativeEngineException("Données manquantes dans la réponse du moteur natif.");
        }

        return envelope.Data;
    }

    public void Dispose()
    {
        // The write lock waits until every in-flight call has released its read lock.
        _lifetimeLock.EnterWriteLock();
        try
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before the handle is freed, so any reader that gets the lock
            // afterwards sees the engine as disposed.
            _disposed = true;
            _handle.Dispose();
        }
        finally
        {
            _lifetimeLock.ExitWriteLock();
        }
    }
}
