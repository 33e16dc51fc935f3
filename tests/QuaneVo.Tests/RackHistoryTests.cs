/*
 * The rack history journal: recording, undo and redo, and the variation slots.
 */
using QuaneVo.Core.Models;
using QuaneVo.Core.Sessions;
using Xunit;

namespace QuaneVo.Tests;

public class RackHistoryTests
{
    [Fact]
    public void Undo_redo_and_slots_restore_the_recorded_states()
    {
        var h = new RackHistoryService();
        h.Initialize(new MasteringParams { InputTrimDb = 0 });
        Assert.True(h.RecordState(new MasteringParams { InputTrimDb = 2 }));
        Assert.False(h.RecordState(new MasteringParams { InputTrimDb = 2 }));

        Assert.Equal(0, h.Undo()!.InputTrimDb);
        Assert.Null(h.Undo());
        Assert.Equal(2, h.Redo()!.InputTrimDb);

        // Slot B starts as a copy of A; an edit in B stays in B.
        Assert.Equal(2, h.SwitchSlot(1, new MasteringParams { InputTrimDb = 2 }).InputTrimDb);
        Assert.True(h.HasSlot(1));
        var backToA = h.SwitchSlot(0, new MasteringParams { InputTrimDb = -3 });
        Assert.Equal(2, backToA.InputTrimDb);
        Assert.Equal(-3, h.SwitchSlot(1, backToA).InputTrimDb);
    }
}
