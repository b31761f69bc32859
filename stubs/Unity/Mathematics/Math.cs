// Stand-in for the Unity engine's Unity.Mathematics package: only what the project names (a `using` in PMIViewModel).
namespace Unity.Mathematics
{
    public static class math
    {
        public const float PI = 3.14159265f;
    }
}
