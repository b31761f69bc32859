namespace XR.ModelLoad
{
    /// <summary>Stages of a model load, in the order they run</summary>
    public enum EProgressStage
    {
        Download,
        LoadFile,
        BuildModel,
        BuildAssembly,
        RenderAssembly
    }
}
