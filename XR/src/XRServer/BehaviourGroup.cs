namespace XRServer
{
    /// <summary>
    /// Action types sent by behaviours that are not a NetworkedActionType of their own; each
    /// shares the number of the action type whose controller handles it.
    /// </summary>
    public enum BehaviourGroup
    {
        UndoRedo = NetworkedActionType.Undo
    }

    /// <summary>
    /// Model references of networked actions.
    /// </summary>
    public static class HierarchyID
    {
        /// <summary>
        /// The reference of an action on the session's only model hierarchy.
        /// </summary>
        public const int ONLY_OBJECT_HIERARCHY_ID = 0;
    }
}
