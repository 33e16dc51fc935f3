/*
 * Keeps an undo/redo journal and four variation slots for mastering settings, storing every state
 * as JSON text. The current state lives in _currentJson, and the slot named by ActiveSlotIndex
 * mirrors it. Initialize sets a baseline. RecordState, SwitchSlot and ApplyVariationsToSlots
 * journal the state being replaced, while Undo and Redo move entries between the two stacks and
 * can change the active slot. Two states count as equal only when their serialized strings match
 * exactly.
 */
using System.Text.Json;
using QuaneVo.Core.Models;

namespace QuaneVo.Core.Sessions;

/// <summary>
/// Undo/redo journal with variation history.
/// Up to four A/B/C/D slots store <see cref="MasteringParams"/> snapshots as JSON, so states are compared by their serialized form.
/// </summary>
public sealed class RackHistoryService
{
    /// <summary>
    /// Once the undo stack grows past this, its oldest entry is dropped. The 65th push removes
    /// index 0.
    /// </summary>
    public const int MaxHistoryDepth = 64;
    public const int SlotCount = 4;
    private readonly List<HistoryEntry> _undoStack = new();
    private readonly List<HistoryEntry> _redoStack = new();
    /// <summary>
    /// A null entry marks an empty slot. Initialize always fills slot 0 and empties the rest.
    /// </summary>
    private readonly string?[] _slots = new string?[SlotCount];
    /// <summary>
    /// Stays null until Initialize or the first RecordState runs. While it is null, Undo and Redo
    /// return null.
    /// </summary>
    private string? _currentJson;

    public int ActiveSlotIndex { get; private set; } = 0;

    public bool CanUndo => _undoStack.Count > 0;

    public bool CanRedo => _redoStack.Count > 0;

    /// <summary>Depth telemetry for tests and status UI.</summary>
    public int UndoCount => _undoStack.Count;

    public int RedoCount => _redoStack.Count;

    /// <summary>Seeds deterministic baseline (clears journals). Call once after load / new session.</summary>
    public void Initialize(MasteringParams initialState)
    {
        ArgumentNullException.ThrowIfNull(initialState);
        string json = SerializeComparable(initialState);
        _undoStack.Clear();
        _redoStack.Clear();
        _currentJson = json;
        _slots[0] = json;
        for (int i = 1; i < SlotCount; i++)
            _slots[i] = null;
        ActiveSlotIndex = 0;
    }

    /// <summary>
    /// Any new journaled change clears the redo stack, so a later Redo cannot replay a branch that
    /// was abandoned.
    /// </summary>
    private void PushUndo(int slotIndex, string json)
    {
        _undoStack.Add(new HistoryEntry(slotIndex, json));
        if (_undoStack.Count > MaxHistoryDepth)
            _undoStack.RemoveAt(0);

        _redoStack.Clear();
    }

    /// <summary>
    /// Records the final DSP chain bundle (EQ + Maximizer + DynEq). Returns true when JSON changed and was journaled.
    /// <para>Must not run after undo/redo or variation swaps until the UI logs real edits — those paths overwrite redo/slot history intentionally.</para>
    /// </summary>
    public bool RecordState(MasteringParams state)
    {
        ArgumentNullException.ThrowIfNull(state);
        string json = SerializeComparable(state);

        // Without a baseline, the first state is simply adopted, with no undo entry and a false
        // result.
        if (_currentJson is null)
        {
            _currentJson = json;
            _slots[ActiveSlotIndex] = json;
            return false;
        }

        // Equal serialized text means nothing changed, so repeated calls with the same settings
        // add no history.
        if (string.Equals(_currentJson, json, StringComparison.Ordinal))
            return false;

        PushUndo(ActiveSlotIndex, _currentJson);
        _currentJson = json;
        _slots[ActiveSlotIndex] = json;
        return true;
    }

    /// <summary>Undo once (cross-slot). Returns deep clone to hydrate UI + DSP transplant.</summary>
    public MasteringParams? Undo()
    {
        if (_undoStack.Count == 0 || _currentJson is null)
            return null;

        // The state being left goes to redo together with its slot, so Redo returns to the slot it
        // came from.
        _redoStack.Add(new HistoryEntry(ActiveSlotIndex, _currentJson));
        var entry = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);

        // Undo can jump to another slot. Writing the snapshot back keeps that slot's stored copy
        // in step with the restored state.
        ActiveSlotIndex = entry.SlotIndex;
        _currentJson = entry.Json;
        _slots[ActiveSlotIndex] = entry.Json;

        return Deserialize(entry.Json);
    }

    /// <summary>Redo once.</summary>
    public MasteringParams? Redo()
    {
        if (_redoStack.Count == 0 || _currentJson is null)
            return null;

        // Mirrors Undo: the current state is pushed onto undo before the redo entry is applied.
        _undoStack.Add(new HistoryEntry(ActiveSlotIndex, _currentJson));
        var entry = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);

        ActiveSlotIndex = entry.SlotIndex;
        _currentJson = entry.Json;
        _slots[ActiveSlotIndex] = entry.Json;

        return Deserialize(entry.Json);
    }

    /// <summary>True when slot holds a non-null payload.</summary>
    public bool HasSlot(int index)
    {
        // An out-of-range index returns false instead of throwing.
        return index is >= 0 and < SlotCount && _slots[index] is not null;
    }

    /// <summary>
    /// Variation switch:
    /// journals leaving edits when they differ from storage, saves the leaving slot, returns target snapshot for DSP/UI.
    /// </summary>
    public MasteringParams SwitchSlot(int targetIndex, MasteringParams currentState)
    {
        ArgumentNullException.ThrowIfNull(currentState);
        if (targetIndex is < 0 or >= SlotCount)
            throw new ArgumentOutOfRangeException(nameof(targetIndex));

        string currentJson = SerializeComparable(currentState);
        int leaving = ActiveSlotIndex;

        // Edits not yet recorded in the leaving slot are journaled under their pre-edit JSON.
        if (_currentJson is not null && !string.Equals(_currentJson, currentJson, StringComparison.Ordinal))
            PushUndo(leaving, _currentJson);

        // The leaving slot always keeps the live edits, even when they were not journaled.
        _slots[leaving] = currentJson;
        _currentJson = currentJson;

        // Switching to the active slot only saves and returns a clone.
        if (targetIndex == leaving)
            return currentState.Clone();

        ActiveSlotIndex = targetIndex;
        // An empty target is seeded with a copy of the current state, so the first visit
        // duplicates it.
        if (_slots[targetIndex] is null)
        {
            _slots[targetIndex] = currentJson;
            return currentState.Clone();
        }

        string incoming = _slots[targetIndex]!;
        // A second push stores the leaving slot's final state, so undo returns to it. An edited
        // slot switched to a different variation adds two entries.
        if (!string.Equals(currentJson, incoming, StringComparison.Ordinal))
            PushUndo(leaving, currentJson);

        _currentJson = incoming;
        return Deserialize(incoming);
    }

    /// <summary>Overwrites slot with Save (<paramref name="currentState" />). Throws if <paramref name="targetIndex" /> is invalid.</summary>
    public void CopyCurrentToSlot(int targetIndex, MasteringParams currentState)
    {
        ArgumentNullException.ThrowIfNull(currentState);
        if (targetIndex is < 0 or >= SlotCount)
            throw new ArgumentOutOfRangeException(nameof(targetIndex));
        // Adds no journal entry and leaves ActiveSlotIndex and _currentJson unchanged.
        _slots[targetIndex] = SerializeComparable(currentState);
    }

    /// <summary>Seeds three AI candidates after Analyze so V cycles precomputed curves (active remains slot 0).</summary>
    public void ApplyVariationsToSlots(MasteringParams slot0, MasteringParams? slot1, MasteringParams? slot2)
    {
        ArgumentNullException.ThrowIfNull(slot0);
        string json0 = SerializeComparable(slot0);

        // The replaced state is journaled only when candidate 0 differs from it.
        if (_currentJson is not null && !string.Equals(_currentJson, json0, StringComparison.Ordinal))
            PushUndo(ActiveSlotIndex, _currentJson);

        _slots[0] = json0;
        // A null candidate leaves its slot as it was. Slot 3 is never touched here.
        if (slot1 is not null) _slots[1] = SerializeComparable(slot1);
        if (slot2 is not null) _slots[2] = SerializeComparable(slot2);

        ActiveSlotIndex = 0;
        _currentJson = json0;
    }

    /// <summary>
    /// Every snapshot uses the same shared options, so equal settings give identical text for the
    /// ordinal comparisons.
    /// </summary>
    private static string SerializeComparable(MasteringParams p) => JsonSerializer.Serialize(p, QuaneVoJson.Options);

    /// <summary>
    /// A JSON null payload falls back to a default MasteringParams.
    /// </summary>
    private static MasteringParams Deserialize(string json) =>
        JsonSerializer.Deserialize<MasteringParams>(json, QuaneVoJson.Options) ?? new MasteringParams();

    private readonly record struct HistoryEntry(int SlotIndex, string Json);
}
