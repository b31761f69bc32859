// Stand-in for the Unity engine: LightProbes. There is no baked lighting: rebuilding the probe tetrahedra does nothing.
namespace UnityEngine
{
    public sealed class LightProbes : Object
    {
        public static void TetrahedralizeAsync() { }
    }
}
