/*
 * Declares the native entry points; the LibraryImport source generator emits their marshalling at
 * build time. Except for lf_engine_create, each function returning IntPtr gives back a UTF-8 JSON
 * string that the caller must release exactly once with lf_free_string. The handle argument is
 * always the pointer returned by lf_engine_create. Where StringMarshalling.Utf8 is set, managed
 * strings are passed as UTF-8.
 */
using System.Runtime.InteropServices;

namespace QuaneVo.NativeInterop;

/// <summary>
/// P/Invoke vers la DLL native `quanevo_dsp.dll` (file stable FFI).
/// 
/// Layout passage de valeurs : structs via <see cref="LayoutKind.Sequential"/>,
/// chaînes en UTF-8, ressources opaques via <see cref="IntPtr"/>.
/// </summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// No extension is given; the runtime probes the platform's usual prefixes and suffixes when it
    /// resolves the library.
    /// </summary>
    private const string LibraryName = "quanevo_dsp";

    // ---- Cycle de vie ------------------------------------------------------

    [LibraryImport(LibraryName)]
    internal static partial System.IntPtr lf_engine_create();

    /// <summary>
    /// Frees the engine instance; EngineSafeHandle.ReleaseHandle is its only caller.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial void lf_engine_destroy(System.IntPtr handle);

    /// <summary>
    /// Must get exactly a pointer returned by one of the string-returning functions.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial void lf_free_string(System.IntPtr ptr);

    // ---- Chargement reference / match pop ----------------------------

    [LibraryImport(LibraryName)]
    internal static partial void lf_clear_reference(System.IntPtr handle);

    /// <summary>
    /// Returns a JSON reply string that the caller must free.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial System.IntPtr lf_match_reference(System.IntPtr handle, double amount);

    [LibraryImport(LibraryName)]
    internal static partial System.IntPtr lf_analyze_ai_mix(System.IntPtr handle);

    // ---- Logique pure --------------------------------------------------

    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial System.IntPtr lf_load_file(System.IntPtr handle, string pathUtf8);

    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial System.IntPtr lf_load_reference(System.IntPtr handle, string pathUtf8);

    /// <summary>
    /// Takes MasteringParams serialised to JSON.
    /// </summary>
    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial System.IntPtr lf_update_params(System.IntPtr handle, string paramsJson);

    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial System.IntPtr lf_auto_master(
        System.IntPtr handle,
        string presetIdUtf8,
        string? genreIdUtf8,
        double intensity);

    /// <summary>
    /// The signature allows null genre and character, but QuaneVoEngine always passes non-null
    /// defaults.
    /// </summary>
    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial System.IntPtr lf_auto_master_v2(
        System.IntPtr handle,
        string presetIdUtf8,
        string? genreIdUtf8,
        string? characterIdUtf8,
        double intensity);

    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial System.IntPtr lf_preview_analyze(System.IntPtr handle, string paramsJson);

    /// <summary>
    /// Takes the parameter JSON and the output path, both as UTF-8.
    /// </summary>
    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial System.IntPtr lf_export_master(
        System.IntPtr handle,
        string paramsJson,
        string outputPathUtf8);

    /// <summary>
    /// Returns nonzero when outMeters was filled; LiveMetersNative must match the native struct
    /// field for field.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial uint lf_get_live_meters(System.IntPtr handle, out LiveMetersNative outMeters);

    // ---- Lecteur miniplayer ---------------------------------------------------------

    [LibraryImport(LibraryName)]
    internal static partial System.IntPtr lf_playback_play(System.IntPtr handle);

    /// <summary>
    /// Returns nothing, so there is no reply string to free.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial void lf_playback_pause(System.IntPtr handle);

    [LibraryImport(LibraryName)]
    internal static partial void lf_playback_stop(System.IntPtr handle);

    [LibraryImport(LibraryName)]
    internal static partial void lf_playback_seek(System.IntPtr handle, double seconds);

    /// <summary>
    /// Booleans are sent as 0 or 1.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial void lf_playback_set_ab(System.IntPtr handle, uint bypass, uint loudnessMatched);

    /// <summary>
    /// Mode is the ListenSourceMode value cast to uint.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial void lf_playback_set_listen_mode(System.IntPtr handle, uint mode, uint loudnessMatched);

    /// <summary>
    /// enabled is 0 or 1; the loop bounds are in seconds.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial void lf_playback_set_loop(
        System.IntPtr handle,
        uint enabled,
        double startSecs,
        double endSecs);

    /// <summary>
    /// Takes no handle: device listing does not depend on an engine instance.
    /// </summary>
    [LibraryImport(LibraryName)]
    internal static partial System.IntPtr lf_list_audio_devices();

    /// <summary>
    /// Returns a JSON reply whose data is a string.
    /// </summary>
    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial System.IntPtr lf_set_audio_device(
        System.IntPtr handle,
        string deviceNameUtf8);

    // ---- Vectorscope live (Lissajous) ------------------------------------------

    [LibraryImport(LibraryName)]
    internal static partial uint lf_get_vectorscope_samples(
        System.IntPtr handle,
        [Out] float[] outInterleavedLr,
        uint maxPoints);

    /// <summary>Calcule la courbe EQ pour un jeu de paramètres donné — pas d'état natif.</summary>
    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial System.IntPtr lf_get_eq_curve(
        string paramsJson,
        uint sampleRate,
        uint numPoints);

    // ---- License Ed25519 ---------------------------------------------

    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial System.IntPtr lf_verify_license_v1(
        string keyUtf8,
        byte* spkiDer,
        uint spkiLen,
        long buildUtcUnixSecs,
        string? extraRevokedCsvUtf8);

    /// <summary>
    /// The key array is pinned during the call and null is sent as a null pointer; spkiLen must
    /// match its length.
    /// </summary>
    [LibraryImport(LibraryName, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial System.IntPtr lf_verify_revocation_list_v1(
        string rawListUtf8,
        byte[]? spkiDer,
        uint spkiLen,
        long nowUtcUnixSecs,
        long minVersionMs);
}
