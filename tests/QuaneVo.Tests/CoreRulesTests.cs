/*
 * Rules of the rack parameter model: a clone shares nothing with its source, and the shared JSON
 * settings write snake_case names and numeric enums and read them back unchanged.
 */
using System.Text.Json;
using QuaneVo.Core.Models;
using Xunit;

namespace QuaneVo.Tests;

public class CoreRulesTests
{
    [Fact]
    public void Clone_is_deep_and_json_round_trips_in_snake_case()
    {
        var p = new MasteringParams { LimiterTargetLufs = -9.5, ExportFormat = ExportFormat.Flac };
        var copy = p.Clone();
        copy.Multiband.Bands[2].Solo = true;
        copy.EqBands[0].GainDb = 4;
        Assert.False(p.Multiband.Bands[2].Solo);
        Assert.Equal(0, p.EqBands[0].GainDb);

        var json = JsonSerializer.Serialize(p, QuaneVoJson.Options);
        Assert.Contains("\"limiter_target_lufs\":-9.5", json);
        Assert.Contains("\"export_format\":1", json);
        var back = JsonSerializer.Deserialize<MasteringParams>(json, QuaneVoJson.Options)!;
        Assert.Equal(json, JsonSerializer.Serialize(back, QuaneVoJson.Options));
        Assert.Equal(4, back.Multiband.Bands.Count);
    }
}
