/*
 * Stand-in for the native DSP library quanevo_dsp: the engine instances and every exported lf_*
 * function. Each string reply is a malloc'd UTF-8 JSON envelope {"ok","data","error"} with
 * snake_case names and enums as numbers, freed by lf_free_string. Every answer is computed from the
 * audio and parameters given; nothing is canned.
 *
 * Approximations made by this stand-in:
 *  - Loudness: ITU-R BS.1770 K-weighting with gating (integrated, 400 ms momentary, 3 s short-term,
 *    loudness range); files shorter than a window are measured over their whole length.
 *  - True peak: 4x oversampled (12-tap windowed-sinc interpolation per phase), interpolated only
 *    next to samples within 6 dB of the sample peak.
 *  - Processing: a plain offline chain (trim, DC removal, Butterworth high-pass, RBJ biquad EQ,
 *    unmask = static dip up to 3 dB over 200-500 Hz, de-harsh = cut up to 6 dB of the 3-8 kHz band
 *    as it stands out from the full signal, 4-band Linkwitz-Riley multiband with a peak compressor
 *    per band, solo and mix, feed-forward compressor, mid/side width and mono maker, tanh/cubic
 *    saturation, tanh pre-clipper, gain toward the target loudness (the drive when no target),
 *    look-ahead limiter at the ceiling and a final trim that holds the true-peak ceiling). A solo
 *    EQ band replaces the EQ in previews by that band's region (band-pass at its frequency and Q,
 *    below/above a shelf); exports ignore it. A dynamic EQ band moves its gain toward gain + range
 *    dB for dB as its band-passed level (10 ms envelope) rises above its threshold. Not processed:
 *    stem rebalance, the linear-phase EQ mode, EQ anti-cramping, the compressor's sidechain HPF,
 *    auto release and stereo link, the pre-clipper knee, the limiter's oversampling, style and
 *    stereo link, codec simulation and the tonal monitor modes.
 *  - Monitor modes MonoSum and Smartphone: meters and vectorscope read the mono sum (momentary
 *    loudness scaled by its unweighted energy ratio).
 *  - Playback is a device stand-in: no sound is played; the transport advances with the clock and
 *    the meters read the samples at its position (the last rendered master, the original or the
 *    reference).
 *  - Genre guess, auto-master, reference match and mix issues are plain rules on the measurements.
 *    Auto-master adds per genre id a few moves from its description, scaled by the intensity
 *    (unknown ids and auto_neutral: loudness, tilt and character moves only).
 *  - Licence and revocation checks always refuse (licence-check stand-in).
 */
#include "dsp.hpp"

#include <algorithm>
#include <chrono>
#include <cmath>
#include <cstdlib>
#include <cstring>
#include <memory>
#include <mutex>

#define QV_EXPORT extern "C" __attribute__((visibility("default")))

using qv::json;

namespace {

const char* kDeviceName = "Stand-in output (no sound)";

/// A loaded or rendered signal with its measurements; shared read-only between calls.
struct Track {
    qv::Audio audio;
    qv::Measures m;
    std::vector<float> compGr, limGr;  // per 100 ms, only for a rendered master
};
using TrackPtr = std::shared_ptr<const Track>;

struct Engine {
    std::mutex mu;  // guards every field below; long work runs on copies outside it
    TrackPtr source, reference, master;
    json rack = json::object();
    bool playing = false, bypass = false, matched = false, loop = false;
    unsigned mode = 0;  // ListenSourceMode: 0 master, 1 original, 2 reference
    double pos = 0, loopStart = 0, loopEnd = 0;
    std::chrono::steady_clock::time_point since;
    std::string device = kDeviceName;

    /// True when the meters read the mono sum (MonitorMode MonoSum or Smartphone).
    bool mono() const {
        auto it = rack.find("monitor_mode");
        return it != rack.end() && it->is_number() && (it->get<int>() == 1 || it->get<int>() == 2);
    }

    /// The signal heard now: the reference, the original (bypass or mode 1) or the master.
    TrackPtr heard() const {
        if (mode == 2 && reference) return reference;
        if (bypass || mode == 1 || !master) return source;
        return master;
    }

    /// Moves the position on by the time elapsed while playing, wraps inside the loop range and
    /// stops at the end.
    void advance() {
        auto now = std::chrono::steady_clock::now();
        TrackPtr t = heard();
        double dur = t ? t->audio.seconds() : 0.0;
        if (playing) {
            double prev = pos;
            pos += std::chrono::duration<double>(now - since).count();
            if (loop && loopEnd > loopStart && prev < loopEnd && pos >= loopEnd)
                pos = loopStart + std::fmod(pos - loopStart, loopEnd - loopStart);
            if (pos >= dur) pos = dur, playing = false;
        }
        since = now;
    }
};

char* dup(const json& j) {
    std::string s = j.dump(-1, ' ', false, json::error_handler_t::replace);
    char* p = static_cast<char*>(std::malloc(s.size() + 1));
    if (p) std::memcpy(p, s.c_str(), s.size() + 1);
    return p;
}

char* ok(const json& data) { return dup({{"ok", true}, {"data", data}, {"error", nullptr}}); }
char* fail(const std::string& e) { return dup({{"ok", false}, {"data", nullptr}, {"error", e}}); }

/// Runs f and turns any exception into an error envelope.
template <class F>
char* guarded(F&& f) {
    try {
        return f();
    } catch (const std::exception& e) {
        return fail(e.what());
    } catch (...) {
        return fail("Unknown error in the DSP stand-in");
    }
}

Engine* E(void* h) {
    if (!h) throw std::runtime_error("Null engine handle");
    return static_cast<Engine*>(h);
}

TrackPtr loadedSource(Engine* e) {
    std::lock_guard<std::mutex> g(e->mu);
    if (!e->source) throw std::runtime_error("No audio file is loaded");
    return e->source;
}

json parseJson(const char* s) {
    json j = json::parse(s ? s : "{}", nullptr, false);
    return j.is_discarded() ? json::object() : j;
}

std::shared_ptr<Track> loadTrack(const char* path) {
    if (!path || !*path) throw std::runtime_error("Empty file path");
    auto t = std::make_shared<Track>();
    qv::SourceMeta meta;
    t->audio = qv::readFile(path, meta);
    t->m = qv::analyze(t->audio, meta);
    return t;
}

/// Energy of octave band k (31.5 Hz .. 16 kHz) minus the straight line fitted over 63 Hz..8 kHz:
/// how far a band stands out from the track's overall tilt. Also returns the slope in dB/octave.
std::array<double, 10> octaveResiduals(const qv::Measures& m, double* slope = nullptr) {
    double sx = 0, sy = 0, sxx = 0, sxy = 0;
    for (int k = 1; k <= 8; ++k) sx += k, sy += m.octaveDb[k], sxx += k * k, sxy += k * m.octaveDb[k];
    double b = (8 * sxy - sx * sy) / (8 * sxx - sx * sx), a = (sy - b * sx) / 8;
    std::array<double, 10> r{};
    for (int k = 0; k < 10; ++k) r[k] = m.octaveDb[k] - (a + b * k);
    if (slope) *slope = b;
    return r;
}

/// Energy share in dB of the octave bands lo..hi within the whole spectrum.
double shareDb(const qv::Measures& m, int lo, int hi) {
    double part = 0, all = 0;
    for (int k = 0; k < 10; ++k) {
        double e = std::pow(10.0, m.octaveDb[k] / 10.0);
        all += e;
        if (k >= lo && k <= hi) part += e;
    }
    return 10.0 * std::log10(std::max(part, 1e-12) / std::max(all, 1e-12));
}

json& bandAt(json& params, size_t i) {
    if (!params["eq_bands"].is_array() || params["eq_bands"].size() <= i) params["eq_bands"] = qv::defaultBandsJson();
    return params["eq_bands"][i];
}

std::string fmt(const char* f, double a, double b = 0, double c = 0) {
    char buf[256];
    std::snprintf(buf, sizeof buf, f, a, b, c);
    return buf;
}

/// A genre description's moves at full intensity: up to three EQ band moves (index, Hz, dB),
/// saturation (0 off, 1 tape, 2 tube) and drive, then (0 = off or kept) pre-clipper threshold,
/// compressor ratio, limiter release, mono maker, width, high-pass, de-harsh, target, ceiling, rate.
struct GenreMoves {
    const char* id;
    struct { int band; double hz, db; } eq[3];
    int sat;
    double satDb, clipDb, compRatio, releaseMs, monoHz, width, hpfHz, deharsh, target, ceiling, rate;
};

const GenreMoves kGenres[] = {
    {"rock_grunge", {{0, 80, 1}, {1, 265, -2.5}, {3, 1830, 2}}, 2, 3, -1.5},
    {"hard_rock_metal", {{0, 80, -1}, {1, 250, -2}}, 0, 0, -2.5, 0, 40, 0, 0, 35},
    {"pop", {{2, 1200, 1.5}, {6, 12500, 2}}, 0, 0, 0, 2, 0, 0, 1.1},
    {"hiphop_trap", {{0, 52, 2.5}, {1, 300, -1.5}}, 0, 0, -2.5},
    {"techno", {{0, 60, 2}}, 0, 0, -1.5, 3, 0, 140},
    {"house", {{0, 62, 2}}, 1, 2.5, 0, 0, 150, 0, 1.15},
    {"trance_edm", {{1, 280, -2}, {5, 8500, 2.5}}, 0, 0, -1, 0, 0, 0, 1.25},
    {"dnb_dubstep", {{0, 48, 2.5}, {2, 1000, 1.5}}, 0, 0, -2, 0, 30},
    {"disco_funk", {{0, 100, 1.5}, {3, 2500, 1.5}}, 1, 2},
    {"rnb_soul", {{0, 60, 1.5}, {3, 3000, 1}}, 2, 2},
    {"reggae_dub", {{0, 62, 2.5}, {6, 12000, -1.5}}, 1, 2.5},
    {"jazz_acoustic", {}, 0},
    {"classical", {}, 0},
    {"indie_lofi", {}, 1, 3},
    {"podcast_voice", {{3, 3000, 1.5}}, 0, 0, 0, 3, 0, 0, 0, 78, 0.5, -16},
    {"broadcast_ebu_r128", {}, 0, 0, 0, 0, 0, 0, 0, 0, 0, -23, -1, 48000},
};

json exportReport(const Track& before, const qv::Measures& after, const qv::Params& p, const qv::Render& r) {
    int depth = after.meta.bitDepth == 16 ? 0 : after.meta.bitDepth == 32 ? 2 : 1;
    return {{"before", qv::reportJson(before.m)},
            {"after", qv::reportJson(after)},
            {"output_path", after.meta.path},
            {"output_sample_rate", after.rate},
            {"output_bit_depth", depth},
            {"output_format", p.format == 1 ? 1 : 0},
            {"applied_limiter_drive_db", r.driveDb},
            {"applied_safety_trim_db", r.safetyTrimDb}};
}

}  // namespace

// ---- Life cycle ---------------------------------------------------------------------------

QV_EXPORT void* lf_engine_create() {
    try {
        return new Engine();
    } catch (...) {
        return nullptr;
    }
}

QV_EXPORT void lf_engine_destroy(void* h) { delete static_cast<Engine*>(h); }

QV_EXPORT void lf_free_string(char* s) { std::free(s); }

// ---- Loading and analysis -----------------------------------------------------------------

QV_EXPORT char* lf_load_file(void* h, const char* path) {
    return guarded([&] {
        Engine* e = E(h);
        auto t = loadTrack(path);
        std::lock_guard<std::mutex> g(e->mu);
        e->source = t;
        e->master.reset();
        e->playing = false;
        e->pos = 0;
        e->loop = false;
        return ok(qv::reportJson(t->m));
    });
}

QV_EXPORT char* lf_load_reference(void* h, const char* path) {
    return guarded([&] {
        Engine* e = E(h);
        auto t = loadTrack(path);
        std::lock_guard<std::mutex> g(e->mu);
        e->reference = t;
        return ok(qv::reportJson(t->m));
    });
}

QV_EXPORT void lf_clear_reference(void* h) {
    if (!h) return;
    Engine* e = E(h);
    std::lock_guard<std::mutex> g(e->mu);
    e->advance();
    e->reference.reset();
}

QV_EXPORT char* lf_get_eq_curve(const char* paramsJson, uint32_t sampleRate, uint32_t numPoints) {
    return guarded([&] {
        qv::Params p = qv::parseParams(parseJson(paramsJson));
        return ok(qv::eqCurve(p.bands, p.eqOn, sampleRate ? sampleRate : 48000, numPoints ? numPoints : 128));
    });
}

QV_EXPORT char* lf_update_params(void* h, const char* paramsJson) {
    return guarded([&] {
        Engine* e = E(h);
        json j = parseJson(paramsJson);
        qv::Params p = qv::parseParams(j);
        uint32_t rate = 48000;
        {
            std::lock_guard<std::mutex> g(e->mu);
            e->rack = j.is_object() ? j : json::object();
            if (e->source) rate = e->source->audio.rate;
        }
        return ok(qv::eqCurve(p.bands, p.eqOn, rate, 128));
    });
}

QV_EXPORT char* lf_preview_analyze(void* h, const char* paramsJson) {
    return guarded([&] {
        Engine* e = E(h);
        TrackPtr src = loadedSource(e);
        qv::Params p = qv::parseParams(parseJson(paramsJson));
        qv::Render r = qv::renderChain(src->audio, p);
        auto t = std::make_shared<Track>();
        qv::SourceMeta meta = src->m.meta;
        meta.format = "PREVIEW";
        t->audio = std::move(r.audio);
        t->m = qv::analyze(t->audio, meta);
        t->compGr = r.compGr;
        t->limGr = r.limGr;
        {
            std::lock_guard<std::mutex> g(e->mu);
            e->advance();
            if (e->source == src) e->master = t;
        }
        return ok({{"after", qv::reportJson(t->m)},
                   {"applied_limiter_drive_db", r.driveDb},
                   {"applied_safety_trim_db", r.safetyTrimDb},
                   {"loudness_match_delta_db", src->m.integrated - t->m.integrated}});
    });
}

QV_EXPORT char* lf_export_master(void* h, const char* paramsJson, const char* outPath) {
    return guarded([&] {
        Engine* e = E(h);
        if (!outPath || !*outPath) throw std::runtime_error("Empty output path");
        TrackPtr src = loadedSource(e);
        qv::Params p = qv::parseParams(parseJson(paramsJson));
        p.soloBand = -1;  // a soloed EQ band is for listening only
        qv::Render r = qv::renderChain(src->audio, p);
        qv::Audio out = qv::resample(r.audio, p.targetRate);
        qv::applyFades(out, p.fadeIn, p.fadeOut, p.gap);
        if (p.limOn) r.safetyTrimDb += qv::holdCeiling(out, p.ceiling);
        qv::SourceMeta meta;
        qv::Audio written = qv::writeFile(out, p, outPath, meta);
        qv::Measures after = qv::analyze(written, meta);
        return ok(exportReport(*src, after, p, r));
    });
}

// ---- Suggestions --------------------------------------------------------------------------

QV_EXPORT char* lf_auto_master_v2(void* h, const char* presetId, const char* genreId, const char* characterId,
                                  double intensity) {
    return guarded([&] {
        Engine* e = E(h);
        TrackPtr src = loadedSource(e);
        json params;
        {
            std::lock_guard<std::mutex> g(e->mu);
            params = e->rack;
        }
        std::string genre = genreId && *genreId ? genreId : "auto_neutral";
        std::string ch = characterId && *characterId ? characterId : "balanced";
        double k = std::clamp(std::isfinite(intensity) ? intensity : 0.5, 0.0, 1.0);
        const qv::Measures& m = src->m;
        qv::Params cur = qv::parseParams(params);
        json notes = json::array();
        const GenreMoves* gm = nullptr;
        for (const auto& g : kGenres) gm = genre == g.id ? &g : gm;

        double target = cur.hasTarget ? cur.target : -14.0;
        if (ch == "punchy") target += 1.0;
        if (ch == "transparent") target -= 1.0;
        if (gm && gm->target < 0) target = gm->target;
        double measured = m.integrated + cur.inputTrim;
        double drive = std::clamp(target - measured, -24.0, 24.0);
        params["limiter_enabled"] = true;
        params["limiter_target_lufs"] = target;
        notes.push_back(fmt("Loudness: %.1f LUFS measured, target %.1f LUFS, drive %+.1f dB", measured, target, drive));

        // Tilt: the measured octave slope against the character's reference slope.
        double slope = 0;
        octaveResiduals(m, &slope);
        double ref = ch == "analog" ? -2.0 : ch == "vocal" ? -1.0 : ch == "punchy" ? -1.2 : -1.5;
        double tilt = std::clamp((ref - slope) * 4.0, -4.0, 4.0) * k * (ch == "transparent" ? 0.5 : 1.0);
        bandAt(params, 7)["gain_db"] = tilt;
        bandAt(params, 7)["enabled"] = true;
        params["eq_enabled"] = true;
        notes.push_back(fmt("Tonal balance: slope %.1f dB/oct against %.1f, tilt %+.1f dB", slope, ref, tilt));

        if (gm) {
            // The genre's moves, scaled by the intensity, over a reset of the seven tone bands.
            std::string note = "Genre " + genre + ":";
            auto set = [&](bool on, const char* key, json v, const char* what) {
                if (on) params[key] = v, note += fmt(what, v.get<double>());
            };
            json flat = qv::defaultBandsJson();
            for (size_t i = 0; i < 7; ++i) bandAt(params, i)["freq_hz"] = flat[i]["freq_hz"], bandAt(params, i)["gain_db"] = 0.0;
            for (const auto& mv : gm->eq)
                if (mv.db != 0) {
                    json& b = bandAt(params, size_t(mv.band));
                    b["freq_hz"] = mv.hz, b["gain_db"] = mv.db * k, b["enabled"] = true;
                    note += fmt(" band %.0f %+.1f dB at %.0f Hz,", mv.band + 1, mv.db * k, mv.hz);
                }
            params["saturation_enabled"] = gm->sat > 0, params["pre_clipper_enabled"] = gm->clipDb < 0;
            params["compressor_enabled"] = gm->compRatio > 0, params["hpf_enabled"] = gm->hpfHz > 0;
            params["stereo_enabled"] = gm->monoHz > 0 || gm->width > 0;
            set(gm->sat > 0, "saturation_mode", gm->sat - 1, gm->sat == 2 ? " tube" : " tape");
            set(gm->sat > 0, "saturation_drive_db", gm->satDb * k, " saturation %.1f dB,");
            set(gm->clipDb < 0, "pre_clipper_threshold_db", gm->clipDb * k, " pre-clipper at %.1f dB,");
            set(gm->compRatio > 0, "comp_threshold_db", std::round(m.rms - 4.0), " glue compressor at %.0f dB");
            set(gm->compRatio > 0, "comp_ratio", 1.0 + (gm->compRatio - 1.0) * k, ", %.1f:1,");
            set(gm->releaseMs > 0, "limiter_release_ms", gm->releaseMs, " limiter release %.0f ms,");
            set(gm->monoHz > 0, "mono_maker_hz", gm->monoHz, " mono maker %.0f Hz,");
            set(gm->width > 0, "stereo_width", 1.0 + (gm->width - 1.0) * k, " width %.2f,");
            set(gm->hpfHz > 0, "hpf_freq_hz", gm->hpfHz, " high-pass %.0f Hz,");
            set(true, "deharsh_amount", gm->deharsh * k, gm->deharsh > 0 ? " de-harsh %.2f," : "");
            set(gm->target < 0, "limiter_target_lufs", gm->target, " target %.1f LUFS,");
            set(gm->ceiling < 0, "limiter_ceiling_dbtp", gm->ceiling, " ceiling %.1f dBTP,");
            set(gm->rate > 0, "target_sample_rate", uint32_t(gm->rate), " %.0f Hz output,");
            if (note.back() == ':') note += " no colouring,";
            note.back() = '.';
            notes.push_back(note);
        }
        if (m.clipped > 0) {
            params["input_trim_db"] = std::min(cur.inputTrim, -1.0);
            notes.push_back(fmt("Clipped source (%.0f samples): input trimmed to %.1f dB", double(m.clipped),
                                std::min(cur.inputTrim, -1.0)));
        }
        if (ch == "punchy") {
            params["compressor_enabled"] = true;
            params["comp_threshold_db"] = std::round(m.rms - 4.0);
            params["comp_ratio"] = 2.0 + k;
            params["comp_attack_ms"] = 20.0;
            params["pre_clipper_enabled"] = true;
            notes.push_back(fmt("Punchy: glue compressor at %.0f dB, ratio %.1f, pre-clipper on", std::round(m.rms - 4.0), 2.0 + k));
        } else if (ch == "analog") {
            params["saturation_enabled"] = true;
            params["saturation_mode"] = 0;
            params["saturation_drive_db"] = 1.0 + 3.0 * k;
            bandAt(params, 0)["gain_db"] = 1.0 * k;
            notes.push_back(fmt("Analog: tape saturation %.1f dB, low shelf %+.1f dB", 1.0 + 3.0 * k, 1.0 * k));
        } else if (ch == "vocal") {
            bandAt(params, 3)["gain_db"] = 1.5 * k;
            bandAt(params, 1)["gain_db"] = -1.0 * k;
            notes.push_back(fmt("Vocal: presence %+.1f dB at 3 kHz, low-mid %+.1f dB at 300 Hz", 1.5 * k, -1.0 * k));
        } else if (ch == "transparent") {
            params["compressor_enabled"] = false;
            params["saturation_enabled"] = false;
            params["limiter_style"] = 0;
            notes.push_back("Transparent: compressor and saturation off, transparent limiter");
        }
        return ok({{"preset_id", presetId ? presetId : ""},
                   {"genre_id", genre},
                   {"character_id", ch},
                   {"params", params},
                   {"applied_drive_db", drive},
                   {"notes", notes}});
    });
}

QV_EXPORT char* lf_auto_master(void* h, const char* presetId, const char* genreId, double intensity) {
    return lf_auto_master_v2(h, presetId, genreId, "balanced", intensity);
}

QV_EXPORT char* lf_match_reference(void* h, double amount) {
    return guarded([&] {
        Engine* e = E(h);
        TrackPtr src, ref;
        json params;
        {
            std::lock_guard<std::mutex> g(e->mu);
            src = e->source, ref = e->reference, params = e->rack;
        }
        if (!src) throw std::runtime_error("No audio file is loaded");
        if (!ref) throw std::runtime_error("No reference track is loaded");
        double k = std::clamp(std::isfinite(amount) ? amount : 0.5, 0.0, 1.0);
        qv::Params cur = qv::parseParams(params);
        double delta = ref->m.integrated - src->m.integrated;
        double base = cur.hasTarget ? cur.target : src->m.integrated;
        double target = base + k * (ref->m.integrated - base);
        params["limiter_enabled"] = true;
        params["limiter_target_lufs"] = target;
        json notes = json::array();
        notes.push_back(fmt("Reference %.1f LUFS, track %.1f LUFS: target %.1f LUFS", ref->m.integrated, src->m.integrated, target));
        // Tone: low (63-250 Hz), mid (500 Hz-2 kHz) and high (4-16 kHz) energy shares compared.
        const int lo[3] = {1, 4, 7}, hi[3] = {3, 6, 9}, bandIdx[3] = {0, 2, 6};
        const char* names[3] = {"Low shelf", "Mid bell", "High shelf"};
        for (int i = 0; i < 3; ++i) {
            double diff = shareDb(ref->m, lo[i], hi[i]) - shareDb(src->m, lo[i], hi[i]);
            double gain = std::clamp(diff * k, -6.0, 6.0);
            bandAt(params, size_t(bandIdx[i]))["gain_db"] = gain;
            bandAt(params, size_t(bandIdx[i]))["enabled"] = true;
            notes.push_back(fmt((std::string(names[i]) + ": %+.1f dB (difference %+.1f dB)").c_str(), gain, diff));
        }
        params["eq_enabled"] = true;
        return ok({{"reference_lufs", ref->m.integrated}, {"target_lufs_delta_db", delta}, {"params", params}, {"notes", notes}});
    });
}

QV_EXPORT char* lf_analyze_ai_mix(void* h) {
    return guarded([&] {
        const qv::Measures& m = loadedSource(E(h))->m;
        double slope = 0;
        auto res = octaveResiduals(m, &slope);
        double sub = shareDb(m, 0, 1), bright = shareDb(m, 7, 9), plr = m.truePeak - m.integrated;

        // Genre guess: distance of (loudness, dynamics, low-end share, brightness) to plain genre
        // profiles, turned into confidences.
        struct G { const char* id; const char* name; double lufs, lra, sub, bright; };
        static const G genres[] = {
            {"pop", "Pop / Modern Pop", -9, 5, -9, -16},
            {"hiphop_trap", "Hip-Hop / Rap / Trap", -8, 4, -3, -20},
            {"techno", "Techno / Industrial", -8, 3, -4, -17},
            {"rock_grunge", "Rock / Grunge", -9, 6, -10, -14},
            {"hard_rock_metal", "Hard Rock / Metal", -8, 4, -11, -12},
            {"jazz_acoustic", "Jazz / Acoustic", -16, 10, -14, -20},
            {"classical", "Classical / Orchestral", -20, 15, -16, -22},
            {"podcast_voice", "Podcast / Voiceover", -16, 6, -20, -24},
            {"auto_neutral", "Auto / Balanced Neutral", -12, 7, -10, -18},
        };
        std::vector<std::pair<double, const G*>> scored;
        double total = 0;
        for (const auto& g : genres) {
            double d = std::pow((m.integrated - g.lufs) / 4.0, 2) + std::pow((m.lra - g.lra) / 4.0, 2) +
                       std::pow((sub - g.sub) / 5.0, 2) + std::pow((bright - g.bright) / 5.0, 2);
            double s = std::exp(-0.125 * d);
            scored.push_back({s, &g});
            total += s;
        }
        std::sort(scored.begin(), scored.end(), [](auto& a, auto& b) { return a.first > b.first; });
        json top = json::array();
        for (size_t i = 0; i < 3; ++i) {
            double c = total > 0 ? scored[i].first / total : 1.0 / 9;
            top.push_back({{"genre_id", scored[i].second->id}, {"display_name", scored[i].second->name}, {"confidence", c}});
        }

        json issues = json::array();
        auto issue = [&](const char* code, const char* sev, const std::string& detail, json freq, json val) {
            issues.push_back({{"code", code}, {"severity", sev}, {"detail", detail}, {"freq_hz", freq}, {"value_db", val}});
        };
        if (m.clipped > 0)
            issue("ClippedSource", "high", fmt("%.0f clipped samples, sample peak %.2f dBFS", double(m.clipped), m.samplePeak), nullptr, m.samplePeak);
        if ((res[0] > 6.0 && sub > -15.0) || sub > -4.0)
            issue("SubExcess", res[0] > 10.0 ? "high" : "medium", fmt("Sub band (31 Hz) %+.1f dB above the track's tilt, %.1f dB of the energy", res[0], sub), 31.5, res[0]);
        if (res[3] > 4.0 && shareDb(m, 3, 3) > -12.0)
            issue("MudBuildup", res[3] > 7.0 ? "high" : "medium", fmt("Low-mid band (250 Hz) %+.1f dB above the track's tilt", res[3]), 250.0, res[3]);
        if (std::max(res[7], res[8]) > 4.0 && shareDb(m, 7, 8) > -20.0)
            issue("HarshSibilance", std::max(res[7], res[8]) > 7.0 ? "high" : "medium",
                  fmt("Presence band (4-8 kHz) %+.1f dB above the track's tilt", std::max(res[7], res[8])), res[7] > res[8] ? 4000.0 : 8000.0,
                  std::max(res[7], res[8]));
        if (m.correlation < 0.2)
            issue("PhaseRisk", m.correlation < 0.0 ? "high" : "medium", fmt("Stereo correlation %.2f: the mono sum loses level", m.correlation), nullptr, nullptr);
        if (plr < 8.0 && m.lra < 3.0 && m.integrated > -12.0)
            issue("OverCompressed", plr < 6.0 ? "high" : "medium", fmt("Peak-to-loudness %.1f dB, loudness range %.1f LU", plr, m.lra), nullptr, plr);
        if (issues.empty()) issue("HealthyMix", "info", fmt("No issue found (%.1f LUFS, %.1f LU)", m.integrated, m.lra), nullptr, nullptr);

        return ok({{"detected_genre_id", top[0]["genre_id"]},
                   {"detected_genre_name", top[0]["display_name"]},
                   {"confidence", top[0]["confidence"]},
                   {"chorus_start_secs", m.chorusStart},
                   {"chorus_end_secs", m.chorusEnd},
                   {"chorus_lufs", m.chorusLufs},
                   {"top_genres", top},
                   {"issues", issues}});
    });
}

// ---- Transport (no sound is played) -------------------------------------------------------

QV_EXPORT char* lf_playback_play(void* h) {
    return guarded([&] {
        Engine* e = E(h);
        std::lock_guard<std::mutex> g(e->mu);
        e->advance();
        TrackPtr t = e->heard();
        if (!t) return ok(false);
        if (e->pos >= t->audio.seconds()) e->pos = 0;
        e->playing = true;
        return ok(true);
    });
}

QV_EXPORT void lf_playback_pause(void* h) {
    if (!h) return;
    Engine* e = E(h);
    std::lock_guard<std::mutex> g(e->mu);
    e->advance();
    e->playing = false;
}

QV_EXPORT void lf_playback_stop(void* h) {
    if (!h) return;
    Engine* e = E(h);
    std::lock_guard<std::mutex> g(e->mu);
    e->playing = false;
    e->pos = 0;
}

QV_EXPORT void lf_playback_seek(void* h, double secs) {
    if (!h) return;
    Engine* e = E(h);
    std::lock_guard<std::mutex> g(e->mu);
    e->advance();
    TrackPtr t = e->heard();
    e->pos = std::clamp(std::isfinite(secs) ? secs : 0.0, 0.0, t ? t->audio.seconds() : 0.0);
}

QV_EXPORT void lf_playback_set_ab(void* h, uint32_t bypass, uint32_t loudnessMatched) {
    if (!h) return;
    Engine* e = E(h);
    std::lock_guard<std::mutex> g(e->mu);
    e->advance();
    e->bypass = bypass != 0;
    e->matched = loudnessMatched != 0;
}

QV_EXPORT void lf_playback_set_listen_mode(void* h, uint32_t mode, uint32_t loudnessMatched) {
    if (!h) return;
    Engine* e = E(h);
    std::lock_guard<std::mutex> g(e->mu);
    e->advance();
    e->mode = mode <= 2 ? mode : 0;
    e->matched = loudnessMatched != 0;
}

QV_EXPORT void lf_playback_set_loop(void* h, uint32_t enabled, double startSecs, double endSecs) {
    if (!h) return;
    Engine* e = E(h);
    std::lock_guard<std::mutex> g(e->mu);
    e->advance();
    e->loop = enabled != 0 && std::isfinite(startSecs) && std::isfinite(endSecs) && endSecs > startSecs;
    e->loopStart = std::max(0.0, startSecs);
    e->loopEnd = endSecs;
}

/// Same layout as LiveMetersNative (56 bytes).
struct LiveMetersNative {
    uint32_t isPlaying, isBypassed;
    double positionSecs, durationSecs;
    float peakLeftDb, peakRightDb, momentaryLufs, compGrDb, limiterGrDb, stereoCorrelation, loudnessMatchGainDb,
        liveTruePeakDb;
};
static_assert(sizeof(LiveMetersNative) == 56, "LiveMetersNative layout");

QV_EXPORT uint32_t lf_get_live_meters(void* h, LiveMetersNative* out) {
    if (!h || !out) return 0;
    Engine* e = E(h);
    TrackPtr t, src, ref;
    bool mono;
    {
        std::lock_guard<std::mutex> g(e->mu);
        e->advance();
        t = e->heard();
        src = e->source, ref = e->reference, mono = e->mono();
        *out = LiveMetersNative{};
        out->isPlaying = e->playing;
        out->isBypassed = e->bypass;
        out->positionSecs = e->pos;
        // Loudness match: the gain that brings the heard original or reference to the master.
        if (e->matched && e->master && t != e->master) out->loudnessMatchGainDb = float(e->master->m.integrated - t->m.integrated);
    }
    if (!t) return 0;
    const qv::Audio& a = t->audio;
    out->durationSecs = a.seconds();
    size_t at = std::min(a.frames(), size_t(out->positionSecs * a.rate));
    size_t from50 = at > a.rate / 20 ? at - a.rate / 20 : 0, from400 = at > a.rate * 2 / 5 ? at - a.rate * 2 / 5 : 0;
    if (at == from50) at = std::min(a.frames(), from50 + a.rate / 20);
    qv::Audio w;  // the last 50 ms, summed to mono in a mono monitor mode
    w.rate = a.rate;
    w.l.assign(a.l.begin() + long(from50), a.l.begin() + long(at));
    w.r.assign(a.r.begin() + long(from50), a.r.begin() + long(at));
    for (size_t i = 0; mono && i < w.frames(); ++i) w.l[i] = w.r[i] = 0.5f * (w.l[i] + w.r[i]);
    float pl = 0, pr = 0;
    double sll = 0, srr = 0, slr = 0;
    for (size_t i = 0; i < w.frames(); ++i) pl = std::max(pl, std::fabs(w.l[i])), pr = std::max(pr, std::fabs(w.r[i]));
    for (size_t i = from400; i < at; ++i) sll += a.l[i] * a.l[i], srr += a.r[i] * a.r[i], slr += a.l[i] * a.r[i];
    float g = out->loudnessMatchGainDb;
    out->peakLeftDb = float(qv::toDb(pl)) + g;
    out->peakRightDb = float(qv::toDb(pr)) + g;
    out->liveTruePeakDb = float(qv::toDb(qv::truePeakLin(w, 0, w.frames()))) + g;
    out->stereoCorrelation = sll > 0 && srr > 0 && !mono ? float(slr / std::sqrt(sll * srr)) : 1.0f;
    size_t seg = size_t(out->positionSecs * 10.0);
    double ms = 0;
    int cnt = 0;
    for (size_t k = seg >= 3 ? seg - 3 : 0; k <= seg && k < t->m.seg.size(); ++k) ms += t->m.seg[k], ++cnt;
    // Mono sum: the stereo loudness scaled by the (unweighted) energy ratio of the mono sum.
    if (mono && sll + srr > 0) ms *= (sll + srr + 2 * slr) / (2 * (sll + srr));
    out->momentaryLufs = float(cnt ? qv::lufsOf(ms / cnt) : -70.0) + g;
    if (seg < t->compGr.size()) out->compGrDb = t->compGr[seg];
    if (seg < t->limGr.size()) out->limiterGrDb = t->limGr[seg];
    return 1;
}

QV_EXPORT uint32_t lf_get_vectorscope_samples(void* h, float* outLr, uint32_t maxPoints) {
    if (!h || !outLr) return 0;
    Engine* e = E(h);
    TrackPtr t;
    double pos;
    bool mono;
    {
        std::lock_guard<std::mutex> g(e->mu);
        e->advance();
        t = e->heard();
        pos = e->pos, mono = e->mono();
    }
    if (!t) return 0;
    const qv::Audio& a = t->audio;
    size_t at = std::min(a.frames(), size_t(pos * a.rate)), n = std::min<size_t>(maxPoints, a.frames() - at);
    for (size_t i = 0; i < n; ++i) outLr[2 * i] = a.l[at + i], outLr[2 * i + 1] = a.r[at + i];
    for (size_t i = 0; mono && i < n; ++i) outLr[2 * i] = outLr[2 * i + 1] = 0.5f * (outLr[2 * i] + outLr[2 * i + 1]);
    return uint32_t(n);
}

QV_EXPORT char* lf_list_audio_devices() {
    return guarded([] { return ok(json::array({{{"name", kDeviceName}, {"is_default", true}}})); });
}

QV_EXPORT char* lf_set_audio_device(void* h, const char* name) {
    return guarded([&] {
        Engine* e = E(h);
        std::lock_guard<std::mutex> g(e->mu);
        e->device = name && *name ? name : kDeviceName;
        return ok(e->device);
    });
}

// ---- Licence-check stand-in: always refuses -----------------------------------------------

QV_EXPORT char* lf_verify_license_v1(const char*, const uint8_t*, uint32_t, int64_t, const char*) {
    // Status 4 = LicenseValidationStatus.InvalidSignature; no key is ever accepted.
    return ok({{"status", 4},
               {"payload", nullptr},
               {"error_detail", "Licence-check stand-in: this build accepts no licence key"}});
}

QV_EXPORT char* lf_verify_revocation_list_v1(const char*, const uint8_t*, uint32_t, int64_t, int64_t) {
    return fail("Revocation-check stand-in: this build accepts no revocation list");
}
