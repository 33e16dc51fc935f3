/*
 * Stand-in for the native DSP library quanevo_dsp: the mastering chain and file input/output.
 * Reads the MasteringParams JSON (snake_case, enums as numbers, missing fields at their defaults),
 * designs the EQ biquads and their curve, runs the plain chain (trim, DC removal, high-pass, EQ with
 * its dynamic bands or a solo band, unmask, de-harsh, multiband, compressor, stereo width and mono
 * maker, saturation, pre-clipper, loudness gain and look-ahead limiter), resamples, fades, dithers
 * and writes WAV or FLAC with tags through libsndfile.
 */
#include "dsp.hpp"

#include <sndfile.h>

#include <algorithm>
#include <cmath>
#include <complex>
#include <deque>
#include <initializer_list>
#include <stdexcept>

namespace qv {

namespace {

constexpr double kPi = 3.14159265358979323846;

double num(const json& j, const char* k, double d) {
    auto it = j.find(k);
    return it != j.end() && it->is_number() ? it->get<double>() : d;
}

bool flag(const json& j, const char* k, bool d) {
    auto it = j.find(k);
    return it != j.end() && it->is_boolean() ? it->get<bool>() : d;
}

double dbToLin(double db) { return std::pow(10.0, db / 20.0); }

/// One RBJ-cookbook section ("peak", "low", "high", "lp", "hp", "bp", "ap", "notch").
Biquad design(const char* kind, double f, double gainDb, double q, double rate) {
    f = std::clamp(f, 5.0, 0.49 * rate);
    q = std::clamp(q, 0.1, 30.0);
    double w = 2.0 * kPi * f / rate, c = std::cos(w), al = std::sin(w) / (2.0 * q);
    double A = std::pow(10.0, gainDb / 40.0), sa = 2.0 * std::sqrt(A) * al;
    double b0, b1, b2, a0, a1, a2;
    std::string k = kind;
    if (k == "peak") {
        b0 = 1 + al * A, b1 = -2 * c, b2 = 1 - al * A, a0 = 1 + al / A, a1 = -2 * c, a2 = 1 - al / A;
    } else if (k == "low") {
        b0 = A * ((A + 1) - (A - 1) * c + sa), b1 = 2 * A * ((A - 1) - (A + 1) * c), b2 = A * ((A + 1) - (A - 1) * c - sa);
        a0 = (A + 1) + (A - 1) * c + sa, a1 = -2 * ((A - 1) + (A + 1) * c), a2 = (A + 1) + (A - 1) * c - sa;
    } else if (k == "high") {
        b0 = A * ((A + 1) + (A - 1) * c + sa), b1 = -2 * A * ((A - 1) + (A + 1) * c), b2 = A * ((A + 1) + (A - 1) * c - sa);
        a0 = (A + 1) - (A - 1) * c + sa, a1 = 2 * ((A - 1) - (A + 1) * c), a2 = (A + 1) - (A - 1) * c - sa;
    } else if (k == "lp") {
        b0 = (1 - c) / 2, b1 = 1 - c, b2 = (1 - c) / 2, a0 = 1 + al, a1 = -2 * c, a2 = 1 - al;
    } else if (k == "hp") {
        b0 = (1 + c) / 2, b1 = -(1 + c), b2 = (1 + c) / 2, a0 = 1 + al, a1 = -2 * c, a2 = 1 - al;
    } else if (k == "bp") {  // 0 dB at the centre
        b0 = al, b1 = 0, b2 = -al, a0 = 1 + al, a1 = -2 * c, a2 = 1 - al;
    } else if (k == "ap") {
        b0 = 1 - al, b1 = -2 * c, b2 = 1 + al, a0 = 1 + al, a1 = -2 * c, a2 = 1 - al;
    } else {  // notch
        b0 = 1, b1 = -2 * c, b2 = 1, a0 = 1 + al, a1 = -2 * c, a2 = 1 - al;
    }
    Biquad s;
    s.b0 = b0 / a0, s.b1 = b1 / a0, s.b2 = b2 / a0, s.a1 = a1 / a0, s.a2 = a2 / a0;
    return s;
}

/// Butterworth cascade for a FilterSlope (12/24/36/48 dB per octave = order 2/4/6/8); a 12 dB
/// filter takes the band's own Q.
std::vector<Biquad> passFilter(const char* kind, double f, int slope, double q, double rate) {
    int order = 2 * (std::clamp(slope, 0, 3) + 1);
    std::vector<Biquad> out;
    for (int k = 0; k < order / 2; ++k) {
        double qk = order == 2 ? q : 1.0 / (2.0 * std::cos((2 * k + 1) * kPi / (2.0 * order)));
        out.push_back(design(kind, f, 0, qk, rate));
    }
    return out;
}

std::vector<Biquad> bandSections(const Band& b, double rate) {
    switch (b.type) {
        case 0: return {design("low", b.freq, b.gain, b.q, rate)};
        case 2: return {design("high", b.freq, b.gain, b.q, rate)};
        case 3: return passFilter("hp", b.freq, b.slope, b.q, rate);
        case 4: return passFilter("lp", b.freq, b.slope, b.q, rate);
        case 5: return {design("low", b.freq, -b.gain / 2, b.q, rate), design("high", b.freq, b.gain / 2, b.q, rate)};
        case 6: return {design("notch", b.freq, 0, b.q, rate)};
        default: return {design("peak", b.freq, b.gain, b.q, rate)};
    }
}

/// A band's region heard alone: below a low / above a high shelf, a pass band's own filter, else
/// a band-pass at its frequency and Q.
std::vector<Biquad> soloSections(const Band& b, double rate) {
    if (b.type == 0 || b.type == 2) return {design(b.type ? "hp" : "lp", b.freq, 0, b.q, rate)};
    if (b.type == 3 || b.type == 4) return bandSections(b, rate);
    return {design("bp", b.freq, 0, b.q, rate)};
}

double magnitudeDb(const std::vector<Biquad>& secs, double f, double rate) {
    std::complex<double> z1 = std::polar(1.0, -2.0 * kPi * std::min(f, 0.499 * rate) / rate), z2 = z1 * z1;
    double db = 0;
    for (const auto& s : secs)
        db += 20.0 * std::log10(std::max(1e-9, std::abs((s.b0 + s.b1 * z1 + s.b2 * z2) / (1.0 + s.a1 * z1 + s.a2 * z2))));
    return db;
}

/// Compressor curve: the gain change in dB (<= 0) `over` dB above the threshold, soft knee in dB.
double compCurve(double over, double ratio, double knee) {
    if (2 * over > knee) return (1 / ratio - 1) * over;
    if (knee > 0 && 2 * over > -knee) return (1 / ratio - 1) * (over + knee / 2) * (over + knee / 2) / (2 * knee);
    return 0;
}

/// One-pole attack/release smoothing of a gain change in dB.
struct Smoother {
    double att, rel, env = 0;
    Smoother(double attMs, double relMs, double rate)
        : att(std::exp(-1.0 / (std::max(0.1, attMs) * 1e-3 * rate))), rel(std::exp(-1.0 / (std::max(1.0, relMs) * 1e-3 * rate))) {}
    double run(double gr) { return env = gr < env ? att * env + (1 - att) * gr : rel * env + (1 - rel) * gr; }
};

/// Multiband: Linkwitz-Riley 4th-order crossovers (low bands through the top crossover's allpass,
/// high bands through the bottom one's, so they sum flat), a linked peak compressor per enabled
/// band, solo, and the wet/dry mix taken per band so dry and wet stay in phase.
void multiband(Audio& a, const Params& p) {
    double rate = a.rate, f[3];
    for (int i = 0; i < 3; ++i) f[i] = std::clamp(p.mbXover[i], 20.0, 0.45 * rate);
    std::sort(f, f + 3);
    using LR = std::array<Biquad, 2>;
    auto lr = [&](const char* k, double fc) { Biquad s = design(k, fc, 0, std::sqrt(0.5), rate); return LR{s, s}; };
    auto run = [](LR& s, double x) { return s[1].run(s[0].run(x)); };
    struct Split { LR lo, hi, lo1, hi1, lo3, hi3; Biquad ap1, ap3; };
    Split proto{lr("lp", f[1]), lr("hp", f[1]), lr("lp", f[0]), lr("hp", f[0]), lr("lp", f[2]), lr("hp", f[2]),
                design("ap", f[0], 0, std::sqrt(0.5), rate), design("ap", f[2], 0, std::sqrt(0.5), rate)};
    Split sp[2] = {proto, proto};
    std::vector<Smoother> sm;
    bool anySolo = false;
    for (const auto& b : p.mb) sm.emplace_back(b.att, b.rel, rate), anySolo |= b.solo;
    double mix = std::clamp(p.mbMix, 0.0, 1.0), x[2][4];
    for (size_t i = 0; i < a.frames(); ++i) {
        for (int c = 0; c < 2; ++c) {
            Split& s = sp[c];
            double v = c ? a.r[i] : a.l[i], lo = s.ap3.run(run(s.lo, v)), hi = s.ap1.run(run(s.hi, v));
            x[c][0] = run(s.lo1, lo), x[c][1] = run(s.hi1, lo), x[c][2] = run(s.lo3, hi), x[c][3] = run(s.hi3, hi);
        }
        double l = 0, r = 0;
        for (int k = 0; k < 4; ++k) {
            const MbBand& b = p.mb[k];
            double g = 1;
            if (b.enabled) {
                double level = 8.6858896 * std::log(std::max(1e-6, std::max(std::fabs(x[0][k]), std::fabs(x[1][k]))));
                g = std::exp(0.1151293 * (sm[k].run(compCurve(level - b.thr, std::max(1.0, b.ratio), std::max(0.0, b.knee))) + b.makeup));
            }
            double w = anySolo && !b.solo ? 0.0 : mix * g + (1 - mix);
            l += w * x[0][k], r += w * x[1][k];
        }
        a.l[i] = float(l), a.r[i] = float(r);
    }
}

/// De-harsh: the 3-8 kHz band (band-pass at 4.9 kHz) is cut by up to 6 dB times the amount as it
/// rises above 12 dB under the full signal (10 ms mean-square envelopes).
void deharsh(Audio& a, double amount) {
    Biquad proto = design("bp", 4900, 0, 1.0, a.rate), bl = proto, br = proto;
    double avg = std::exp(-1.0 / (0.01 * a.rate)), band = 0, full = 0;
    for (size_t i = 0; i < a.frames(); ++i) {
        double l = a.l[i], r = a.r[i], hl = bl.run(l), hr = br.run(r);
        band = avg * band + (1 - avg) * 0.5 * (hl * hl + hr * hr);
        full = avg * full + (1 - avg) * 0.5 * (l * l + r * r);
        double over = 4.3429448 * std::log((band + 1e-12) / (full + 1e-12)) + 12.0;
        double g = std::exp(-0.1151293 * amount * std::clamp(over, 0.0, 6.0)) - 1.0;  // x + (g-1) bp(x): a bell of gain g
        a.l[i] = float(l + g * hl), a.r[i] = float(r + g * hr);
    }
}

/// Dynamic EQ band: the band-passed signal (at the band's frequency and Q) is raised or cut by up
/// to the band's range, dB for dB as its level (10 ms mean-square envelope over the given channels)
/// rises above the threshold.
void dynamicBand(std::initializer_list<std::vector<float>*> chans, const Band& b, double rate) {
    std::vector<Biquad> bp(chans.size(), design("bp", b.freq, 0, b.q, rate));
    std::vector<double> x(chans.size());
    double avg = std::exp(-1.0 / (0.01 * rate)), ms = 0;
    for (size_t i = 0; i < (*chans.begin())->size(); ++i) {
        size_t k = 0;
        double sum = 0;
        for (auto* c : chans) x[k] = bp[k].run((*c)[i]), sum += x[k] * x[k], ++k;
        ms = avg * ms + (1 - avg) * sum / double(chans.size());
        double moved = std::min(std::max(0.0, 4.3429448 * std::log(ms + 1e-12) - b.dynThreshold), std::fabs(b.dynRange));
        double g = dbToLin(b.dynRange < 0 ? -moved : moved) - 1.0;  // x + (g-1) bp(x): a bell of gain g
        k = 0;
        for (auto* c : chans) (*c)[i] = float((*c)[i] + g * x[k++]);
    }
}

void runSections(std::vector<Biquad> secs, std::vector<float>& x) {
    for (auto& s : secs)
        for (float& v : x) v = float(s.run(v));
}

/// Both channels through their own copy of the sections, in one pass.
void runStereo(const std::vector<Biquad>& secs, std::vector<float>& l, std::vector<float>& r) {
    for (const auto& proto : secs) {
        Biquad sl = proto, sr = proto;
        for (size_t i = 0; i < l.size(); ++i) l[i] = float(sl.run(l[i])), r[i] = float(sr.run(r[i]));
    }
}

/// Look-ahead limiter: the gain envelope never exceeds the gain each sample needs to stay at the
/// ceiling (min over the look-ahead, then a box average of the same length), and releases with a
/// one-pole curve. Fills the gain reduction per 100 ms segment.
void limit(Audio& a, double gain, const Params& p, std::vector<float>& grSeg) {
    size_t n = a.frames(), L = std::max<size_t>(1, size_t(p.limLookahead * 1e-3 * a.rate));
    double ceil = dbToLin(p.ceiling), rel = std::exp(-1.0 / (std::max(1.0, p.limRelease) * 1e-3 * a.rate));
    std::vector<double> g(n), m(n);
    for (size_t i = 0; i < n; ++i) {
        double pk = gain * std::max(std::fabs(a.l[i]), std::fabs(a.r[i]));
        g[i] = pk > ceil ? ceil / pk : 1.0;
    }
    std::deque<size_t> dq;  // indices of increasing g over the window [i, i+L]
    for (size_t j = n; j-- > 0;) {
        while (!dq.empty() && g[dq.back()] >= g[j]) dq.pop_back();
        dq.push_back(j);
        while (dq.front() > j + L) dq.pop_front();
        m[j] = g[dq.front()];
    }
    size_t segLen = std::max<size_t>(1, a.rate / 10);
    grSeg.assign(n / segLen + 1, 1.0f);  // lowest gain per segment, turned into dB below
    double sum = 0, env = 1.0;
    for (size_t i = 0; i < n; ++i) {
        sum += m[i];
        if (i > L) sum -= m[i - L - 1];
        double e = sum / double(std::min(i, L) + 1);
        env = e < env ? e : env + (e - env) * (1.0 - rel);
        env = std::min(env, e);
        a.l[i] = float(a.l[i] * gain * env);
        a.r[i] = float(a.r[i] * gain * env);
        grSeg[i / segLen] = std::min(grSeg[i / segLen], float(env));
    }
    for (float& v : grSeg) v = float(-20.0 * std::log10(std::max(v, 1e-6f)));
}

}  // namespace

json defaultBandsJson() {
    // The eight flat bands of a new rack: low shelf, four bells, side high shelf, high shelf, tilt.
    const double f[8] = {80, 300, 1000, 3000, 6500, 10000, 12000, 1000};
    const double q[8] = {0.7, 1, 1, 1, 2, 0.7, 0.7, 0.7};
    const int t[8] = {0, 1, 1, 1, 1, 2, 2, 5};
    json out = json::array();
    for (int i = 0; i < 8; ++i)
        out.push_back({{"enabled", true}, {"filter_type", t[i]}, {"channel_mode", i == 5 ? 2 : 0}, {"slope", 0},
                       {"freq_hz", f[i]}, {"gain_db", 0.0}, {"q", q[i]}});
    return out;
}

Params parseParams(const json& in) {
    const json j = in.is_object() ? in : json::object();
    Params p;
    p.inputTrim = num(j, "input_trim_db", 0);
    p.dcRemoval = flag(j, "dc_offset_removal", true);
    p.hpfOn = flag(j, "hpf_enabled", false);
    p.hpfHz = num(j, "hpf_freq_hz", 30);
    p.hpfSlope = int(num(j, "hpf_slope", 1));
    p.eqOn = flag(j, "eq_enabled", true);
    auto bj = j.find("eq_bands");
    const json bands = bj != j.end() && bj->is_array() ? *bj : defaultBandsJson();
    for (const auto& b : bands) {
        if (!b.is_object()) continue;
        Band x;
        x.enabled = flag(b, "enabled", true);
        x.type = int(num(b, "filter_type", 1));
        x.mode = int(num(b, "channel_mode", 0));
        x.slope = int(num(b, "slope", 0));
        x.freq = num(b, "freq_hz", 1000);
        x.gain = num(b, "gain_db", 0);
        x.q = num(b, "q", 0.7);
        x.dynamic = flag(b, "dynamic_enabled", false);
        x.dynThreshold = num(b, "dynamic_threshold_db", -18);
        x.dynRange = num(b, "dynamic_range_db", 0);
        p.bands.push_back(x);
    }
    auto solo = j.find("solo_eq_band");
    if (solo != j.end() && solo->is_number()) p.soloBand = int(solo->get<double>());
    p.unmask = std::clamp(num(j, "unmask_amount", 0), 0.0, 1.0);
    p.deharsh = std::clamp(num(j, "deharsh_amount", 0), 0.0, 1.0);
    auto mi = j.find("multiband");
    const json mb = mi != j.end() && mi->is_object() ? *mi : json::object(), xo = mb.value("crossover_hz", json()),
               bs = mb.value("bands", json());
    p.mbOn = flag(mb, "enabled", false);
    p.mbMix = num(mb, "mix", 1);
    for (size_t i = 0; i < 3 && xo.is_array() && i < xo.size(); ++i) p.mbXover[i] = xo[i].is_number() ? xo[i].get<double>() : p.mbXover[i];
    for (size_t i = 0; i < 4 && bs.is_array() && i < bs.size(); ++i) {
        const json& b = bs[i];
        MbBand& x = p.mb[i];
        if (b.is_object())
            x = {flag(b, "enabled", true), flag(b, "solo", false), num(b, "threshold_db", x.thr), num(b, "ratio", x.ratio),
                 num(b, "attack_ms", x.att), num(b, "release_ms", x.rel), num(b, "makeup_db", 0), num(b, "knee_db", 6)};
    }
    p.compOn = flag(j, "compressor_enabled", false);
    p.compThr = num(j, "comp_threshold_db", -24);
    p.compRatio = num(j, "comp_ratio", 3);
    p.compAtt = num(j, "comp_attack_ms", 10);
    p.compRel = num(j, "comp_release_ms", 120);
    p.compKnee = num(j, "comp_knee_db", 2);
    p.compMakeup = num(j, "comp_makeup_db", 0);
    p.compMix = num(j, "comp_mix", 1);
    p.compRmsBlend = num(j, "comp_detector_rms", 1);
    p.stereoOn = flag(j, "stereo_enabled", false);
    p.monoHz = num(j, "mono_maker_hz", 150);
    p.width = num(j, "stereo_width", 1);
    p.satOn = flag(j, "saturation_enabled", false);
    p.satMode = int(num(j, "saturation_mode", 0));
    p.satDrive = num(j, "saturation_drive_db", 0);
    p.satMix = num(j, "saturation_mix", 1);
    p.clipOn = flag(j, "pre_clipper_enabled", false);
    p.clipThr = num(j, "pre_clipper_threshold_db", -1);
    p.clipMix = num(j, "pre_clipper_mix", 1);
    p.limOn = flag(j, "limiter_enabled", true);
    p.ceiling = std::min(0.0, num(j, "limiter_ceiling_dbtp", -1));
    auto t = j.find("limiter_target_lufs");
    p.hasTarget = t != j.end() && t->is_number();
    p.target = p.hasTarget ? t->get<double>() : -14.0;
    p.limDrive = num(j, "limiter_drive_db", 0);
    p.limRelease = num(j, "limiter_release_ms", 100);
    p.limLookahead = std::clamp(num(j, "limiter_lookahead_ms", 5), 0.1, 50.0);
    p.targetRate = uint32_t(std::max(0.0, num(j, "target_sample_rate", 0)));
    p.bitDepth = int(num(j, "export_bit_depth", 1));
    p.dither = int(num(j, "dither_mode", 0));
    p.format = int(num(j, "export_format", 0));
    p.fadeIn = std::max(0.0, num(j, "fade_in_ms", 0));
    p.fadeOut = std::max(0.0, num(j, "fade_out_ms", 0));
    p.gap = std::max(0.0, num(j, "post_gap_silence_ms", 0));
    auto md = j.find("metadata");
    if (md != j.end() && md->is_object()) p.metadata = *md;
    return p;
}

json eqCurve(const std::vector<Band>& bands, bool eqOn, double rate, unsigned points) {
    points = std::clamp(points, 2u, 4096u);
    // Sections per channel mode: stereo, mid, side, left, right.
    std::vector<Biquad> secs[5];
    for (const auto& b : bands)
        if (eqOn && b.enabled) {
            auto s = bandSections(b, rate);
            auto& dst = secs[std::clamp(b.mode, 0, 4)];
            dst.insert(dst.end(), s.begin(), s.end());
        }
    json f = json::array(), st = json::array(), mid = json::array(), side = json::array();
    for (unsigned i = 0; i < points; ++i) {
        double hz = 20.0 * std::pow(1000.0, double(i) / (points - 1));
        double d[5];
        for (int k = 0; k < 5; ++k) d[k] = magnitudeDb(secs[k], hz, rate);
        f.push_back(float(hz));
        mid.push_back(float(d[0] + d[1]));
        side.push_back(float(d[0] + d[2]));
        st.push_back(float(d[0] + 0.5 * (d[1] + d[2] + d[3] + d[4])));
    }
    return {{"freqs_hz", f}, {"stereo_db", st}, {"mid_db", mid}, {"side_db", side}};
}

Render renderChain(const Audio& src, const Params& p) {
    Render out;
    Audio& a = out.audio;
    a = src;
    size_t n = a.frames();
    double rate = a.rate, trim = dbToLin(p.inputTrim);
    for (size_t i = 0; i < n; ++i) a.l[i] = float(a.l[i] * trim), a.r[i] = float(a.r[i] * trim);
    if (p.dcRemoval) {
        double R = std::exp(-2.0 * kPi * 5.0 / rate);
        for (auto* ch : {&a.l, &a.r}) {
            double x1 = 0, y1 = 0;
            for (float& v : *ch) {
                double y = v - x1 + R * y1;
                x1 = v, y1 = y, v = float(y);
            }
        }
    }
    if (p.hpfOn) runStereo(passFilter("hp", p.hpfHz, p.hpfSlope, 0.7071, rate), a.l, a.r);

    // A solo band replaces the EQ by its region alone.
    bool solo = p.soloBand >= 0 && size_t(p.soloBand) < p.bands.size();
    if (solo) runStereo(soloSections(p.bands[size_t(p.soloBand)], rate), a.l, a.r);
    for (const auto& b : p.bands) {
        // A flat shelf, bell or tilt is the identity, so it is skipped.
        bool flat = (b.type <= 2 || b.type == 5) && std::fabs(b.gain) < 0.01;
        bool dyn = b.dynamic && std::fabs(b.dynRange) >= 0.01;
        if (solo || !p.eqOn || !b.enabled || (flat && !dyn)) continue;
        auto secs = bandSections(b, rate);
        if (b.mode == 0) runStereo(secs, a.l, a.r);
        if (b.mode == 0 && dyn) dynamicBand({&a.l, &a.r}, b, rate);
        if (b.mode == 3 || b.mode == 4) {
            runSections(secs, b.mode == 3 ? a.l : a.r);
            if (dyn) dynamicBand({b.mode == 3 ? &a.l : &a.r}, b, rate);
        }
        if (b.mode == 1 || b.mode == 2) {
            std::vector<float> m(n), s(n);
            for (size_t i = 0; i < n; ++i) m[i] = 0.5f * (a.l[i] + a.r[i]), s[i] = 0.5f * (a.l[i] - a.r[i]);
            runSections(secs, b.mode == 1 ? m : s);
            if (dyn) dynamicBand({b.mode == 1 ? &m : &s}, b, rate);
            for (size_t i = 0; i < n; ++i) a.l[i] = m[i] + s[i], a.r[i] = m[i] - s[i];
        }
    }

    // Unmask: a static dip of up to 3 dB over 200-500 Hz.
    if (p.unmask > 0) runStereo({design("peak", 316, -3.0 * p.unmask, 1.0, rate)}, a.l, a.r);
    if (p.deharsh > 0) deharsh(a, p.deharsh);
    if (p.mbOn && n) multiband(a, p);

    size_t segLen = std::max<size_t>(1, a.rate / 10);
    out.compGr.assign(n / segLen + 1, 0.0f);
    if (p.compOn) {
        Smoother sm(p.compAtt, p.compRel, rate);
        double avg = std::exp(-1.0 / (0.02 * rate)), ms = 0, ratio = std::max(1.0, p.compRatio);
        double knee = std::max(0.0, p.compKnee), blend = std::clamp(p.compRmsBlend, 0.0, 1.0), mix = std::clamp(p.compMix, 0.0, 1.0);
        for (size_t i = 0; i < n; ++i) {
            double l = a.l[i], r = a.r[i];
            ms = avg * ms + (1 - avg) * 0.5 * (l * l + r * r);
            double level = toDb((1 - blend) * std::max(std::fabs(l), std::fabs(r)) + blend * std::sqrt(ms));
            double env = sm.run(compCurve(level - p.compThr, ratio, knee));
            double g = mix * dbToLin(env + p.compMakeup) + (1 - mix);
            a.l[i] = float(l * g), a.r[i] = float(r * g);
            out.compGr[i / segLen] = std::max(out.compGr[i / segLen], float(-env));
        }
    }

    if (p.stereoOn) {
        std::vector<float> s(n);
        for (size_t i = 0; i < n; ++i) s[i] = float(0.5 * (a.l[i] - a.r[i]) * std::max(0.0, p.width));
        if (p.monoHz > 10) runSections(passFilter("hp", p.monoHz, 0, 0.7071, rate), s);
        for (size_t i = 0; i < n; ++i) {
            float m = 0.5f * (a.l[i] + a.r[i]);
            a.l[i] = m + s[i], a.r[i] = m - s[i];
        }
    }

    if (p.satOn && p.satDrive > 0) {
        double g = dbToLin(p.satDrive), mix = std::clamp(p.satMix, 0.0, 1.0);
        for (auto* ch : {&a.l, &a.r})
            for (float& v : *ch) {
                double x = v * g, y;
                if (p.satMode == 1) y = std::tanh(x + 0.1) - std::tanh(0.1);  // tube: asymmetric
                else if (p.satMode == 2) {                                     // soft clip: cubic
                    double u = std::clamp(x, -1.5, 1.5);
                    y = u - 4.0 / 27.0 * u * u * u;
                } else y = std::tanh(x);  // tape
                v = float(mix * y / g + (1 - mix) * v);
            }
    }

    if (p.clipOn) {
        double t = dbToLin(std::min(0.0, p.clipThr)), mix = std::clamp(p.clipMix, 0.0, 1.0);
        for (auto* ch : {&a.l, &a.r})
            for (float& v : *ch) v = float(mix * t * std::tanh(v / t) + (1 - mix) * v);
    }

    out.limGr.assign(n / segLen + 1, 0.0f);
    if (p.limOn && n) {
        const Audio pre = a;
        // With a target, the drive is computed here (the caller writes it back to its drive
        // setting, so adding that setting again would compound on every preview).
        double before = p.hasTarget ? integratedLufs(pre) : -70.0;
        double drive = p.hasTarget && before > -70.0 ? p.target - before : p.limDrive;
        drive = std::clamp(drive, -24.0, 24.0);
        limit(a, dbToLin(drive), p, out.limGr);
        if (p.hasTarget && before > -70.0) {
            // One correction pass: the limiter takes some loudness back, so the gain is raised by
            // what is still missing and the limiter runs again.
            double miss = p.target - integratedLufs(a);
            if (std::fabs(miss) > 0.3) {
                drive = std::clamp(drive + miss, -24.0, 24.0);
                a = pre;
                limit(a, dbToLin(drive), p, out.limGr);
            }
        }
        out.driveDb = drive;
        out.safetyTrimDb = holdCeiling(a, p.ceiling);
    }
    return out;
}

double holdCeiling(Audio& a, double ceilingDb) {
    double tp = toDb(truePeakLin(a, 0, a.frames())), aim = ceilingDb - 0.05;
    if (tp <= aim) return 0.0;
    double trim = aim - tp, g = dbToLin(trim);
    for (auto* ch : {&a.l, &a.r})
        for (float& v : *ch) v = float(v * g);
    return trim;
}

Audio resample(const Audio& a, uint32_t rate) {
    if (rate == 0 || rate == a.rate || a.frames() == 0) return a;
    // Windowed-sinc interpolation (16 zero crossings each side, Blackman window), low-passed at
    // 97 % of the lower Nyquist frequency; the kernel is read from a table.
    const int Z = 16, R = 512;
    static const std::vector<double> tab = [] {
        std::vector<double> t(Z * R + 2);
        for (int i = 0; i <= Z * R + 1; ++i) {
            double u = double(i) / R, s = u == 0 ? 1.0 : std::sin(kPi * u) / (kPi * u);
            double w = u >= Z ? 0.0 : 0.42 + 0.5 * std::cos(kPi * u / Z) + 0.08 * std::cos(2 * kPi * u / Z);
            t[size_t(i)] = s * w;
        }
        return t;
    }();
    double ratio = double(rate) / a.rate, fc = std::min(1.0, ratio) * 0.97, half = Z / fc;
    size_t n = a.frames(), m = size_t(std::llround(double(n) * ratio));
    Audio out;
    out.rate = rate;
    out.channels = a.channels;
    out.l.resize(m), out.r.resize(m);
    for (size_t k = 0; k < m; ++k) {
        double t = double(k) / ratio, sl = 0, sr = 0;
        long i0 = long(std::ceil(t - half)), i1 = long(std::floor(t + half));
        for (long i = std::max(0L, i0); i <= std::min(long(n) - 1, i1); ++i) {
            double u = std::fabs(fc * (t - double(i))) * R;
            size_t ui = size_t(u);
            if (ui >= size_t(Z * R)) continue;
            double w = fc * (tab[ui] + (tab[ui + 1] - tab[ui]) * (u - double(ui)));
            sl += a.l[size_t(i)] * w, sr += a.r[size_t(i)] * w;
        }
        out.l[k] = float(sl), out.r[k] = float(sr);
    }
    return out;
}

void applyFades(Audio& a, double inMs, double outMs, double gapMs) {
    size_t n = a.frames(), fi = std::min(n, size_t(inMs * 1e-3 * a.rate)), fo = std::min(n, size_t(outMs * 1e-3 * a.rate));
    for (size_t i = 0; i < fi; ++i) {
        float g = float(i) / float(fi);
        a.l[i] *= g, a.r[i] *= g;
    }
    for (size_t i = 0; i < fo; ++i) {
        float g = float(i) / float(fo);
        a.l[n - 1 - i] *= g, a.r[n - 1 - i] *= g;
    }
    size_t gap = size_t(gapMs * 1e-3 * a.rate);
    a.l.resize(n + gap, 0.0f), a.r.resize(n + gap, 0.0f);
}

Audio writeFile(const Audio& a, const Params& p, const std::string& path, SourceMeta& meta) {
    bool flac = p.format == 1;
    int bits = p.bitDepth == 0 ? 16 : (p.bitDepth == 2 && !flac ? 32 : 24);
    bool isFloat = bits == 32;
    SF_INFO info{};
    info.samplerate = int(a.rate);
    info.channels = a.channels == 1 ? 1 : 2;
    info.format = (flac ? SF_FORMAT_FLAC : SF_FORMAT_WAV) |
                  (isFloat ? SF_FORMAT_FLOAT : bits == 16 ? SF_FORMAT_PCM_16 : SF_FORMAT_PCM_24);
    SNDFILE* f = sf_open(path.c_str(), SFM_WRITE, &info);
    if (!f) throw std::runtime_error(std::string("Cannot write ") + path + ": " + sf_strerror(nullptr));

    const json& md = p.metadata;
    auto tag = [&](int id, const char* key) {
        auto it = md.is_object() ? md.find(key) : md.end();
        if (md.is_object() && it != md.end() && it->is_string() && !it->get<std::string>().empty())
            sf_set_string(f, id, it->get<std::string>().c_str());
    };
    sf_set_string(f, SF_STR_SOFTWARE, "QuaneVo (quanevo_dsp stand-in)");
    tag(SF_STR_TITLE, "title");
    tag(SF_STR_ARTIST, "artist");
    tag(SF_STR_ALBUM, "album");
    tag(SF_STR_DATE, "year");
    if (md.is_object()) {
        // libsndfile has no ISRC field, so the ISRC joins the comment.
        std::string comment = md.value("comment", std::string()), isrc = md.value("isrc", std::string());
        if (!isrc.empty()) comment += (comment.empty() ? "" : " | ") + std::string("ISRC ") + isrc;
        if (!comment.empty()) sf_set_string(f, SF_STR_COMMENT, comment.c_str());
        double track = num(md, "track_number", 0);
        if (track > 0) sf_set_string(f, SF_STR_TRACKNUMBER, std::to_string(int(track)).c_str());
    }

    Audio w = a;
    size_t n = a.frames();
    int ch = info.channels;
    std::vector<int> ibuf;
    std::vector<float> fbuf;
    if (isFloat) {
        fbuf.resize(n * ch);
        for (size_t i = 0; i < n; ++i) {
            fbuf[i * ch] = a.l[i];
            if (ch == 2) fbuf[i * ch + 1] = a.r[i];
        }
        sf_writef_float(f, fbuf.data(), sf_count_t(n));
    } else {
        // Quantisation with TPDF dither (two uniform values, +-1 LSB), optionally with first-order
        // error feedback as noise shaping; the written values are kept for the analysis.
        double scale = bits == 16 ? 32767.0 : 8388607.0, lo = -scale - 1;
        uint32_t seed = 0x12345678u;
        auto uni = [&seed]() { seed = seed * 1664525u + 1013904223u; return double(seed >> 8) / 16777216.0; };
        double err[2] = {0, 0};
        ibuf.resize(n * ch);
        for (size_t i = 0; i < n; ++i)
            for (int c = 0; c < ch; ++c) {
                float& v = c ? w.r[i] : w.l[i];
                double x = v * scale, d = p.dither ? uni() - uni() : 0.0;
                if (p.dither == 2) x -= err[c];
                double q = std::clamp(std::nearbyint(x + d), lo, scale);
                err[c] = q - x;
                ibuf[i * ch + c] = int(q) * (bits == 16 ? 65536 : 256);
                v = float(q / (scale + 1));
            }
        sf_writef_int(f, ibuf.data(), sf_count_t(n));
        if (ch == 1) w.r = w.l;
    }
    int err = sf_error(f);
    sf_close(f);
    if (err) throw std::runtime_error(std::string("Writing ") + path + " failed: " + sf_error_number(err));
    meta = SourceMeta{path, flac ? "FLAC" : "WAV", ch, bits, false};
    return w;
}

Audio readFile(const std::string& path, SourceMeta& meta) {
    SF_INFO info{};
    SNDFILE* f = sf_open(path.c_str(), SFM_READ, &info);
    if (!f) throw std::runtime_error("Cannot read audio file " + path + ": " + sf_strerror(nullptr));
    Audio a;
    a.rate = uint32_t(info.samplerate);
    a.channels = info.channels == 1 ? 1 : 2;
    std::vector<float> buf(size_t(8192) * info.channels);
    sf_count_t got;
    while ((got = sf_readf_float(f, buf.data(), 8192)) > 0)
        for (sf_count_t i = 0; i < got; ++i) {
            a.l.push_back(buf[size_t(i) * info.channels]);
            a.r.push_back(buf[size_t(i) * info.channels + (info.channels > 1 ? 1 : 0)]);
        }
    sf_close(f);
    if (a.frames() == 0) throw std::runtime_error("The file holds no audio: " + path);

    meta = SourceMeta{};
    meta.path = path;
    meta.channels = info.channels;
    switch (info.format & SF_FORMAT_TYPEMASK) {
        case SF_FORMAT_WAV: case SF_FORMAT_WAVEX: meta.format = "WAV"; break;
        case SF_FORMAT_AIFF: meta.format = "AIFF"; break;
        case SF_FORMAT_FLAC: meta.format = "FLAC"; break;
        case SF_FORMAT_OGG: meta.format = "OGG"; break;
        case SF_FORMAT_MPEG: meta.format = "MP3"; break;
        case SF_FORMAT_W64: meta.format = "W64"; break;
        case SF_FORMAT_RF64: meta.format = "RF64"; break;
        case SF_FORMAT_CAF: meta.format = "CAF"; break;
        default: meta.format = "OTHER";
    }
    switch (info.format & SF_FORMAT_SUBMASK) {
        case SF_FORMAT_PCM_S8: case SF_FORMAT_PCM_U8: meta.bitDepth = 8; break;
        case SF_FORMAT_PCM_16: meta.bitDepth = 16; break;
        case SF_FORMAT_PCM_24: meta.bitDepth = 24; break;
        case SF_FORMAT_PCM_32: case SF_FORMAT_FLOAT: meta.bitDepth = 32; break;
        case SF_FORMAT_DOUBLE: meta.bitDepth = 64; break;
        case SF_FORMAT_VORBIS: case SF_FORMAT_OPUS: case SF_FORMAT_MPEG_LAYER_I: case SF_FORMAT_MPEG_LAYER_II:
        case SF_FORMAT_MPEG_LAYER_III: meta.lossy = true; break;
        default: break;
    }
    return a;
}

}  // namespace qv
