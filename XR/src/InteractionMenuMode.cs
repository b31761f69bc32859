/// <summary>
/// Enum used to defent the options handed to a method that is able to asyncronously initialise if it 
/// runs as a host or client and will have different rules based on the mode we're currently in.
/// </summary>
public enum InteractionMenuMode
{
    /// <summary>
    /// Only NoInteraction is pinned to 0; the other values follow declaration order, so reordering
    /// changes them.
    /// </summary>
    NoInteraction = 0,
    SelectModel,
    SingleUserVisualisation,
    SingleUserExperience,
    SingleUserLayouts,
    SingleUserGuides,
    MultiUserHost,
    MultiUserHostLayouts,
    MultiUserClient,
    MultiUserConnecting,
    PanoramicImages,
    // The modes below are the other ones that panels react to.
    MultiUserParticipantLayouts,
    CollaborativeWithGrab,
    CollaborativeWithoutGrab,
    CursorOnPerm,
    CursorOnTemp,
    CursorOff,
    CommentsPartSelect,
    CommentsPartAttach,
    CommentsStickyNote,
    SingleUserCleanMode,
    SingleUserFocusMode
}
