using System;
using TMPro;
using UnityEngine;
using XR.General;
using XR.Keyboard;
using XR.CADLoad;
using XR.Visualize;
using Xunit;

namespace Tests.XR
{
    /// <summary>Viewing-tool jobs on a model built as the loader lays it out (nodes on the CAD layer).</summary>
    public class ViewingTests : IDisposable
    {
        public ViewingTests()
        {
            PlayerLoop.Reset();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        private static GameObject Node(string name, string instanceName, Transform parent, bool hasMesh)
        {
            var node = new GameObject(name);
            node.layer = LayerMask.NameToLayer("CADModel");
            node.transform.SetParent(parent, false);
            node.AddComponent<MeshNodeViewModel>().InstanceName = instanceName;
            if (hasMesh)
            {
                node.AddComponent<MeshRenderer>();
                node.AddComponent<MeshCollider>();
            }
            return node;
        }

        [Fact]
        public void V6_HideAndShowParts()
        {
            new GameObject("Assemblies").AddComponent<AssemblyDictionary>();
            var manager = new GameObject("HideShow").AddComponent<HideShowManager>();
            GameObject root = Node("Model", "0:", null, false);
            GameObject group = Node("Group", "0:1:", root.transform, false);
            GameObject bolt = Node("Bolt", "0:1:2:", group.transform, true);
            GameObject plate = Node("Plate", "0:3:", root.transform, true);
            MeshRenderer boltRenderer = bolt.GetComponent<MeshRenderer>();
            MeshRenderer plateRenderer = plate.GetComponent<MeshRenderer>();

            // Hiding a group hides the meshes under it; Show brings back the last part hidden.
            manager.Hide(group);
            Assert.False(boltRenderer.enabled);
            Assert.False(bolt.GetComponent<MeshCollider>().enabled);
            Assert.True(plateRenderer.enabled);
            Assert.True(manager.CanShow);
            Assert.Same(group, manager.Show());
            Assert.True(boltRenderer.enabled);
            Assert.True(bolt.GetComponent<MeshCollider>().enabled);
            Assert.False(manager.CanShow);
            Assert.Null(manager.Show());

            // A part already hidden under a hidden parent keeps the parent's record; ShowAll restores all.
            manager.Hide(plate);
            manager.Hide(group);
            manager.Hide(bolt);
            Assert.False(plateRenderer.enabled);
            Assert.True(manager.ShowAll());
            Assert.True(plateRenderer.enabled);
            Assert.True(boltRenderer.enabled);
            Assert.False(manager.ShowAll());

            // Show(part) shows one part directly, wherever it is in the hidden list.
            manager.Hide(plate);
            manager.Hide(bolt);
            manager.Show(plate);
            Assert.True(plateRenderer.enabled);
            Assert.False(boltRenderer.enabled);
            Assert.Same(bolt, manager.Show());
            Assert.True(boltRenderer.enabled);

            // A part hidden twice is shown by each of two Shows.
            manager.Hide(plate);
            manager.Hide(plate);
            Assert.Same(plate, manager.Show());
            Assert.Same(plate, manager.Show());
            Assert.True(plateRenderer.enabled);
        }
    
        [Fact]
        public void V8_KeyboardAndPanels()
        {
            KeyboardViewModel keyboard = SceneWiring.Create<KeyboardViewModel>("Keyboard");
            InputPanelViewModel panel = SceneWiring.Get<InputPanelViewModel>(keyboard, "textField");
            var field = new GameObject("Field", typeof(RectTransform)).AddComponent<TMP_InputField>();
            PlayerLoop.RunFrame();

            KeyboardViewModel invoked = null;
            Action<KeyboardViewModel> onInvoked = k => invoked = k;
            KeyboardViewModel.KeyboardInvoked += onInvoked;
            try
            {
                // The keyboard opens on a field with the field's text.
                field.text = "Line 1";
                keyboard.ShowKeyboard(field);
                Assert.True(keyboard.IsShowing);
                Assert.Same(keyboard, invoked);
                Assert.Same(field, keyboard.InputField);
                Assert.Equal("Line 1", panel.Text);

                // A password is never copied into the keyboard.
                field.contentType = TMP_InputField.ContentType.Password;
                field.text = "secret";
                keyboard.ShowKeyboard(field);
                Assert.True(panel.IsPasswordMode);
                Assert.Equal(string.Empty, panel.Text);

                // A keyboard without a suggestion panel takes suggestions without showing them.
                SceneWiring.Set(keyboard, "suggestionPanel", null);
                keyboard.SetSuggestions(new[] { "Line 1" });

                bool closed = false;
                keyboard.KeyboardClosed += k => closed = true;
                keyboard.Close();
                Assert.False(keyboard.IsShowing);
                Assert.True(closed);
                Assert.False(keyboard.gameObject.activeSelf);
            }
            finally
            {
                KeyboardViewModel.KeyboardInvoked -= onInvoked;
            }

            // The error panel shows its title and message and runs its close action once closed.
            ErrorPanelViewModel error = SceneWiring.Create<ErrorPanelViewModel>("Error");
            error.gameObject.SetActive(false);
            error.ShowError("Sign In", "Failed to sign in.");
            Assert.True(error.gameObject.activeInHierarchy);
            Assert.Equal("Sign In", SceneWiring.Get<TMP_Text>(error, "_titleText").text);
            Assert.Equal("Failed to sign in.", SceneWiring.Get<TMP_Text>(error, "_errorText").text);
        }
    }
}
