namespace XR.External
{
    public class SaveExperienceResponse
    {
    }
}
