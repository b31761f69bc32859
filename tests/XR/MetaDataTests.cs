using System;
using System.IO;
using System.Linq;
using Solrelia.InteractionMenu;
using Tests.Other;
using Tests.Root;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.MetaData;
using Xunit;

namespace Tests.XR
{
    /// <summary>V5: a part's metadata fetched from the server, shown in the metadata panel and filtered.</summary>
    public class MetaDataTests : OtherServerScene
    {
        /// <summary>A row prefab with its text fields and images, as the panel's prefabs hold them.</summary>
        private static T Row<T>(string name, string[] texts, params string[] images) where T : Component
        {
            GameObject prefab = Prefab(name);
            T row = prefab.AddComponent<T>();
            foreach (string field in texts)
            {
                // Each field's child object is named after the field it fills.
                RootScene.SetSerialized(row, field, Prefab(field, prefab.transform).AddComponent<TextMeshProUGUI>());
            }
            foreach (string field in images)
            {
                RootScene.SetSerialized(row, field, Prefab(field, prefab.transform).AddComponent<Image>());
            }
            return row;
        }

        /// <summary>The CoreUI scene's metadata panel with its filtering panel, initialised and registered as CoreUISceneManager does.</summary>
        internal static MetaDataPanelViewModel Panel(out Transform rows, out MetaDataFilteringPanel filtering)
        {
            CoreInterface();
            SceneWiring.Create<MenuRowMiscellaneous>("Miscellaneous").Initialise();
            filtering = Create<MetaDataFilteringPanel>("Filtering",
                "_rowParent", new GameObject("FilterRows").transform,
                "_rowCategoryPrefab", Row<FilteringRowCategory>("FilterCategory", new[] { "_dataText" }, "_toggleOnImage"),
                "_rowDataPrefab", Row<FilteringRowData>("FilterData", new[] { "_dataText" }, "_toggleOnImage", "_rowColorImage"));
            rows = new GameObject("Rows").transform;
            var panelObject = new GameObject("MetaDataPanel", typeof(RectTransform));
            // Made inactive before the component is added, so the panel's Awake waits until it is
            // first shown, after every serialized field below has been set.
            panelObject.SetActive(false);
            MetaDataPanelViewModel panel = panelObject.AddComponent<MetaDataPanelViewModel>();
            RootScene.SetSerialized(panel, "_nameText", Add<TextMeshProUGUI>("Name"));
            RootScene.SetSerialized(panel, "_noMetaDataMessage", Add<TextMeshProUGUI>("NoData"));
            RootScene.SetSerialized(panel, "_interactionMenuToggle", Add<InteractionMenuToggle>("MetaDataToggle"));
            RootScene.SetSerialized(panel, "_metaDataSearchToggle", Add<Toggle>("SearchToggle"));
            RootScene.SetSerialized(panel, "_rowParent", rows);
            RootScene.SetSerialized(panel, "_categoryPrefab", Row<CategoryPanelViewModel>("Category", new[] { "_nameText" }));
            // _nameText comes before _valueText, so an item's first TMP_Text is its name; the
            // assertions below read that one.
            RootScene.SetSerialized(panel, "_itemPrefab", Row<ItemPanelViewModel>("Item", new[] { "_nameText", "_valueText" }, "_rowColorImage"));
            RootScene.SetSerialized(panel, "_metaDataFilteringButton", Add<Button>("FilterButton"));
            RootScene.SetSerialized(panel, "_metaDataFilteringPanel", filtering);
            panel.Initialise();
            ApplicationManager.Instance.SetMetaDataPanel(panel);
            ApplicationManager.Instance.MetaDataDisplay.MinimisePanel();
            return panel;
        }

        /// <summary>The server's metadata for one part of the plate model.</summary>
        private void ServerData(string part, string xml)
        {
            // The server serves a part's data from service/models/<model id>/<part>.xml under
            // Data.
            string folder = Path.Combine(Data, "service", "models", PlateModel.ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, part + ".xml"), xml);
        }

        /// <summary>
        /// Only active components are returned, in hierarchy order, so an inactive row is never
        /// listed.
        /// </summary>
        private static string[] Shown<T>(Transform rows, Func<T, string> text) where T : Component =>
            rows.GetComponentsInChildren<T>().Select(text).ToArray();

        [Fact]
        public void V5_MetaData()
        {
            ConnectedCache();
            ServerData("Plate_1", "<Data><Category name=\"General\"><Item name=\"Material\">Steel</Item><Item name=\"Mass\">2 kg</Item></Category>"
                + "<Category name=\"Supplier\"><Item name=\"Name\">Acme</Item></Category></Data>");
            MetaDataPanelViewModel panel = Panel(out Transform rows, out MetaDataFilteringPanel filtering);
            var manager = new GameObject("MetaData").AddComponent<MetaDataManager>();

            // As the viewer does for a part picked in info mode: the panel shows while the data downloads.
            manager.ShowData("Plate_1", () => Managers.Get<FileCacheManager>().RequestItemDataAsync(PlateModel, "Plate_1"));
            TMP_Text name = SceneWiring.Get<TMP_Text>(panel, "_nameText");
            Assert.True(panel.gameObject.activeSelf);
            Assert.Equal("Downloading data...", name.text);

            // The data arrives: unnamed, so the part's name heads it; categories above their items.
            RunUntil(() => rows.GetComponentsInChildren<ItemPanelViewModel>().Length == 3);
            Assert.Equal("Plate_1", name.text);
            Assert.Equal(new[] { "General", "Supplier" }, Shown<CategoryPanelViewModel>(rows, c => c.GetComponentInChildren<TMP_Text>().text));
            Assert.Equal(new[] { "Material", "Mass", "Name" }, Shown<ItemPanelViewModel>(rows, i => i.GetComponentInChildren<TMP_Text>().text));
            // Rows are laid out in order General, Material, Mass, Supplier, Name, so child 3 is
            // the second category, after the first category's two items.
            Assert.NotNull(rows.GetChild(3).GetComponent<CategoryPanelViewModel>());

            // Filtering: the user turns "Mass" off; once done, the panel shows the rest.
            panel.OnFilteringButtonPressed();
            Transform filterRows = SceneWiring.Get<Transform>(filtering, "_rowParent");
            // Single throws unless exactly one filter row reads "Mass".
            FilteringRowData mass = filterRows.GetComponentsInChildren<FilteringRowData>().Single(r => r.GetComponentInChildren<TMP_Text>().text == "Mass");
            mass.OnRowButtonPressed();
            filtering.OnDoneButtonPressed();
            Assert.False(filtering.gameObject.activeSelf);
            Assert.Equal(new[] { "Material", "Name" }, Shown<ItemPanelViewModel>(rows, i => i.GetComponentInChildren<TMP_Text>().text));
        }

        [Fact]
        public void APartPickedBeforeTheLastOnesDataArrivesShowsItsOwn()
        {
            ConnectedCache();
            ServerData("Plate_1", "<Data><Category name=\"General\"><Item name=\"Material\">Steel</Item></Category></Data>");
            ServerData("Plate_2", "<Data><Category name=\"General\"><Item name=\"Material\">Brass</Item></Category></Data>");
            MetaDataPanelViewModel panel = Panel(out Transform rows, out _);
            var manager = new GameObject("MetaData").AddComponent<MetaDataManager>();
            var errors = new System.Collections.Generic.List<string>();
            // Exceptions in the manager's loading reach the test only through Unity's log. Those
            // whose stack runs through MetaDataManager are collected here and fail the assertion
            // below.
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Exception && stack.Contains("MetaDataManager.")) errors.Add(message + stack); };
            Application.logMessageReceived += log;
            try
            {
                // The user picks one part, then another before the first one's data has come.
                manager.ShowData("Plate_1", () => Managers.Get<FileCacheManager>().RequestItemDataAsync(PlateModel, "Plate_1"));
                manager.ShowData("Plate_2", () => Managers.Get<FileCacheManager>().RequestItemDataAsync(PlateModel, "Plate_2"));
                RunUntil(() => rows.GetComponentsInChildren<ItemPanelViewModel>().Length == 1);
                // Extra frames give the first part's late result time to land, if it ever does,
                // before the name is checked.
                PlayerLoop.RunFrames(5);
                Assert.True(errors.Count == 0, string.Join("\n----\n", errors));
                Assert.Equal("Plate_2", SceneWiring.Get<TMP_Text>(panel, "_nameText").text);
            }
            finally
            {
                // Unhooked in finally so the handler never outlives this test, even when an
                // assertion throws.
                Application.logMessageReceived -= log;
            }
        }

        [Fact]
        public void MissingDataShowsAnErrorAndAClosedPanelGetsNothing()
        {
            ConnectedCache();
            ServerData("Plate_1", "<Data name=\"Plate\"><Category name=\"General\"><Item name=\"Material\">Steel</Item></Category></Data>");
            MetaDataPanelViewModel panel = Panel(out Transform rows, out _);
            var manager = new GameObject("MetaData").AddComponent<MetaDataManager>();
            TMP_Text name = SceneWiring.Get<TMP_Text>(panel, "_nameText");

            // A part the server holds no data for: the request fails and the panel says so in place of the name.
            manager.ShowData("Cloud_1", () => Managers.Get<FileCacheManager>().RequestItemDataAsync(PlateModel, "Cloud_1"));
            RunUntil(() => name.text != "Downloading data...");
            Assert.Equal("Error: Failed to obtain data.", name.text);

            // Closed before the data arrives: the load is dropped and no rows appear.
            manager.ShowData("Plate_1", () => Managers.Get<FileCacheManager>().RequestItemDataAsync(PlateModel, "Plate_1"));
            // Closed in the same frame as the request, before any of the download can complete.
            panel.ClosePressed();
            Assert.False(panel.gameObject.activeSelf);
            PlayerLoop.RunFrames(30);
            // includeInactive counts hidden rows too, so even a row built into the closed panel
            // would fail this.
            Assert.Empty(rows.GetComponentsInChildren<ItemPanelViewModel>(true));
            // The placeholder is left in place, showing the late result never wrote to the panel.
            Assert.Equal("Downloading data...", name.text);
        }
    }
}
