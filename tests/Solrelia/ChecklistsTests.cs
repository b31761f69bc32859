using System;
using System.IO;
using Ionic.Zip;
using Solrelia.Checklists;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using XR.External;
using XR.General;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>
    /// P9: in a session with checklists enabled, the checklists manager stays behind its licence (no
    /// session hooks); the host still starts a checklist from a template package on the server, and
    /// its edits are tracked.
    /// </summary>
    public class ChecklistsTests : XRTestServer, IDisposable
    {
        public new void Dispose()
        {
            BaseMultiUserGlobals.SetData(null, 0, default, Guid.Empty, null);
            base.Dispose();
        }

        [Fact]
        public void P9_ChecklistsBehindLicence()
        {
            // The server's preferences enable checklists; the user has joined a session as a participant.
            string preferences = Path.Combine(Data, "service", "clientapp", "preferences.xml");
            File.WriteAllText(preferences, File.ReadAllText(preferences).Replace("</ArrayOfPreference>",
                "  <Preference>\n    <Name>EnableChecklists</Name>\n    <Value>true</Value>\n  </Preference>\n</ArrayOfPreference>"));
            PreferenceManager.Instance.BeginRefresh();
            RunUntil(() => !PreferenceManager.Instance.IsProcessing);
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
            ChecklistsManager manager = CoreUIScene.Wired<ChecklistsManager>("Checklists", "_noLicensedCommentsMessage", noCommentsLicence,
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

            // Behind the check: the host picks a template on the server and starts a new checklist from it.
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
            var cache = new FileCacheManager(Path.Combine(Data, "common"));
            cache.ChangeServerCache(WebClientManager.Instance.ServerID, WebClientManager.Instance.HostName);
            Managers.Add<FileCacheManager>(cache);
            manager.ChecklistIdentifierSelected(new ChecklistIdentifier { Id = templateId, Name = "Safety walk", Description = "Daily" });
            SceneWiring.Get<QuestionDialogViewModel>(manager, "_openChecklistQDVM").Yes();
            RunUntil(() => manager.CurrentChecklist != null);
            Checklist checklist = manager.CurrentChecklist;
            Assert.Equal(2, checklist.Steps.Count);
            Assert.Equal("Step 2 / 2", checklist.Steps[1].GetStepNumberText());
            Assert.NotEqual(Guid.Empty, checklist.CheckedOutInstanceID);
            Assert.False(checklist.GetChecklistModifiedStatus());

            // A status or pin change marks the checklist modified; summary edits do not.
            checklist.Steps[1].Summary = "E-stop and reset tested";
            Assert.False(checklist.GetChecklistModifiedStatus());
            checklist.Steps[0].StepStatus = StepStatus.Green;
            Assert.True(checklist.GetChecklistModifiedStatus());

            // An instance package carries Checklist.xml, which the template package lacks.
            var loader = new LoadChecklistFile { IsInstanceLoad = true };
            Assert.False(loader.LoadFromZip(package, out string error));
            Assert.StartsWith("Failed to process the checklist data:", error);
            Assert.Null(loader.ChecklistDefinition);
        }
    }
}
