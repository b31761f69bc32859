/// <summary>
/// Receives animation commands and animation changes per instance id, and can be switched active or
/// inactive.
/// </summary>
public interface IAnimationActionHandler
{

    void SetActiveState(bool isActive);

    void NetworkedCommand(int instanceId, int animationCommandType, int frameNumber, bool loop);

    void ChangeAnimation(int instanceId, int animationDefinitionId, int animationId);

}
