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
    public class OtherViewingTests : Tests.XR.XRTestServer
    {
        private static readonly Guid PlateModel = new Guid("3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161");

        /// <summary>Adds T to a new inactive object, sets its serialized fields, then wakes it as a scene load does.</summary>
        internal static T Create<T>(string name, params object[] fields) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            for (int i = 0; i < fields.Length; i += 2)
            {
                RootScene.SetSerialized(component, (string)fields[i], fields[i + 1]);
            }
            go.SetActive(true);
            return component;
        }

        internal static ProgressPanelViewModel Progress() =>
            Create<ProgressPanelViewModel>("Progress", "_progressBar", new GameObject("Bar").AddComponent<Image>());

        internal static ErrorPanelViewModel Error(out TMP_Text message)
        {
            message = new GameObject("Message").AddComponent<TextMeshProUGUI>();
            ErrorPanelViewModel error = Create<ErrorPanelViewModel>("Error", "_titleText", new GameObject("Title").AddComponent<TextMeshProUGUI>(), "_errorText", message);
            error.gameObject.SetActive(false);
            return error;
        }

        /// <summary>An experience package on the server holding one file; returns its id.</summary>
        internal Guid AddExperience(string entry, string text)
        {
            Guid id = Guid.NewGuid();
            string folder = Path.Combine(Data, "service", "experiences", id.ToString());
            Directory.CreateDirectory(folder);
            using (ZipArchive zip = ZipFile.Open(Path.Combine(folder, "package.tallafen"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
            {
                writer.Write(text);
            }
            return id;
        }

        /// <summary>The licensing check and the file cache the experience loaders read through.</summary>
        internal FileCacheManager ConnectedCache()
        {
            Licensing.StartTVPValidateRequest();
            RunUntil(() => !Licensing.IsChecking);
            Assert.True(Licensing.IsValid, Licensing.Error);
            var cache = new FileCacheManager(Path.Combine(Data, "common"));
            cache.ChangeServerCache(WebClientManager.Instance.ServerID, WebClientManager.Instance.HostName);
            Managers.Add<FileCacheManager>(cache);
            return cache;
        }

        [Fact]
        public void V12_Outlines()
        {
            var mask = new Material((Shader)null) { name = "Mask" };
            var fill = new Material((Shader)null) { name = "Fill" };
            Create<OutlineEffectManager>("Outlines", "_maskMaterial", mask, "_fillMaterial", fill);

            var part = new GameObject("Part") { layer = LayerMask.NameToLayer("CADModel") };
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            var own = new Material((Shader)null) { name = "Steel" };
            renderer.sharedMaterials = new[] { own };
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
            Assert.Equal(0f, instance.GetFloat("_OutlineWidth"));
            outline.enabled = false;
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
                var other = new GameObject("Impeller");
                other.transform.SetParent(root.transform, false);

                Guid id = AddExperience("shrinkwrap.xml",
                    "<Shrinkwrap><ArrayOfInternalObject Root=\"Pump\"><InternalObject Parent=\"Housing\" Name=\"Impeller\"/></ArrayOfInternalObject></Shrinkwrap>");
                ExperienceData.ModelId = PlateModel;
                ExperienceData.Experience = new Experience(id, "", "Shrinkwrap", DateTime.UtcNow, "package.tallafen");

                ShrinkwrapViewModel view = Create<ShrinkwrapViewModel>("ShrinkwrapView");
                ShrinkwrapExperienceManager manager = Create<ShrinkwrapExperienceManager>("Shrinkwrap",
                    "shrinkwrapVM", view, "progressPanelVM", Progress(), "errorPanelVM", Error(out TMP_Text message));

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
                Managers.Remove<FileCacheManager>(cache);
            }
        }
    }
}
