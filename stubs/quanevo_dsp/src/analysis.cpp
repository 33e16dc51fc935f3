/*
 * Stand-in for the native DSP library quanevo_dsp: measurement of one signal. Loudness follows
 * ITU-R BS.1770 (K-weighting, 400 ms momentary and 3 s short-term windows, -70 LUFS absolute and
 * -10 LU relative gating, loudness range from gated 3 s values between the 10th and 95th
 * percentile); true peak is read on a 4x oversampled signal (12-tap windowed-sinc per phase),
 * interpolated next to the samples within 6 dB of the sample peak. The spectrum is an averaged
 * 4096-point Hann FFT of the mid signal read on log-spaced points.
 */
#include "dsp.hpp"

#include <algorithm>
#include <cmath>
#include <complex>
#include <cstdio>

namespace qv {

namespace {

constexpr double kPi = 3.14159265358979323846;
constexpr size_t kFft = 4096;

/// The two K-weighting stages (high shelf, then high pass) designed for the given rate.
void kweightFilters(double rate, Biquad& shelf, Biquad& hp) {
    double k = std::tan(kPi * 1681.974450955533 / rate), q = 0.7071752369554196;
    double vh = std::pow(10.0, 3.999843853973347 / 20.0), vb = std::pow(vh, 0.4996667741545416);
    double a0 = 1.0 + k / q + k * k;
    shelf.b0 = (vh + vb * k / q + k * k) / a0;
    shelf.b1 = 2.0 * (k * k - vh) / a0;
    shelf.b2 = (vh - vb * k / q + k * k) / a0;
    shelf.a1 = 2.0 * (k * k - 1.0) / a0;
    shelf.a2 = (1.0 - k / q + k * k) / a0;
    k = std::tan(kPi * 38.13547087602444 / rate);
    q = 0.5003270373238773;
    a0 = 1.0 + k / q + k * k;
    hp.b0 = 1.0;
    hp.b1 = -2.0;
    hp.b2 = 1.0;
    hp.a1 = 2.0 * (k * k - 1.0) / a0;
    hp.a2 = (1.0 - k / q + k * k) / a0;
}

/// Mean of seg[i .. i+n) for every start i (n clipped to the length), as loudness values.
std::vector<double> windowLoudness(const std::vector<double>& seg, size_t n) {
    std::vector<double> out;
    if (seg.empty()) return out;
    n = std::min(n, seg.size());
    double sum = 0;
    for (size_t i = 0; i < seg.size(); ++i) {
        sum += seg[i];
        if (i >= n) sum -= seg[i - n];
        if (i + 1 >= n) out.push_back(sum / double(n));
    }
    return out;
}

double gatedIntegrated(const std::vector<double>& seg) {
    auto blocks = windowLoudness(seg, 4);
    double sum = 0;
    size_t n = 0;
    for (double b : blocks)
        if (lufsOf(b) > -70.0) sum += b, ++n;
    if (n == 0) return -70.0;
    double relGate = lufsOf(sum / double(n)) - 10.0;
    sum = 0;
    n = 0;
    for (double b : blocks)
        if (lufsOf(b) > -70.0 && lufsOf(b) > relGate) sum += b, ++n;
    return n ? lufsOf(sum / double(n)) : -70.0;
}

double loudnessRange(const std::vector<double>& seg) {
    auto st = windowLoudness(seg, 30);
    std::vector<double> gated;
    double sum = 0;
    for (double b : st)
        if (lufsOf(b) > -70.0) gated.push_back(b), sum += b;
    if (gated.size() < 2) return 0.0;
    double relGate = lufsOf(sum / double(gated.size())) - 20.0;
    std::vector<double> lu;
    for (double b : gated)
        if (lufsOf(b) > relGate) lu.push_back(lufsOf(b));
    if (lu.size() < 2) return 0.0;
    std::sort(lu.begin(), lu.end());
    auto pct = [&](double p) { return lu[size_t(std::lround(p * double(lu.size() - 1)))]; };
    return pct(0.95) - pct(0.10);
}

/// Interpolation taps of the 4x true-peak reader: phase p (1..3) at offsets -5..6.
struct TruePeakTable {
    double tap[4][12];
    TruePeakTable() {
        for (int p = 1; p < 4; ++p) {
            double sum = 0;
            for (int j = -5; j <= 6; ++j) {
                double t = p / 4.0 - j;
                double sinc = std::sin(kPi * t) / (kPi * t);
                double w = 0.5 * (1.0 + std::cos(kPi * t / 6.5));
                tap[p][j + 5] = sinc * w;
                sum += sinc * w;
            }
            for (double& v : tap[p]) v /= sum;
        }
    }
};

void fft(std::vector<std::complex<double>>& x) {
    size_t n = x.size();
    for (size_t i = 1, j = 0; i < n; ++i) {
        size_t bit = n >> 1;
        for (; j & bit; bit >>= 1) j ^= bit;
        j ^= bit;
        if (i < j) std::swap(x[i], x[j]);
    }
    for (size_t len = 2; len <= n; len <<= 1) {
        double ang = -2.0 * kPi / double(len);
        std::complex<double> wl(std::cos(ang), std::sin(ang));
        for (size_t i = 0; i < n; i += len) {
            std::complex<double> w(1.0, 0.0);
            for (size_t k = 0; k < len / 2; ++k) {
                auto u = x[i + k], v = x[i + k + len / 2] * w;
                x[i + k] = u + v;
                x[i + k + len / 2] = u - v;
                w *= wl;
            }
        }
    }
}

/// Averaged power per FFT bin of the mid signal over [from, to), scaled so that a sine of
/// amplitude A reads A^2 in its bin.
std::vector<double> averagePower(const Audio& a, size_t from, size_t to) {
    std::vector<double> pw(kFft / 2 + 1, 0.0);
    if (to <= from) return pw;
    std::vector<double> win(kFft);
    double wsum = 0;
    for (size_t i = 0; i < kFft; ++i) wsum += win[i] = 0.5 - 0.5 * std::cos(2.0 * kPi * double(i) / double(kFft));
    size_t len = to - from;
    size_t frames = len <= kFft ? 1 : std::min<size_t>(400, (len - kFft) / kFft + 1);
    size_t step = frames > 1 ? (len - kFft) / (frames - 1) : 0;
    std::vector<std::complex<double>> buf(kFft);
    for (size_t f = 0; f < frames; ++f) {
        size_t start = from + f * step;
        for (size_t i = 0; i < kFft; ++i) {
            size_t k = start + i;
            double v = k < to ? 0.5 * (double(a.l[k]) + double(a.r[k])) : 0.0;
            buf[i] = {v * win[i], 0.0};
        }
        fft(buf);
        for (size_t i = 0; i <= kFft / 2; ++i) pw[i] += std::norm(buf[i]) / (wsum * wsum / 4.0);
    }
    for (double& v : pw) v /= double(frames);
    return pw;
}

/// Reads the averaged bin powers on the log-spaced points (band mean, or interpolation where a
/// band holds no bin), in dB.
std::vector<float> spectrumOn(const std::vector<double>& pw, const std::vector<float>& hz, double rate) {
    std::vector<float> out;
    double binHz = rate / double(kFft);
    for (size_t i = 0; i < hz.size(); ++i) {
        double lo = i ? std::sqrt(double(hz[i - 1]) * hz[i]) : hz[i] / 1.03;
        double hi = i + 1 < hz.size() ? std::sqrt(double(hz[i]) * hz[i + 1]) : hz[i] * 1.03;
        size_t b0 = size_t(std::ceil(lo / binHz)), b1 = size_t(std::ceil(hi / binHz));
        b1 = std::min(b1, pw.size());
        double v = 0;
        if (b1 > b0) {
            for (size_t b = b0; b < b1; ++b) v += pw[b];
            v /= double(b1 - b0);
        } else {
            double x = hz[i] / binHz;
            size_t k = std::min(size_t(x), pw.size() - 2);
            v = pw[k] + (pw[k + 1] - pw[k]) * (x - double(k));
        }
        out.push_back(float(std::max(-120.0, 10.0 * std::log10(std::max(v, 1e-12)))));
    }
    return out;
}

}  // namespace

double toDb(double lin) { return std::max(-120.0, 20.0 * std::log10(std::max(lin, 1e-6))); }

double lufsOf(double meanSquare) { return std::max(-70.0, -0.691 + 10.0 * std::log10(std::max(meanSquare, 1e-12))); }

std::vector<double> kweightedSegments(const Audio& a) {
    size_t segLen = std::max<size_t>(1, a.rate / 10), n = a.frames();
    std::vector<double> seg(n / segLen + (n % segLen && n < segLen ? 1 : 0), 0.0);
    const std::vector<float>* ch[2] = {&a.l, &a.r};
    for (int c = 0; c < (a.channels == 1 ? 1 : 2); ++c) {
        Biquad s, h;
        kweightFilters(a.rate, s, h);
        for (size_t i = 0; i < n; ++i) {
            double y = h.run(s.run((*ch[c])[i]));
            size_t k = i / segLen;
            if (k < seg.size()) seg[k] += y * y;
        }
    }
    for (size_t k = 0; k < seg.size(); ++k) seg[k] /= double(std::min(segLen, n - k * segLen));
    return seg;
}

double integratedLufs(const Audio& a) { return gatedIntegrated(kweightedSegments(a)); }

double truePeakLin(const Audio& a, size_t from, size_t to) {
    static const TruePeakTable table;
    to = std::min(to, a.frames());
    double peak = 0;
    const std::vector<float>* ch[2] = {&a.l, &a.r};
    int nch = a.channels == 1 ? 1 : 2;
    for (int c = 0; c < nch; ++c)
        for (size_t m = from; m < to; ++m) peak = std::max(peak, std::fabs(double((*ch[c])[m])));
    // Interpolates only next to samples within 6 dB of the sample peak: a band-limited signal does
    // not rise further than that between two samples.
    float near = float(0.5 * peak);
    for (int c = 0; c < nch; ++c) {
        const auto& x = *ch[c];
        for (size_t m = std::max<size_t>(from, 5); m < to && m + 6 < x.size(); ++m) {
            if (std::fabs(x[m]) < near && std::fabs(x[m + 1]) < near) continue;
            for (int p = 1; p < 4; ++p) {
                double y = 0;
                for (int j = -5; j <= 6; ++j) y += x[m + j] * table.tap[p][j + 5];
                peak = std::max(peak, std::fabs(y));
            }
        }
    }
    return peak;
}

Measures analyze(const Audio& a, const SourceMeta& meta) {
    Measures m;
    m.meta = meta;
    m.rate = a.rate;
    m.frames = a.frames();
    size_t n = a.frames();
    double peak = 0, ss = 0, sl = 0, sr = 0, sll = 0, srr = 0, slr = 0;
    for (size_t i = 0; i < n; ++i) {
        double l = a.l[i], r = a.r[i];
        peak = std::max({peak, std::fabs(l), std::fabs(r)});
        sl += l, sr += r, sll += l * l, srr += r * r, slr += l * r;
        const float* v[2] = {&a.l[i], &a.r[i]};
        for (int c = 0; c < (a.channels == 1 ? 1 : 2); ++c) {
            // A clipped sample sits at full scale next to another full-scale sample (a flat top).
            bool full = std::fabs(*v[c]) >= 0.9999f;
            bool nb = (i > 0 && std::fabs((c ? a.r : a.l)[i - 1]) >= 0.9999f) ||
                      (i + 1 < n && std::fabs((c ? a.r : a.l)[i + 1]) >= 0.9999f);
            if (full && nb) ++m.clipped;
        }
    }
    ss = a.channels == 1 ? sll : 0.5 * (sll + srr);
    if (n) {
        m.samplePeak = toDb(peak);
        m.truePeak = toDb(truePeakLin(a, 0, n));
        m.rms = toDb(std::sqrt(ss / double(n)));
        m.crest = std::max(0.0, m.samplePeak - m.rms);
        m.dcL = sl / double(n);
        m.dcR = sr / double(n);
        m.correlation = sll > 0 && srr > 0 ? slr / std::sqrt(sll * srr) : 1.0;
    }
    m.seg = kweightedSegments(a);
    m.integrated = gatedIntegrated(m.seg);
    for (double v : windowLoudness(m.seg, 4)) m.momentaryMax = std::max(m.momentaryMax, lufsOf(v));
    for (double v : windowLoudness(m.seg, 30)) m.shortTermMax = std::max(m.shortTermMax, lufsOf(v));
    m.lra = loudnessRange(m.seg);

    double top = std::min(20000.0, 0.49 * a.rate);
    for (int i = 0; i < 96; ++i) m.specHz.push_back(float(20.0 * std::pow(top / 20.0, i / 95.0)));
    auto pw = averagePower(a, 0, n);
    m.specDb = spectrumOn(pw, m.specHz, a.rate);
    for (int k = 0; k < 10; ++k) {
        double c = 31.5 * std::pow(2.0, k), e = 0, binHz = double(a.rate) / kFft;
        for (size_t b = 1; b < pw.size(); ++b)
            if (b * binHz >= c / std::sqrt(2.0) && b * binHz < c * std::sqrt(2.0)) e += pw[b];
        m.octaveDb[k] = std::max(-120.0, 10.0 * std::log10(std::max(e, 1e-12)));
    }

    size_t bins = std::min<size_t>(1000, n);
    for (size_t b = 0; b < bins; ++b) {
        size_t s = b * n / bins, e = std::max(s + 1, (b + 1) * n / bins);
        float lo = 0, hi = 0;
        for (size_t i = s; i < e; ++i) {
            lo = std::min({lo, a.l[i], a.r[i]});
            hi = std::max({hi, a.l[i], a.r[i]});
        }
        m.wave.push_back({std::max(lo, -1.0f), std::min(hi, 1.0f)});
    }

    // Chorus: the loudest stretch of a fifth of the track (4 to 20 s, or the whole of a short one).
    size_t w = std::min(m.seg.size(), std::clamp<size_t>(m.seg.size() / 5, 40, 200));
    if (w > 0) {
        double sum = 0, best = -1;
        size_t bestStart = 0;
        for (size_t i = 0; i < m.seg.size(); ++i) {
            sum += m.seg[i];
            if (i >= w) sum -= m.seg[i - w];
            if (i + 1 >= w && sum > best) best = sum, bestStart = i + 1 - w;
        }
        m.chorusStart = bestStart * 0.1;
        m.chorusEnd = std::min(a.seconds(), (bestStart + w) * 0.1);
        m.chorusLufs = lufsOf(best / double(w));
        size_t f0 = size_t(m.chorusStart * a.rate), f1 = std::min(n, size_t(m.chorusEnd * a.rate));
        m.chorusDb = spectrumOn(averagePower(a, f0, f1), m.specHz, a.rate);
    }

    // Warnings are codes; the App shows each under its "SourceWarning.<code>" text.
    if (m.clipped) m.warnings.push_back("Clipping");
    if (meta.lossy) m.warnings.push_back("LossySource");
    if (a.rate < 44100) m.warnings.push_back("LowSampleRate");
    if (meta.bitDepth > 0 && meta.bitDepth < 16) m.warnings.push_back("LowBitDepth");
    if (std::max(std::fabs(m.dcL), std::fabs(m.dcR)) > 0.005) m.warnings.push_back("DcOffset");
    if (a.channels == 1) m.warnings.push_back("MonoSource");
    return m;
}

json reportJson(const Measures& m) {
    json wave = json::array();
    for (const auto& p : m.wave) wave.push_back({p[0], p[1]});
    json src = {{"file_path", m.meta.path},
                {"format", m.meta.format},
                {"sample_rate", m.rate},
                {"channels", m.meta.channels},
                {"bit_depth", m.meta.bitDepth > 0 ? json(m.meta.bitDepth) : json(nullptr)},
                {"duration_secs", m.rate ? double(m.frames) / m.rate : 0.0},
                {"total_frames", m.frames},
                {"warnings", m.warnings},
                {"is_lossy", m.meta.lossy}};
    return {{"integrated_lufs", m.integrated},
            {"short_term_max_lufs", m.shortTermMax},
            {"momentary_max_lufs", m.momentaryMax},
            {"sample_peak_dbfs", m.samplePeak},
            {"true_peak_dbtp", m.truePeak},
            {"rms_dbfs", m.rms},
            {"stereo_correlation", std::isfinite(m.correlation) ? m.correlation : 1.0},
            {"source_info", src},
            {"loudness_range_lu", m.lra},
            {"crest_factor_db", m.crest},
            {"dc_offset_left", m.dcL},
            {"dc_offset_right", m.dcR},
            {"clipped_samples", m.clipped},
            {"spectrum_freqs_hz", m.specHz},
            {"spectrum_db", m.specDb},
            {"waveform_peaks", wave},
            {"chorus_start_secs", m.chorusStart},
            {"chorus_end_secs", m.chorusEnd},
            {"chorus_lufs", m.chorusLufs},
            {"chorus_spectrum_db", m.chorusDb}};
}

}  // namespace qv
