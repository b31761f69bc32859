/// <summary>
/// Sending side of animation actions; PlayAnimation takes the frame before the command type, in the
/// reverse order of the handler's NetworkedCommand.
/// </summary>
public interface IAnimationActionListener
{

    void SetActionHandler(IAnimationActionHandler handler);

    void PlayAnimation(int instanceId, int frameNumber, int animationCommandType, bool loop);

    void ChangeAnimation(int instanceId, int animationDefinitionId, int animationId);

    void RemoveAnimation(int instanceId);
}
