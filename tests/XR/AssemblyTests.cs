using System.Linq;
using System.Threading.Tasks;
using Tests.Root;
using UnityEngine;
using XR.CADLoad;
using Xunit;

namespace Tests.XR
{
    /// <summary>V1: the loaded model's assembly: opening levels (explode), going up and to the top; its node structure.</summary>
    public class AssemblyTests : RootScene
    {
        private static string[] Names(Transform[] items) => items.Select(t => t.name).ToArray();

        [Fact]
        public async Task V1_AssemblyExplode()
        {
            var loaded = await ViewerModel.LoadAsync();
            using ViewerModel model = loaded.Model;
            AssemblyManager assembly = AssemblyManager.Instance;

            // The load hands the model to the assembly manager, open at the root: its parts are listed.
            Assert.Same(model.File, assembly.CadFile);
            GameObject root = assembly.Root;
            Assert.Equal("0:", assembly.RootNode.InstanceName);
            Assert.Equal(new[] { "Plate_1", "Cloud_1" }, Names(assembly.GetChildren()));

            // At the top only the root is offered; opening anything from there opens the root.
            assembly.Top();
            Assert.Equal(new[] { "Root" }, Names(assembly.GetChildren()));
            Assert.True(assembly.CanExplodeChild(root));
            assembly.ExplodeChild(root);
            Assert.Equal(new[] { "Plate_1", "Cloud_1" }, Names(assembly.GetChildren()));

            // A part with no sub-parts cannot be opened further and counts as one item.
            GameObject plate = assembly.GetChild("Plate_1");
            Assert.False(assembly.CanExplodeChild(plate));
            Assert.Equal(1, assembly.ChildCount(plate));
            Assert.Equal(2, assembly.ChildCount(root));
            Assert.Equal("0:Plate_1:", plate.GetComponent<MeshNodeViewModel>().InstanceName);
            Assert.Same(plate, assembly.GetInstance("Plate_1"));

            // Parts moved while the level is open go back when leaving it, up or to the top.
            Vector3 home = plate.transform.localPosition;
            plate.transform.localPosition += Vector3.up;
            assembly.Up();
            Assert.Equal(home, plate.transform.localPosition);
            Assert.Equal(new[] { "Root" }, Names(assembly.GetChildren()));
            assembly.ExplodeChild(root);
            plate.transform.localPosition += Vector3.up;
            assembly.Top();
            Assert.Equal(home, plate.transform.localPosition);
            Assert.Equal(new[] { "Root" }, Names(assembly.GetChildren()));

            // The assembly read from the file: the root node with its two instances as siblings.
            CADAssembly cad = loaded.Result.Assembly;
            Assert.Equal("Root", cad.TopNode.CADName);
            CADNode[] parts = cad.TopNode.Children;
            Assert.Equal(2, parts.Length);
            Assert.Same(parts[1], parts[0].NextSibling);
            Assert.Same(parts[0], parts[1].PreviousSibling);
        }
    }
}
