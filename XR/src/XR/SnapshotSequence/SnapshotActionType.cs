namespace XR.SnapshotSequence
{
    /// <summary>
    /// The snapshot-sequence actions sent between session users. NetworkedSnapshotsBehaviour reads
    /// the toggles back with its own enum, so the two number the same actions alike.
    /// </summary>
    public enum SnapshotActionType : int
    {
        ToggleAnnotations,
        ToggleShowAll,
        ToggleHideAll,
        ViewSequence
    }
}
