/*
 * User presets and session projects on disk, in a temporary folder.
 */
using QuaneVo.Core.Models;
using QuaneVo.Core.Projects;
using Xunit;

namespace QuaneVo.Tests;

public class StoreTests
{
    [Fact]
    public void User_preset_is_saved_loaded_and_deleted_without_audition_settings()
    {
        // The store is rooted in a fresh empty folder, so LoadAll sees only what this test saves.
        var store = new UserPresetStore(TestEnvironment.NewFolder());
        var rack = new MasteringParams { CompRatio = 5, MonitorMode = MonitorMode.MonoSum, SoloEqBand = 1 };
        // The name is given with surrounding spaces, and the rack holds audition settings
        // (mono-sum monitoring and a soloed band) that are not expected to survive loading.
        var saved = store.SavePreset(" Club ", "spotify_standard", "edm", "punchy", rack);

        // Assert.Single fails unless exactly one preset comes back, and it returns that preset.
        var loaded = Assert.Single(store.LoadAll());
        Assert.Equal("Club", loaded.Name);
        Assert.Equal(5, loaded.Params.CompRatio);
        // The monitor mode comes back as Studio and the solo as null, while CompRatio is kept.
        Assert.Equal(MonitorMode.Studio, loaded.Params.MonitorMode);
        Assert.Null(loaded.Params.SoloEqBand);

        // Deleting by the Id that SavePreset returned reports true and leaves the store empty.
        Assert.True(store.DeletePreset(saved.Id));
        Assert.Empty(store.LoadAll());
    }

    [Fact]
    public void Session_project_round_trips()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "song.lfproj");
        var doc = new SessionProjectDocument
        {
            SessionName = "Song",
            AudioFilePath = "/music/song.wav",
            Params = new MasteringParams { LimiterTargetLufs = -11, EqPhaseMode = EqPhaseMode.LinearPhase },
        };
        // Save and Load are static and take the file path directly.
        SessionProjectStore.Save(path, doc);

        var back = SessionProjectStore.Load(path);
        Assert.Equal("Song", back.SessionName);
        Assert.Equal("/music/song.wav", back.AudioFilePath);
        Assert.Equal(-11, back.Params.LimiterTargetLufs);
        // An enum value other than the default must round-trip, not just the numeric fields.
        Assert.Equal(EqPhaseMode.LinearPhase, back.Params.EqPhaseMode);
    }
}
