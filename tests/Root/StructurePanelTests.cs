/*
 * Builds, by hand, the objects that the product structure panel depends on: a gaze camera, the
 * interaction menu with its canvas and tooltip, and the panels manager with its row prefab. It
 * then builds the panel with its two overlays. Every object is kept inactive until its serialized
 * references are set, so it wakes fully wired. The test follows the panel through initialising,
 * becoming available, being summoned, passing on the host state and being cleared, and checks
 * after each step which overlay is active.
 */
using Solrelia.Panels;
using Solrelia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests.Root
{
    /// <summary>V9: the model listing and structure panel, set up with the core interface.</summary>
    public class StructurePanelTests : RootScene
    {
        /// <summary>
        /// Each call makes a new active object that holds only a T with no fields set. It is used
        /// for the plain parts that the wired components point at.
        /// </summary>
        private static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        [Fact]
        public void V9_ProductStructurePanel()
        {
            var cameraObject = new GameObject("FPSCamera") { tag = "MainCamera" };
            // Create sets the tagged camera as _fpsCamera before the gaze manager wakes.
            Create<GazeManagerDesktop>("Gaze", "_fpsCamera", cameraObject.AddComponent<Camera>());

            // The core interface: the interaction menu and the panels manager.
            var canvas = new GameObject("MenuCanvas");
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<CanvasGroup>();
            canvas.AddComponent<CanvasScaler>();
            // The tooltip is made first because the interaction menu takes it as _modelTooltipVM,
            // and Create needs every referenced object to exist before it wakes the component.
            var tooltip = Create<TooltipViewModel>("Tooltip", "toolTipRoot", new GameObject("TooltipRoot"), "toolTipText", Add<TextMeshProUGUI>("TooltipText"));
            Create<InteractionMenuManager>("InteractionMenu",
                "_interactionMenuCanvasGO", canvas,
                "_gridContainer", Add<VerticalLayoutGroup>("Grid").transform,
                "_navigationModeHintText", Add<TextMeshProUGUI>("Hint"),
                "_modelTooltipVM", tooltip);
            PanelsManager panels = Create<PanelsManager>("Panels");
            // The panels list's row, copied for each available panel.
            GameObject rowPrefab = Resources.Load<GameObject>("Tests/PanelRow-" + System.Guid.NewGuid().ToString("N"));
            // The row sits on a loaded prefab rather than an object made through Create, so its
            // fields are set one by one with SetSerialized. Its name text is on the prefab object
            // itself.
            PanelInterfaceListRow row = rowPrefab.AddComponent<PanelInterfaceListRow>();
            SetSerialized(row, "_panelNameText", rowPrefab.AddComponent<TextMeshProUGUI>());
            SetSerialized(row, "_panelIconImage", Add<Image>("Icon"));
            SetSerialized(row, "_showHideStateButtonImage", Add<Image>("ShowHide"));
            SetSerialized(row, "_autoPositionButtonContainer", new GameObject("AutoPosition"));
            PanelsManagerInterface panelsInterface = Create<PanelsManagerInterface>("PanelsInterface",
                "_rowParent", new GameObject("Rows").transform, "_panelsParent", new GameObject("PanelsParent").transform,
                "_panelRowPrefab", row);
            // The interface is initialised before the panel is built, so PanelsParent exists when
            // the panel later links to it.
            panelsInterface.Initialise();

            // The panel with its two overlays.
            var panelObject = new GameObject("ProductStructurePanel");
            // The panel and both overlays stay inactive while they are wired to each other, which
            // happens in both directions. Nothing wakes until the panel is activated.
            panelObject.SetActive(false);
            panelObject.AddComponent<RectTransform>();
            ProductStructurePanel panel = panelObject.AddComponent<ProductStructurePanel>();
            var listingObject = new GameObject("ModelListing");
            listingObject.SetActive(false);
            ModelListingOverlay listing = listingObject.AddComponent<ModelListingOverlay>();
            SetSerialized(listing, "_productStructurePanel", panel);
            SetSerialized(listing, "_colorPickerRect", Add<RectTransform>("ListingPicker"));
            var structureObject = new GameObject("Structure");
            structureObject.SetActive(false);
            ProductStructureOverlay structure = structureObject.AddComponent<ProductStructureOverlay>();
            SetSerialized(structure, "_productStructurePanel", panel);
            SetSerialized(structure, "_nodeContainer", Add<RectTransform>("Nodes"));
            SetSerialized(structure, "_searchNodeContainer", Add<RectTransform>("SearchNodes"));
            SetSerialized(structure, "_colorPickerRect", Add<RectTransform>("StructurePicker"));
            SetSerialized(structure, "_clearSearchButton", Add<Button>("ClearSearch"));
            SetSerialized(structure, "_mainScrollRect", Add<ScrollRect>("Scroll"));
            SetSerialized(structure, "_scrollViewContentVisibilityHandler", Add<ScrollViewContentVisibilityHandler>("ScrollContent"));
            SetSerialized(panel, "_modelListingOverlay", listing);
            SetSerialized(panel, "_productStructureOverlay", structure);
            panelObject.SetActive(true);
            // The panel registers itself as Instance only when its object wakes on activation.
            Assert.Same(panel, ProductStructurePanel.Instance);

            // The core scene initialises it: linked to the panels manager, hidden, on the model listing.
            panel.Initialise();
            Assert.Same(panelsInterface.PanelsParent, panel.transform.parent);
            Assert.False(panel.IsShowing);
            // Initialise itself turns the listing overlay on and leaves the structure overlay off.
            Assert.True(listingObject.activeSelf);
            Assert.False(structureObject.activeSelf);

            // It becomes available with a model and is summoned in front.
            ApplicationManager.Instance.SetProductStructureViewAvailable(true);
            Assert.True(panel.IsAvailable);
            panel.SummonPanel();
            Assert.True(panel.IsShowing);

            // The host state reaches the overlays through the panel.
            bool? hostState = null;
            // hostState starts null, so Assert.False fails unless the event really fires with
            // false.
            panel.OnHostStateChanged += isHost => hostState = isHost;
            panel.HostStateChanged(false);
            Assert.False(hostState);

            // Clearing returns to the listing.
            panel.ClearPanel(true);
            // ClearPanel(true) puts the overlays back to the same state that Initialise left them
            // in.
            Assert.True(listingObject.activeSelf);
            Assert.False(structureObject.activeSelf);
        }
    }
}
