namespace GalroRio;

/// <summary>
/// Undo / Redo — snapshot stack:
/// before-state pushed before a mutation; capped; redo cleared on new action.
/// </summary>
internal sealed class History
{
    private const int Max = 300;
    private readonly List<string> undo = new();
    private readonly List<string> redo = new();

    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;

    /// <summary>Push the state BEFORE a change. Ignores pushes identical to the top.</summary>
    public void Push(string before)
    {
        // A repeat of the top snapshot is skipped, so edits that change nothing do not add undo
        // steps, and redo survives them.
        if (undo.Count > 0 && undo[^1] == before) return;
        undo.Add(before);
        // Beyond 300 entries the oldest snapshot is dropped, so the earliest states can no longer
        // be restored.
        if (undo.Count > Max) undo.RemoveAt(0);
        // A new edit branches history, so the old redo states are dropped.
        redo.Clear();
    }

    /// <summary>undo → previous snapshot; redo gets the current state</summary>
    public string? Undo(string current) => Move(undo, redo, current);
    /// <summary>redo → next snapshot; undo gets the current state</summary>
    public string? Redo(string current) => Move(redo, undo, current);

    private static string? Move(List<string> from, List<string> to, string current)
    {
        if (from.Count == 0) return null;
        var snap = from[^1];
        from.RemoveAt(from.Count - 1);
        // The current state goes onto the opposite stack so the step can be reversed; with nothing
        // to move both stacks stay as they are.
        to.Add(current);
        return snap;
    }

    public void Clear() { undo.Clear(); redo.Clear(); }
}
