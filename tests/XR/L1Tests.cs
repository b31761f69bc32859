/*
 * Tests the main menu's model selection panel against the test server. OpenPanel validates the
 * licence, switches the server's preferences to paged listing, registers a file cache and builds
 * the panel's scene objects by hand, setting each of its fields through SceneWiring before the
 * panel is activated. Each test then waits on the paged listing manager through WaitForPage,
 * drives the panel through its public handlers and reads back the single model button and the page
 * text. Close undoes the shared state (the registered cache, the listing manager's state and the
 * paged preference), so every test that opens the panel calls it in a finally block.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.ModelSelect;
using Xunit;

namespace Tests.XR
{
    /// <summary>Browse and pick (L1): the model selection panel over the server's paged listing.</summary>
    public class L1Tests : XRTestServer
    {
        /// <summary>
        /// Id of the plate model in the server's data; L1_BrowseAndPick expects it as the picked
        /// file's id.
        /// </summary>
        private static readonly Guid PlateModel = new Guid("3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161");

        /// <summary>
        /// Filled only by the panel's ModelSelected handler added in OpenPanel, which keeps the
        /// file and drops the other arguments; stays null until a model button is selected.
        /// </summary>
        private CADFile _picked;

        /// <summary>
        /// The connected server with its preference for paged listing, the file cache, and the
        /// select panel of the main menu with one model button (a page of one), as the scene holds it.
        /// </summary>
        private BaseSelectModelViewModel OpenPanel()
        {
            // The licence check must end before the cache is set up, because the cache is keyed by
            // WebClientManager's ServerID; the assertion reports the licensing error if the check
            // fails.
            Licensing.StartTVPValidateRequest();
            RunUntil(() => !Licensing.IsChecking);
            Assert.True(Licensing.IsValid, Licensing.Error);
            // Paged mode must be on before the panel is shown, since L1_BrowseAndPick asserts
            // UsingPagedMode after the first page arrives.
            SetPagedListing(true);

            var cache = new FileCacheManager(Path.Combine(Data, "common"));
            cache.ChangeServerCache(WebClientManager.Instance.ServerID, WebClientManager.Instance.HostName);
            // Registered in Managers so the panel's code can find it; Close removes this same
            // instance again.
            Managers.Add<FileCacheManager>(cache);
            // Clears listing state that an earlier test may have left in the singleton.
            ListingManager.Instance.ResetListingManagerState();
            // The scene's camera, gaze and graphics managers, which the tooltips and model buttons read.
            new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            new GameObject("Gaze").AddComponent<GazeManagerDesktop>();
            new GameObject("GraphicsManager").AddComponent<GraphicsManager>();
            SceneWiring.Create<TooltipManagerDesktop>("Tooltips");

            var go = new GameObject("SelectModel", typeof(RectTransform));
            // Kept inactive while its fields are set, so that Unity defers Awake on the panel
            // until the wiring is complete.
            go.SetActive(false);
            var panel = go.AddComponent<BaseSelectModelViewModel>();
            SceneWiring.Set(panel, "selectModelMenuType", BaseSelectModelViewModel.MenuType.Main);
            Transform models = Child(go, "Models").transform;
            // A single model button gives a page size of one, so each page holds exactly one
            // model, which Button reads as child 0.
            SceneWiring.Create<ModelButtonViewModel>("ModelButton").transform.SetParent(models, false);
            SceneWiring.Set(panel, "modelContainer", models);
            SceneWiring.Set(panel, "_experienceContainer", Child(go, "Experiences").transform);
            foreach (string button in new[] { "pageUp", "pageDown" })
            {
                SceneWiring.Set(panel, button, Place(SceneWiring.Create<ButtonBehaviour>(button), go));
            }
            foreach (string sort in new[] { "_sortNameButton", "_sortDateButton", "_sortSizeButton" })
            {
                SceneWiring.Set(panel, sort, Place(SceneWiring.Create<SortButton>(sort), go));
            }
            SceneWiring.Set(panel, "_pagedListingProgressIndicator", Place(SceneWiring.Create<CircularProgressDisplay>("Progress"), go));
            SceneWiring.Set(panel, "filterTextInputField", Child(go, "Filter").AddComponent<TMP_InputField>());
            SceneWiring.Set(panel, "cachedOnlyToggle", Child(go, "CachedOnly").AddComponent<Toggle>());
            SceneWiring.Set(panel, "pageText", Child(go, "Page").AddComponent<TextMeshProUGUI>());
            SceneWiring.Set(panel, "projectPanel", Child(go, "Project"));
            SceneWiring.Set(panel, "_displayModeImage", Child(go, "ModeImage").AddComponent<Image>());
            SceneWiring.Set(panel, "_displayModeText", Child(go, "ModeText").AddComponent<TextMeshProUGUI>());
            foreach (string menu in new[] { "_displayModeMenu", "_displayModeBacking", "_displayModeSelectables" })
            {
                SceneWiring.Set(panel, menu, (RectTransform)Child(go, menu).transform);
            }
            foreach (string mode in new[] { "_modelTypeStruct", "_guidesTypeStruct", "_panoramicTypeStruct", "_experiencesTypeStruct", "_caldedorTypeStruct" })
            {
                // If the field holds a value type, Get returns a boxed copy, so the filled copy
                // has to be written back into the panel afterwards; without that write the panel
                // would keep the field's unset values.
                object graphics = SceneWiring.Get<object>(panel, mode);
                GameObject toggle = Child(go, mode);
                SceneWiring.Set(graphics, "Toggle", toggle.AddComponent<Toggle>());
                SceneWiring.Set(graphics, "ToggleObject", toggle);
                SceneWiring.Set(graphics, "Image", Child(toggle, "Image").AddComponent<Image>());
                SceneWiring.Set(graphics, "Text", Child(toggle, "Text").AddComponent<TextMeshProUGUI>());
                SceneWiring.Set(panel, mode, graphics);
            }
            // Activation runs the panel's Awake, and one frame lets Start run before the handler
            // is added and Show asks for the first page.
            go.SetActive(true);
            PlayerLoop.RunFrame();
            panel.ModelSelected += (file, experience, load, placed) => _picked = file;
            panel.Show();
            return panel;
        }

        /// <summary>
        /// Inserts a Preference element straight after the opening ArrayOfPreference tag of the
        /// server's preferences file, refreshes the preference manager and runs frames until it
        /// reports a change. The bool is written as True or False, and each call adds another
        /// element at the front of the file.
        /// </summary>
        private void SetPagedListing(bool paged)
        {
            string preferences = Path.Combine(Data, "service", "clientapp", "preferences.xml");
            string text = File.ReadAllText(preferences).Replace("<ArrayOfPreference>",
                $"<ArrayOfPreference><Preference><Name>{BasePreferenceManager.USE_PAGED_MODEL_LISTING}</Name><Value>{paged}</Value></Preference>");
            File.WriteAllText(preferences, text);
            bool changed = false;
            Action onChanged = () => changed = true;
            // The handler is removed once the change is seen, so later refreshes do not keep
            // setting a closure that is no longer used.
            PreferenceManager.Instance.OnPreferencesChanged += onChanged;
            PreferenceManager.Instance.BeginRefresh();
            RunUntil(() => changed);
            PreferenceManager.Instance.OnPreferencesChanged -= onChanged;
            // Checks that the refreshed manager reads back the value that was just written.
            Assert.Equal(paged, PreferenceManager.Instance.UsePagedModelListing);
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name, typeof(RectTransform));
            // With worldPositionStays set to false, the child keeps its local layout under the
            // panel.
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        /// <summary>
        /// Returns the component so that it can be placed and passed to SceneWiring.Set in one
        /// expression.
        /// </summary>
        private static T Place<T>(T component, GameObject parent) where T : Component
        {
            component.transform.SetParent(parent.transform, false);
            return component;
        }

        private static ModelButtonViewModel Button(BaseSelectModelViewModel panel)
        {
            return SceneWiring.Get<Transform>(panel, "modelContainer").GetChild(0).GetComponent<ModelButtonViewModel>();
        }

        private static string PageText(BaseSelectModelViewModel panel)
        {
            return SceneWiring.Get<TextMeshProUGUI>(panel, "pageText").text;
        }

        /// <summary>Runs frames until the panel's page request has come back.</summary>
        private static void WaitForPage(BaseSelectModelViewModel panel)
        {
            // Waits until the listing manager has no query for this panel; the extra frame lets
            // the panel's per-frame code run once more after the query ends, before the button and
            // page text are read.
            RunUntil(() => !PagedListingManager.Instance.HasActiveQueryForRequester(panel));
            PlayerLoop.RunFrame();
        }

        private void Close()
        {
            // Order matters: the cache is dropped first, then the listing state, and the paged
            // preference last, which refreshes the preferences again.
            Managers.Remove<FileCacheManager>(Managers.Get<FileCacheManager>());
            ListingManager.Instance.ResetListingManagerState();
            SetPagedListing(false);
        }

        [Fact]
        public void L1_BrowseAndPick()
        {
            BaseSelectModelViewModel panel = OpenPanel();
            try
            {
                WaitForPage(panel);
                Assert.True(panel.UsingPagedMode);
                // Sorted by name, one a page: the cloud model, then the plate.
                Assert.Equal("Cloud assembly", Button(panel).CADFile.Name);
                Assert.Equal("1 of 2", PageText(panel));
                // On page 1 of 2 the page-down button can still be pressed.
                Assert.True(SceneWiring.Get<ButtonBehaviour>(panel, "pageDown").interactable);

                panel.PageNext();
                WaitForPage(panel);
                Assert.Equal("Plate assembly", Button(panel).CADFile.Name);
                Assert.Equal("2 of 2", PageText(panel));
                // On the last page it can no longer be pressed.
                Assert.False(SceneWiring.Get<ButtonBehaviour>(panel, "pageDown").interactable);

                // Selecting raises ModelSelected, whose handler stores the file in _picked.
                Button(panel).OnSelect();
                Assert.Equal(PlateModel, _picked.Id);

                // A listing refresh polls the read's progress each frame, also once the worker has read and closed the file.
                var listing = new ProgressStream(new MemoryStream(new byte[10]), 10);
                listing.Read(new byte[10], 0, 10);
                listing.Dispose();
                Assert.Equal(1f, listing.Progress);
            }
            finally
            {
                Close();
            }
        }

        [Fact]
        public void L1_SortAndFilterAskTheServer()
        {
            BaseSelectModelViewModel panel = OpenPanel();
            try
            {
                WaitForPage(panel);
                // The date button first sorts newest first (the cloud model, 09:30), pressed again
                // oldest first (the plate, 09:00).
                panel.OnSortDateButtonPressed();
                WaitForPage(panel);
                Assert.Equal("Cloud assembly", Button(panel).CADFile.Name);
                panel.OnSortDateButtonPressed();
                WaitForPage(panel);
                Assert.Equal("Plate assembly", Button(panel).CADFile.Name);
                Assert.Equal("1 of 2", PageText(panel));

                // The filter text goes to the server; its page holds only the matches.
                SceneWiring.Get<TMP_InputField>(panel, "filterTextInputField").text = "plate";
                // The handler is called directly after the text is set, and it sends the filter to
                // the server.
                panel.OnInputFieldValueChanged();
                WaitForPage(panel);
                Assert.Equal("Plate assembly", Button(panel).CADFile.Name);
                Assert.Equal("1 of 1", PageText(panel));
                Assert.False(SceneWiring.Get<ButtonBehaviour>(panel, "pageDown").interactable);

                SceneWiring.Get<TMP_InputField>(panel, "filterTextInputField").text = "no such model";
                panel.OnInputFieldValueChanged();
                WaitForPage(panel);
                // With no match the single button holds no file and the page text is empty rather
                // than a count.
                Assert.Null(Button(panel).CADFile);
                Assert.Equal(string.Empty, PageText(panel));
            }
            finally
            {
                Close();
            }
        }

        [Fact]
        public void L1_AModelWithAnEmptyExperienceListGetsItsTile()
        {
            // The server lists the cloud model with an empty list of experiences; its tile is set up as any other.
            string cloud = Path.Combine(Data, "service", "models", "7a9b0c1d-2e3f-4a5b-8c6d-7e8f90a1b2c3.xml");
            // Replace inserts an empty experience list before every Folder tag of the cloud
            // model's server record.
            File.WriteAllText(cloud, File.ReadAllText(cloud).Replace("<Folder>", "<ArrayOfExperience />\n  <Folder>"));
            BaseSelectModelViewModel panel = OpenPanel();
            try
            {
                WaitForPage(panel);
                Assert.Empty(Button(panel).CADFile.Experiences);
                // Both the tile image and its button remain enabled even though the model has no
                // experiences.
                Assert.True(SceneWiring.Get<Image>(Button(panel), "modelImage").enabled);
                Assert.True(SceneWiring.Get<Button>(Button(panel), "_button").interactable);
            }
            finally
            {
                Close();
            }
        }

        [Fact]
        public void L1_ARefreshedModelListShowsEachFileOnce()
        {
            // Builds the listing locally without the server: one project folder holding both
            // models.
            var project = new ProjectFolder { Id = Guid.NewGuid(), Name = "Line 1", Type = "Project" };
            var plate = new CADFile { Id = PlateModel, Name = "Plate assembly", FolderId = project.Id, Folder = project.Name };
            var cloud = new CADFile { Id = Guid.NewGuid(), Name = "Cloud assembly", FolderId = project.Id, Folder = project.Name };
            var options = new SelectableListingFilterOptions();
            options.SetProjectsListing(true);
            ListingManager listing = ListingManager.Instance;
            // The refresh manager is added and a frame is run so that it has woken up before the
            // listing is changed.
            new GameObject("ListingRefresh").AddComponent<SelectableRefreshManager>();
            PlayerLoop.RunFrame();
            try
            {
                listing.ResetListingManagerState();
                listing.SetProjects(new[] { project });
                listing.SetModelFiles(new[] { plate, cloud });
                listing.ChangeDisplayMode(BaseSelectModelViewModel.MenuType.Main, EDataViewMode.CADFiles, options);
                // In the projects view the root listing holds only the one folder; opening it
                // lists the folder's files.
                listing.OpenProjectFolder((ProjectFolder)Assert.Single(listing.GetCurrentListing(false)));
                Assert.Equal(2, listing.GetCurrentListing(false).Length);

                // The server's list again, without the cloud model: the folder holds the plate alone.
                listing.SetModelFiles(new[] { plate });
                Assert.Same(plate, Assert.Single(listing.GetCurrentListing(false)));

                // A guide list set again: the folder holds the guide once.
                var guide = new Guide { Id = Guid.NewGuid(), Name = "Fit plate", FolderId = project.Id, Folder = project.Name };
                listing.SetGuideFiles(new[] { guide });
                listing.ChangeDisplayMode(BaseSelectModelViewModel.MenuType.Main, EDataViewMode.Guides, options);
                listing.OpenProjectFolder((ProjectFolder)Assert.Single(listing.GetCurrentListing(false)));
                // The same guide list is set a second time while the folder is open, and the
                // listing must not count the guide twice.
                listing.SetGuideFiles(new[] { guide });
                Assert.Same(guide, Assert.Single(listing.GetCurrentListing(false)));
            }
            finally
            {
                // Clears everything this test set on the singleton listing manager so that none of
                // it carries into other tests.
                listing.SetGuideFiles(null);
                listing.ClearProjects();
                listing.ClearModels();
                listing.ClearData();
                listing.ResetListingManagerState();
            }
        }

        /// <summary>The scene's error panel, as far as this job reads it: the errors shown.</summary>
        private class ErrorsShown : IErrorDisplay
        {
            /// <summary>
            /// Stays null until ShowError runs; the test polls it to know that an error was shown.
            /// </summary>
            public string Title;

            public void SetCloseAction(Action onClose)
            {
            }

            /// <summary>
            /// Only the title is kept; the message and the activation flag are ignored.
            /// </summary>
            public void ShowError(string title, string message, bool forceActiveRecursively = true)
            {
                Title = title;
            }
        }

        [Fact]
        public void L1_GuidesViewNeedsALicence()
        {
            BaseSelectModelViewModel panel = OpenPanel();
            var errors = new ErrorsShown();
            // The scene's error display is swapped for the recorder and put back in the finally
            // block.
            IErrorDisplay sceneErrors = ApplicationManager.Instance.ErrorDisplay;
            ApplicationManager.Instance.SetErrorDisplay(errors);
            try
            {
                WaitForPage(panel);
                // The guides toggle asks for a guides licence; the server refuses, so the error is
                // shown and the panel stays on the models listing.
                panel.OnViewGuidesTypeToggleValueChanged(true);
                RunUntil(() => errors.Title != null);
                Assert.Equal("Guides License Check", errors.Title);
                // After the refusal the panel remains in the models view, still showing the first
                // model.
                Assert.Equal(EDataViewMode.CADFiles, panel.CurrentDataViewMode);
                Assert.Equal("Cloud assembly", Button(panel).CADFile.Name);
            }
            finally
            {
                ApplicationManager.Instance.SetErrorDisplay(sceneErrors);
                Close();
            }
        }
    }
}
