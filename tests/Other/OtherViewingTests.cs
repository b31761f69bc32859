/*
 * Tests part outlines and the shrinkwrap experience on objects built up in the scene. V12 attaches
 * OutlineExt to a part with a child label on another layer, then follows the renderer's materials
 * through adding, frame updates, a mode change and disabling. V14 serves a package holding
 * shrinkwrap.xml from the server and creates the shrinkwrap manager with progress and error
 * panels. It then waits until the listed internal part is hidden or an error text appears.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using DalvoNia;
using NorleRo;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using Xunit;
using Tests.Root;

namespace Tests.Other
{
    /// <summary>V12 outlines and V14 shrinkwrap.</summary>
    public class OtherViewingTests : OtherServerScene
    {
        [Fact]
        public void V12_Outlines()
        {
            // Materials without a shader are enough here, because only their identity and
            // properties are checked.
            var mask = new Material((Shader)null) { name = "Mask" };
            var fill = new Material((Shader)null) { name = "Fill" };
            Create<OutlineEffectManager>("Outlines", "_maskMaterial", mask, "_fillMaterial", fill);

            var part = new GameObject("Part") { layer = LayerMask.NameToLayer("CADModel") };
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            var own = new Material((Shader)null) { name = "Steel" };
            renderer.sharedMaterials = new[] { own };
            // This renderer uses the same material but sits on the UI layer, so the outline must
            // leave it alone.
            var label = new GameObject("Label") { layer = LayerMask.NameToLayer("UI") };
            label.transform.SetParent(part.transform, false);
            MeshRenderer labelRenderer = label.AddComponent<MeshRenderer>();
            labelRenderer.sharedMaterials = new[] { own };

            // The outline adds its own copies of the mask and fill after the part's material, on outlinable layers only.
            OutlineExt outline = part.AddComponent<OutlineExt>();
            outline.OutlineColor = Color.red;
            outline.OutlineWidth = 5f;
            Assert.Equal(3, renderer.sharedMaterials.Length);
            Assert.Same(own, renderer.sharedMaterials[0]);
            // Slot 2 holds a copy, not the manager's fill material itself.
            Assert.NotSame(fill, renderer.sharedMaterials[2]);
            Assert.Single(labelRenderer.sharedMaterials);

            // The next frame pushes colour and width to the fill material.
            PlayerLoop.RunFrame();
            Material instance = renderer.sharedMaterials[2];
            Assert.Equal(Color.red, instance.GetColor("_OutlineColor"));
            Assert.Equal(5f, instance.GetFloat("_OutlineWidth"));

            // Silhouette only draws no outline width; disabling removes the materials again.
            outline.OutlineMode = OutlineMode.SilhouetteOnly;
            PlayerLoop.RunFrame();
            // SilhouetteOnly sets the width on the fill copy to 0 on the next frame.
            Assert.Equal(0f, instance.GetFloat("_OutlineWidth"));
            outline.enabled = false;
            // Disabling restores the part's single original material.
            Assert.Equal(new[] { own }, renderer.sharedMaterials);
        }

        [Fact]
        public void V14_Shrinkwrap()
        {
            FileCacheManager cache = ConnectedCache();
            try
            {
                // The model in the scene: its internal part is listed by name and parent in shrinkwrap.xml.
                var root = new GameObject("Pump");
                var housing = new GameObject("Housing");
                housing.transform.SetParent(root.transform, false);
                var impeller = new GameObject("Impeller");
                impeller.transform.SetParent(housing.transform, false);
                // A second Impeller sits directly under the root; only the one whose parent is
                // Housing matches the entry.
                var other = new GameObject("Impeller");
                other.transform.SetParent(root.transform, false);

                Guid id = AddExperience("shrinkwrap.xml",
                    "<Shrinkwrap><ArrayOfInternalObject Root=\"Pump\"><InternalObject Parent=\"Housing\" Name=\"Impeller\"/></ArrayOfInternalObject></Shrinkwrap>");
                ExperienceData.ModelId = PlateModel;
                // The file name matches the archive that AddExperience writes.
                ExperienceData.Experience = new Experience(id, "", "Shrinkwrap", DateTime.UtcNow, "package.tallafen");

                ShrinkwrapViewModel view = Create<ShrinkwrapViewModel>("ShrinkwrapView");
                ShrinkwrapExperienceManager manager = Create<ShrinkwrapExperienceManager>("Shrinkwrap",
                    "shrinkwrapVM", view, "progressPanelVM", Progress(), "errorPanelVM", Error(out TMP_Text message));

                // Stops on either outcome, so an error fails the next assertion instead of leaving
                // the loop waiting on a part that never hides.
                RunUntil(() => !impeller.activeSelf || message.text.Length > 0);
                Assert.Equal(string.Empty, message.text);
                Assert.False(impeller.activeSelf);
                Assert.True(other.activeSelf);
                Assert.True(housing.activeSelf);

                // The application's shrinkwrap mode shows the internals again.
                ApplicationManager.Instance.OnChangeShrinkwrapMode(false);
                Assert.True(impeller.activeSelf);
            }
            finally
            {
                // Runs even when an assertion fails, so the cache manager from ConnectedCache does
                // not stay registered for later tests.
                Managers.Remove<FileCacheManager>(cache);
            }
        }
    }
}
