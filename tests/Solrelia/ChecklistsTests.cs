using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ionic.Zip;
using Solrelia.Checklists;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.XR;
using TMPro;
using UnityEngine;
using XR.External;
using XR.General;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>
    /// P9: in a session with checklists enabled, the checklists manager stays behind its licence (no
    /// session hooks); the host still starts a checklist from a template the server lists, pins a step
    /// on the model, its edits are tracked, and its save is listed as an instance of the template.
    /// </summary>
    public class ChecklistsTests : XRTestServer, IDisposable
    {
        public new void Dispose()
        {
            BaseMultiUserGlobals.SetData(null, 0, default, Guid.Empty, null);
            base.Dispose();
        }

        [Fact]
        public async Task P9_ChecklistsBehindLicence()
        {
            // The server's preferences enable checklists; the user has joined a session as a participant.
            EnablePreference("EnableChecklists");
            Assert.True(PreferenceManager.Instance.EnableChecklists);
            BaseMultiUserGlobals.SetData("Line 3 review", 7777, default, Guid.NewGuid(), "");
            CoreUIScene.Menu();
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            NetworkClientMain client = new GameObject("NetworkClient").AddComponent<NetworkClientMain>();
            client.enabled = false;
            client.SetPresenterState(false);

            // The licence service grants nothing: the checklists manager takes no session hooks, so it
            // neither follows the presenter role nor shows the comments-licence message.
            Assert.False(Licensing.ChecklistsLicense);
            var noCommentsLicence = new GameObject("NoLicensedComments");
            noCommentsLicence.SetActive(false);
            ChecklistsManager manager = CoreUIScene.Wired<ChecklistsManager>("Checklists", 4, "_noLicensedCommentsMessage", noCommentsLicence,
                "_settingsGreen", new StepStatusIndicatorSettings { Color = Color.green },
                "_settingsOrange", new StepStatusIndicatorSettings { Color = new Color(1f, 0.5f, 0f) },
                "_settingsRed", new StepStatusIndicatorSettings { Color = Color.red },
                "_settingsUndefined", new StepStatusIndicatorSettings { Color = Color.grey });
            bool? hostStatus = null;
            manager.HostStatusChanged += isHost => hostStatus = isHost;
            PlayerLoop.RunFrame();
            Assert.Same(manager, ChecklistsManager.Instance);
            Assert.True(manager.IsHost);
            client.SetPresenterState(true);
            Assert.Null(hostStatus);
            Assert.False(noCommentsLicence.activeSelf);

            // Behind the check: the host opens the mode on a loaded model; the manager lists the server's
            // checklist templates, and the host picks one and starts a new checklist from it.
            Guid templateId = Guid.NewGuid();
            string package = Path.Combine(Data, "service", "templates", templateId.ToString(), "Checklist.tallafen");
            Directory.CreateDirectory(Path.GetDirectoryName(package));
            using (var zip = new ZipFile())
            {
                zip.AddEntry("ChecklistTemplate.xml",
                    "<ChecklistTemplate><Name>Safety walk</Name><Summary>Before start</Summary><Description>Daily</Description>" +
                    "<Steps><Step><Summary>Guards closed</Summary><StepStatus>Undefined</StepStatus></Step>" +
                    "<Step><Summary>E-stop tested</Summary><StepStatus>Undefined</StepStatus></Step></Steps></ChecklistTemplate>");
                zip.Save(package);
            }
            CoreUIScene.Wired<ComponentManager>("Components", "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            // The layout scene's production layout manager, whose load the checklists wait on to link their steps' parts.
            CoreUIScene.Wired<ProductionLayoutManager>("ProductionLayout", 1);
            var (model, loaded) = await ViewerModel.LoadAsync();
            using (model)
            {
                manager.SetModeActiveState(true);
                var templates = SceneWiring.Get<ChecklistIdentifierSelectionPanel>(manager, "_checklistIdentifierSelectionPanel");
                ChecklistIdentifierRow template = Assert.Single(SceneWiring.Get<Transform>(templates, "_rowParent").GetComponentsInChildren<ChecklistIdentifierRow>());
                Assert.Equal("Daily", SceneWiring.Get<TextMeshProUGUI>(template, "_descriptionText").text);
                template.OnRowSelectButtonPressed();
                SceneWiring.Get<QuestionDialogViewModel>(manager, "_openChecklistQDVM").Yes();
                RunUntil(() => manager.CurrentChecklist != null);
                Checklist checklist = manager.CurrentChecklist;
                Assert.Equal(2, checklist.Steps.Count);
                Assert.Equal("Step 2 / 2", checklist.Steps[1].GetStepNumberText());
                Assert.NotEqual(Guid.Empty, checklist.CheckedOutInstanceID);

                // A status or pin change marks the checklist modified; summary edits do not. The host opens the
                // first step, and with the pin toggle on, looks at the model and pulls the trigger: the step's pin
                // stands there, which uncovers the step's status toggles.
                checklist.Steps[1].Summary = "E-stop and reset tested";
                Assert.False(checklist.GetChecklistModifiedStatus());
                var overview = SceneWiring.Get<ChecklistOverviewPanel>(manager, "_checklistOverviewPanel");
                var stepPanel = SceneWiring.Get<ChecklistStepPanel>(manager, "_checklistStepPanel");
                SceneWiring.Set(SceneWiring.Get<ChecklistStepPanelComments>(stepPanel, "_stepCommentsPanel"), "_exampleResponses", new System.Collections.Generic.List<string>());
                SceneWiring.Get<Transform>(overview, "_stepPreviewContainer").GetComponentInChildren<ChecklistStepPreviewRow>().ChecklistStepRowSelected();
                manager.SetInPinMode(true);
                CoreUIScene.LookAt(loaded.ModelContainer.gameObject);
                RootScene.Raise(BaseGestureManager.Instance, "PointerTriggerPressed");
                Assert.True(checklist.GetChecklistModifiedStatus());
                Assert.False(SceneWiring.Get<GameObject>(stepPanel, "_statusBlockingPanel").activeSelf);
                ChecklistPinManager pins = SceneWiring.Get<ChecklistPinManager>(manager, "_pinManager");
                Transform pin = Assert.Single(SceneWiring.Get<Transform>(pins, "_pinContainer").Cast<Transform>());
                Assert.True(Vector3.Distance(BaseGazeManager.Instance.Position, pin.position) < 1e-5f);
                Assert.False(pins.PlacementModeActive);

                // The new checklist takes a name of its own, which no saved instance holds yet.
                SceneWiring.Get<TMP_InputField>(overview, "_forceNewNameInputField").text = "Line 3 morning";
                overview.OnForceNewNameAcceptButtonPressed();
                Assert.False(overview.ChecklistNewNameRequired);

                // Saved on leaving it, the checklist is listed under its new name as a saved instance of the
                // template in this session.
                manager.ExitChecklist();
                SceneWiring.Get<QuestionDialogViewModel>(manager, "_saveChecklistQDVM").Yes();
                Assert.Null(manager.CurrentChecklist);
                template.OnRowSelectButtonPressed();
                SceneWiring.Get<QuestionDialogViewModel>(manager, "_openChecklistQDVM").No();
                var instances = SceneWiring.Get<ChecklistInstanceSelectionPanel>(manager, "_checklistInstanceSelectionPanel");
                ChecklistInstanceRow instance = Assert.Single(SceneWiring.Get<Transform>(instances, "_rowParent").GetComponentsInChildren<ChecklistInstanceRow>());
                Assert.Equal("Line 3 morning", SceneWiring.Get<TextMeshProUGUI>(instance, "_nameText").text);
            }
        }
    }
}
