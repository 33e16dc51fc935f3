/*
 * Stand-in for the native DSP library quanevo_dsp: declarations shared by its three source files
 * (analysis.cpp measures audio, processing.cpp filters, renders and writes it, engine.cpp holds the
 * engine instances and the exported C functions). See engine.cpp for the approximations made.
 */
#pragma once

#include <array>
#include <cstdint>
#include <string>
#include <vector>

#include <nlohmann/json.hpp>

namespace qv {

using json = nlohmann::json;

/// One second-order section (transposed direct form II), with its coefficients and state.
struct Biquad {
    double b0 = 1, b1 = 0, b2 = 0, a1 = 0, a2 = 0, z1 = 0, z2 = 0;
    double run(double x) {
        double y = b0 * x + z1;
        z1 = b1 * x - a1 * y + z2;
        z2 = b2 * x - a2 * y;
        return y;
    }
};

/// Decoded audio, de-interleaved; a mono source keeps channels = 1 and r as a copy of l.
struct Audio {
    uint32_t rate = 44100;
    int channels = 2;
    std::vector<float> l, r;
    size_t frames() const { return l.size(); }
    double seconds() const { return rate ? double(l.size()) / rate : 0.0; }
};

/// What is known of a file apart from its samples.
struct SourceMeta {
    std::string path, format;
    int channels = 2;
    int bitDepth = 0;  // 0 = none (lossy or unknown)
    bool lossy = false;
};

/// Every measurement of one signal, as AnalysisReport carries it, plus what the engine reuses.
struct Measures {
    double integrated = -70, shortTermMax = -70, momentaryMax = -70;
    double samplePeak = -120, truePeak = -120, rms = -120, correlation = 1;
    double lra = 0, crest = 0, dcL = 0, dcR = 0;
    uint64_t clipped = 0;
    std::vector<float> specHz, specDb, chorusDb;
    std::vector<std::array<float, 2>> wave;
    double chorusStart = 0, chorusEnd = 0, chorusLufs = -70;
    std::vector<double> seg;          // K-weighted mean square (sum of channels) per 100 ms
    std::array<double, 10> octaveDb{};  // energy per octave band, 31.5 Hz .. 16 kHz, in dB
    SourceMeta meta;
    uint32_t rate = 0;
    uint64_t frames = 0;
    std::vector<std::string> warnings;
};

// ---- analysis.cpp ----
double toDb(double lin);                       // 20 log10, floored at -120
double lufsOf(double meanSquare);              // -0.691 + 10 log10, floored at -70
Measures analyze(const Audio& a, const SourceMeta& meta);
json reportJson(const Measures& m);
double integratedLufs(const Audio& a);
double truePeakLin(const Audio& a, size_t from, size_t to);  // 4x oversampled
std::vector<double> kweightedSegments(const Audio& a);

// ---- processing.cpp ----
struct Band {
    bool enabled = true;
    int type = 1, mode = 0, slope = 0;  // EqFilterType, ChannelMode, FilterSlope
    double freq = 1000, gain = 0, q = 0.7;
    bool dynamic = false;
    double dynThreshold = -18, dynRange = 0;
};

/// One band strip of the multiband compressor.
struct MbBand {
    bool enabled, solo;
    double thr, ratio, att, rel, makeup, knee;
};

struct Params {
    double inputTrim = 0;
    bool dcRemoval = true, hpfOn = false;
    double hpfHz = 30;
    int hpfSlope = 1;
    bool eqOn = true;
    std::vector<Band> bands;
    int soloBand = -1;  // index of the EQ band heard alone, -1 for none
    double unmask = 0, deharsh = 0;
    bool mbOn = false;
    double mbXover[3] = {120, 900, 4800}, mbMix = 1;
    std::array<MbBand, 4> mb{{{true, false, -20, 2, 30, 200, 0, 6}, {true, false, -20, 2, 20, 150, 0, 6},
                              {true, false, -20, 2, 10, 100, 0, 6}, {true, false, -20, 2, 5, 80, 0, 6}}};
    bool compOn = false;
    double compThr = -24, compRatio = 3, compAtt = 10, compRel = 120, compKnee = 2, compMakeup = 0, compMix = 1,
           compRmsBlend = 1;
    bool stereoOn = false;
    double monoHz = 150, width = 1;
    bool satOn = false;
    int satMode = 0;
    double satDrive = 0, satMix = 1;
    bool clipOn = false;
    double clipThr = -1, clipMix = 1;
    bool limOn = true;
    double ceiling = -1, limDrive = 0, limRelease = 100, limLookahead = 5;
    bool hasTarget = false;
    double target = -14;
    uint32_t targetRate = 0;  // 0 = keep
    int bitDepth = 1, dither = 0, format = 0;
    double fadeIn = 0, fadeOut = 0, gap = 0;
    json metadata;  // null or object
};

Params parseParams(const json& j);
json defaultBandsJson();
json eqCurve(const std::vector<Band>& bands, bool eqOn, double rate, unsigned points);

/// Result of running the chain: the processed audio, the gains applied and the gain reduction
/// per 100 ms segment (positive dB) for the live meters.
struct Render {
    Audio audio;
    double driveDb = 0, safetyTrimDb = 0;
    std::vector<float> compGr, limGr;
};

Render renderChain(const Audio& src, const Params& p);
double holdCeiling(Audio& a, double ceilingDb);  // returns the trim applied (<= 0 dB)
Audio resample(const Audio& a, uint32_t rate);
void applyFades(Audio& a, double inMs, double outMs, double gapMs);
/// Quantises with dither, writes the file, and returns the samples as written (for analysis).
Audio writeFile(const Audio& a, const Params& p, const std::string& path, SourceMeta& outMeta);
Audio readFile(const std::string& path, SourceMeta& meta);

}  // namespace qv
