namespace XR.ModelLoad
{
    /// <summary>State of a model file load, set by LoadModelFile as it runs</summary>
    internal enum EProcessingState
    {
        Idle,
        Initialised,
        Processing,
        Completed,
        Cancelled,
        Failed
    }
}
