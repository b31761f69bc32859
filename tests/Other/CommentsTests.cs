/*
 * Exercises the comments feature of a collaborative model-review session from end to end. Scene
 * connects, loads a two-part pump model, starts a networked server with the local user as host,
 * then wires the comments manager, view model and panel and initialises them. Each test drives the
 * panel and manager as a user would, waits with RunUntil for asynchronous uploads and refreshes,
 * and checks the result both in the interface and by reading comments back from the server through
 * ServerComments. Upload seeds another user's comment before initialisation, and PinNote places a
 * sticky note on the motor.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Comments;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using XR.CADLoad;
using XR.External;
using XR.Utility;
using XRServer;
using Xunit;
using Tests.Root;

namespace Tests.Other
{
    /// <summary>U6–U11: comments of a session, kept by the web-service stand-in.</summary>
    public class CommentsTests : OtherServerScene, IDisposable
    {
        /// <summary>
        /// Used when setting the session data and in every comment query and upload; listing
        /// headers are built from it, for example "Design review (1)" after one comment.
        /// </summary>
        private const string Session = "Design review";
        /// <summary>
        /// Root part of the model; _motor is its cube child, which the tests click to select,
        /// highlight or pin notes on.
        /// </summary>
        private GameObject _pump;
        private GameObject _motor;
        /// <summary>
        /// The host's network behaviour, compared against a second user's behaviour in the
        /// permissions test.
        /// </summary>
        private UserNetworkBehaviour _user;

        /// <summary>
        /// Walks from the runtime type up through each base type, asking only for fields declared
        /// at that level, so private fields of base classes are found as well. The first match
        /// wins, so a derived field hides a base field of the same name; if no level declares the
        /// name, MissingFieldException is thrown.
        /// </summary>
        private static object Field(object target, string name)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                System.Reflection.FieldInfo f = t.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        /// <summary>A sticky note pinned on the motor in sticky-note mode, written and accepted (uploaded).</summary>
        private StickyNoteComment PinNote(CommentsManager manager, string text)
        {
            // Points the view at the motor first, since the note is pinned where the pointer rests
            // when the motor is selected.
            CoreUIScene.LookAt(_motor);
            CommentsPanel panel = CommentsPanel.Instance;
            panel.OnRecordPageTabButtonPressed();
            // With the record page open and sticky-note mode on, the mesh-node selection below
            // creates a note instead of highlighting the part.
            panel.OnStickyNoteToggleValueChanged(true);
            ApplicationManager.Instance.OnSelectMeshNode(_motor.GetComponent<MeshNodeViewModel>());
            // Returns whichever note is found first; each test calls PinNote at most once, so only
            // one exists.
            StickyNoteComment note = UnityEngine.Object.FindObjectOfType<StickyNoteComment>();
            Assert.NotNull(note);
            ((TMP_InputField)Field(note, "_inputField")).text = text;
            note.OnAcceptButtonPressed();
            // Waits both for the manager to register the note and for the server to hold it; the
            // count of exactly one means no other note may have been placed before.
            RunUntil(() => manager.PlacedComments.Count == 1 && ServerComments().Length >= 1);
            return note;
        }

        private static SessionComment[] ServerComments()
        {
            // Runs the asynchronous query on the thread pool and blocks on its result, so tests
            // can call it inside RunUntil conditions.
            var (comments, error) = Task.Run(() => WebClientManager.Instance.GetCommentsAsync(Session, PlateModel)).Result;
            // Fails the test on any non-empty error, with the error as the message.
            Assert.True(string.IsNullOrEmpty(error), error);
            return comments;
        }

        void IDisposable.Dispose()
        {
            // Clears the assemblies that Scene registered before the base disposal runs.
            AssemblyManager.Instance.Clear();
            base.Dispose();
        }

        /// <summary>
        /// A collaborative session on the pump model: the core interface, the session's user (host, who may comment)
        /// and the comments scene's manager, panel and view model, initialised as the model viewer does.
        /// </summary>
        private CommentsManager Scene(Action beforeInitialising = null)
        {
            Connect();
            // Port 7777 and user name "Ann"; the same name is later sent as the user's data and
            // checked as a comment's author.
            BaseMultiUserGlobals.SetData(Session, 7777, new AvatarData { userName = "Ann" }, PlateModel, "");
            // The camera is tagged MainCamera and placed two units back and one up, looking toward
            // the model at the origin.
            var camera = new GameObject("FPSCamera") { tag = "MainCamera" }.AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 1f, -2f);
            Create<GazeManagerDesktop>("Gaze", "_fpsCamera", camera);
            new GameObject("MainThreadDispatcher").AddComponent<MainThreadDispatcher>();
            new GameObject("Gestures").AddComponent<GestureManagerDesktop>();
            CoreInterface();

            // The viewed model.
            var container = new GameObject("Models");
            _pump = new GameObject("Pump");
            _pump.AddComponent<MeshNodeViewModel>();
            _pump.transform.SetParent(container.transform, false);
            // A primitive cube carries a mesh and collider, so the motor is something the view can
            // look at and point to.
            _motor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _motor.name = "Motor";
            _motor.AddComponent<MeshNodeViewModel>();
            _motor.transform.SetParent(_pump.transform, false);
            // The file's id matches the model id used for every comment query, so uploads and
            // listings refer to this model.
            var file = new CADFile { Id = PlateModel, Name = "Pump", UnitScale = 0.001f };
            AssemblyManager.Instance.ManageAssembly(container, file);
            // Set through reflection on the application manager.
            typeof(ApplicationManager).GetProperty("CurrentBaseCADFile").SetValue(ApplicationManager.Instance, file);
            ApplicationManager.Instance.IsEverythingLoaded = true;

            // The session: this process is the server; the local user joins first and so hosts.
            var clientManager = Create<MultiUserClient.ClientManager>("ClientManager");
            NetworkClientMain client = Create<NetworkClientMain>("NetworkClient", "remoteUserPrefab", Prefab("RemoteUser"));
            // The client is kept disabled; its local user is set by hand below.
            client.enabled = false;
            ClientServerManager.CreateInstance(clientManager);
            new GameObject("Network").AddComponent<NetworkManager>().StartServer();
            var userObject = new GameObject("Ann");
            NetworkObject networkObject = userObject.AddComponent<NetworkObject>();
            _user = userObject.AddComponent<UserNetworkBehaviour>();
            // Owned by client id 1; the second user in the permissions test gets id 2.
            networkObject.SpawnWithOwnership(1);
            // What the client's own user behaviour does when its user spawns on its machine.
            client.SetLocalUser(_user);
            // Sends the user's name through the server RPC so the session knows the host's name.
            _user.SetUserDataServerRpc(new AvatarData { userName = "Ann" });
            var modelObject = new GameObject("Model");
            modelObject.AddComponent<NetworkObject>();
            modelObject.AddComponent<CADModelNetworkBehaviour>();
            modelObject.GetComponent<NetworkObject>().Spawn();
            // One frame lets the spawns and the RPC take effect before the comments scene is
            // built.
            PlayerLoop.RunFrame();

            // The comments scene.
            var managerObject = new GameObject("Comments");
            // Each comments object starts inactive so its serialized fields are all set before
            // Unity runs its Awake and OnEnable, which happens only when the objects are activated
            // further down.
            managerObject.SetActive(false);
            CommentsManager manager = managerObject.AddComponent<CommentsManager>();
            var vmObject = new GameObject("CommentsVM");
            vmObject.SetActive(false);
            CommentsViewModel vm = vmObject.AddComponent<CommentsViewModel>();
            RootScene.SetSerialized(vm, "commentsManager", manager);
            Fill(vm);
            var panelObject = new GameObject("CommentsPanel");
            panelObject.SetActive(false);
            panelObject.AddComponent<RectTransform>();
            CommentsPanel panel = Fill(panelObject.AddComponent<CommentsPanel>(), 3);
            RootScene.SetSerialized(manager, "_commentsPanel", panel);
            RootScene.SetSerialized(manager, "_commentsVM", vm);
            // The attachment and sticky-note prefabs are what the manager instantiates for placed
            // comments.
            RootScene.SetSerialized(manager, "_commentAttachmentPrefab", Fill(Prefab("CommentAttachment").AddComponent<CommentAttachment>(), 2, true));
            RootScene.SetSerialized(manager, "_stickyNoteCommentPrefab", Fill(Prefab("StickyNote").AddComponent<StickyNoteComment>(), 2, true));
            var indicator = new GameObject("CommentIndicator");
            indicator.SetActive(false);
            new GameObject("Indicator").transform.SetParent(indicator.transform, false);
            RootScene.SetSerialized(manager, "commentIndicator", indicator.AddComponent<CommentIndicatorViewModel>());
            // The indicator is activated before the manager is filled and activated.
            indicator.SetActive(true);
            Fill(manager, 1);
            // The panel's overlays start hidden.
            foreach (string overlay in new[] { "_commentsSettingsPanel", "_questionDialog", "_progressPanel", "_errorPanel", "_dictationPanel" })
            {
                ((Component)typeof(CommentsPanel).GetField(overlay, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(panel)).gameObject.SetActive(false);
            }
            RootScene.SetSerialized(vm, "commentsManager", manager);
            // Activation order is view model, then panel, then manager; the frame after it runs
            // their start-up.
            vmObject.SetActive(true);
            panelObject.SetActive(true);
            managerObject.SetActive(true);
            PlayerLoop.RunFrame();

            // The hook runs after that first frame but before InitialiseComments, so a comment
            // uploaded here is already on the server when the comments are first fetched.
            beforeInitialising?.Invoke();
            manager.PreparePanelInstance();
            manager.InitialiseComments();
            return manager;
        }

        /// <summary>A comment another user left earlier, sent through the application's own web client.</summary>
        private static Guid Upload(string text, string component, string placement)
        {
            // A text comment whose file data is the ASCII bytes of its text, placed at model
            // position 100,200,0 with no display offset.
            var comment = new CommentData
            {
                sessionName = Session, modelId = PlateModel, type = "TextFile", fileExtension = "txt", text = text,
                componentInstance = component, PlacementType = placement, data = System.Text.Encoding.ASCII.GetBytes(text),
                modelPosition = "100,200,0", displayOffset = "0,0,0",
            };
            var (id, error) = Task.Run(() => WebClientManager.Instance.UploadCommentAsync(comment, false)).Result;
            // Requires the error to be exactly empty; a null error fails here, unlike
            // ServerComments, which accepts null.
            Assert.Equal(string.Empty, error);
            return id;
        }

        /// <summary>
        /// Reads the listing's private header text; the listing is found even while inactive, as
        /// are the review interfaces in the tests.
        /// </summary>
        private static TextMeshProUGUI ListingHeader(CommentsPanel panel) =>
            (TextMeshProUGUI)typeof(CommentsListingInterface).GetField("_headerText", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(panel.GetComponentInChildren<CommentsListingInterface>(true));

        [Fact]
        public void U6_CommentsListAndView()
        {
            Guid id = Guid.Empty;
            // The comment is uploaded inside the hook, so it exists before the manager first loads
            // the session's comments.
            CommentsManager manager = Scene(() => id = Upload("Check the motor mount", "0:Motor:", "SelectedPart"));
            CommentsPanel panel = CommentsPanel.Instance;

            // The session's comments come back from the server, listed for the session.
            RunUntil(() => manager.IsPlaybackReady);
            manager.ShowAllComments();
            // One comment gives the header "Design review (1)".
            Assert.Equal(Session + " (1)", ListingHeader(panel).text);
            Assert.Equal(CommentsPanel.InterfaceState.CommentListing, panel.CurrentInterfaceState);

            // Viewing the comment shows its text and highlights its part.
            var (comments, _) = Task.Run(() => WebClientManager.Instance.GetCommentsAsync(Session, PlateModel)).Result;
            SessionComment comment = Assert.Single(comments);
            Assert.Equal(id, comment.Id);
            // Viewing switches the panel to ViewingComment and fills the input with the comment's
            // text.
            manager.CommentsViewModel.AcquireCommentToView(comment);
            Assert.Equal(CommentsPanel.InterfaceState.ViewingComment, panel.CurrentInterfaceState);
            Assert.Same(comment, panel.CurrentViewingComment);
            Assert.Equal("Check the motor mount", panel.CommentInputFieldText);
        }
        [Fact]
        public void U7_RecordAndUploadComment()
        {
            CommentsManager manager = Scene();
            CommentsPanel panel = CommentsPanel.Instance;
            RunUntil(() => manager.IsPlaybackReady);

            // A text comment: written on the review page, accepted, and uploaded as a multipart form with its file.
            panel.OnRecordPageTabButtonPressed();
            // Choosing a text comment opens the review page straight away.
            panel.OnCommentTextButtonPressed();
            Assert.Equal(CommentsPanel.InterfaceState.ReviewBeforeSubmission, panel.CurrentInterfaceState);
            // The text field sits two private levels down: review interface, then media display,
            // then input field.
            var input = (TMP_InputField)Field(Field(panel.GetComponentInChildren<CommentsReviewInterface>(true), "_commentsMediaDisplay"), "_commentTextInputField");
            input.text = "Loose bolt on the housing";
            panel.CommentAccepted();
            // The commenting state returns to None once the accepted comment has been uploaded.
            RunUntil(() => manager.CommentsViewModel.CurrentCommentingState == BaseCommentsViewModel.CommentingState.None);

            SessionComment comment = Assert.Single(ServerComments());
            Assert.Equal(manager.LatestCommentUploadGuid, comment.Id);
            Assert.Equal("Loose bolt on the housing", comment.Text);
            Assert.Equal("TextFile", comment.Type);
            Assert.Equal("Ann", comment.Author);
            // Nothing was selected or pinned, so the comment is stored as not linked to a part.
            Assert.Equal("NotLinked", comment.PlacementType);
            // The service keeps each comment's file in a folder named by its id; Single requires
            // exactly one file there.
            Assert.Equal("Loose bolt on the housing", File.ReadAllText(Directory.GetFiles(Path.Combine(Data, "service", "comments", comment.Id.ToString())).Single()));

            // The listing shows it once refreshed.
            panel.OnReviewPageTabButtonPressed();
            panel.GetComponentInChildren<CommentsListingInterface>(true).OnRefreshButtonPressed();
            // The refresh is asynchronous, so the header is polled until it shows the one comment.
            RunUntil(() => ListingHeader(panel).text == Session + " (1)");
        }

        [Fact]
        public void U8_PinStickyNote()
        {
            CommentsManager manager = Scene();
            CommentsPanel panel = CommentsPanel.Instance;
            RunUntil(() => manager.IsPlaybackReady);

            // In sticky-note mode, clicking the motor pins a note where the pointer rests; accepting uploads it.
            StickyNoteComment note = PinNote(manager, "Paint chipped");
            // The note's component instance is checked both on the note and on the server record.
            Assert.Equal("0:Motor:Motor:", note.ComponentInstance);
            Assert.Same(note, manager.PlacedComments.Values.Single());
            SessionComment comment = ServerComments()[0];
            Assert.Equal("StickyNote", comment.PlacementType);
            Assert.Equal("0:Motor:Motor:", comment.ComponentInstanceId);
            Assert.Equal("Paint chipped", comment.Text);
        }
        [Fact]
        public void U9_MoveEditDeleteComment()
        {
            Guid textId = Guid.Empty;
            CommentsManager manager = Scene(() => textId = Upload("Check the motor mount", "0:Motor:", "SelectedPart"));
            CommentsPanel panel = CommentsPanel.Instance;
            // The refreshes that the panel's start requested have all ended before the note is pinned, as they would before a user pins one.
            DateTime settled = DateTime.UtcNow.AddSeconds(0.5);
            RunUntil(() => manager.IsPlaybackReady && DateTime.UtcNow > settled);
            StickyNoteComment note = PinNote(manager, "Paint chipped");
            // The manager keys placed notes by their server id.
            Guid noteId = manager.PlacedComments.Keys.Single();

            // Moving it: dragged, then accepted, the new offset is stored on the server.
            note.DraggableAnnotationHandler.MoveOffset(new Vector3(0f, 0.5f, 0f), false);
            note.OnAcceptButtonPressed();
            // The stored offset is parsed back and compared with the note's offset using Unity's
            // Vector3 equality, which tolerates small rounding.
            RunUntil(() => ServerComments().Single(c => c.Id == noteId).DisplayOffset.ToVector3() == note.DraggableAnnotationHandler.Offset);

            // Editing the text comment overwrites it under the same id.
            SessionComment text = ServerComments().Single(c => c.Id == textId);
            manager.CommentsViewModel.AcquireCommentToView(text);
            var input = (TMP_InputField)Field(Field(panel.GetComponentInChildren<CommentsReviewInterface>(true), "_commentsMediaDisplay"), "_commentTextInputField");
            input.text = "Motor mount checked";
            // Accepting the edit uploads the new text under the existing id.
            panel.GetComponentInChildren<CommentsReviewInterface>(true).OnAcceptEditButtonPressed();
            RunUntil(() => ServerComments().Single(c => c.Id == textId).Text == "Motor mount checked");
            // Still two comments: the edit replaced the text comment instead of adding one.
            Assert.Equal(2, ServerComments().Length);

            // Deleting the note removes it from the server and the model.
            note.OnDeleteButtonPressed();
            // Unity's overloaded equality makes the destroyed note compare equal to null.
            RunUntil(() => note == null);
            // Only the text comment is left on the server.
            Assert.Equal(new[] { textId }, ServerComments().Select(c => c.Id));
        }

        [Fact]
        public void U10_CommentSettingsAndPermissions()
        {
            CommentsManager manager = Scene();
            CommentsPanel panel = CommentsPanel.Instance;
            RunUntil(() => manager.IsPlaybackReady);
            BasePlacedComment note = PinNote(manager, "Paint chipped");

            // Settings: the placed-comment size is kept within its limits and sticky notes can be hidden; both are remembered.
            var settings = (CommentsSettingsPanel)Field(panel, "_commentsSettingsPanel");
            panel.OnSettingsButtonPressed();
            settings.OnPlacedCommentsScaleSliderValueChanged(0.01f);
            Assert.Equal(BaseCommentsManager.MAXIMUM_PLACED_COMMENTS_SCALE, manager.PlacedCommentsScale);
            settings.OnShowStickyNoteCommentsToggleValueChanged(false);
            Assert.False(manager.ShowStickyNoteCommentsSetting);
            // The setting is stored in player preferences as the string "False".
            Assert.Equal("False", PlayerPrefs.GetString(BaseCommentsManager.SHOW_STICKY_NOTE_COMMENTS));
            // Hiding sticky notes deactivates the note already placed.
            Assert.False(note.gameObject.activeSelf);

            // Permissions: the host's choice in the dropdown becomes the session's default for the other users.
            var bobObject = new GameObject("Bob");
            bobObject.AddComponent<NetworkObject>();
            UserNetworkBehaviour bob = bobObject.AddComponent<UserNetworkBehaviour>();
            // A second user, owned by client id 2, to whom the session's default permission
            // applies.
            bobObject.GetComponent<NetworkObject>().SpawnWithOwnership(2);
            var hostSettingsObject = new GameObject("HostSettings");
            hostSettingsObject.AddComponent<HostSettings>();
            var dropdownObject = new GameObject("PermissionsDropdown");
            dropdownObject.SetActive(false);
            CommentsPermissionsDropdown dropdown = dropdownObject.AddComponent<CommentsPermissionsDropdown>();
            // The dropdown reports its choice through the host settings object.
            RootScene.SetSerialized(dropdown, "_handlerGameObject", hostSettingsObject);
            Fill(dropdown);
            dropdownObject.SetActive(true);
            // With "None" chosen, the other user may not write, while the host still may.
            dropdown.OnNoneCommentsPermissionToggleValueChanged(true);
            Assert.False(bob.CanWriteComments);
            Assert.True(_user.CanWriteComments);
            // With "Write" chosen, the other user may write but not edit.
            dropdown.OnWriteCommentsPermissionToggleValueChanged(true);
            Assert.True(bob.CanWriteComments);
            Assert.False(bob.CanEditComments);
        }

        [Fact]
        public void CommentsPermissions_RevokedWhileWritingStopsTheDraft()
        {
            CommentsManager manager = Scene();
            CommentsPanel panel = CommentsPanel.Instance;
            RunUntil(() => manager.IsPlaybackReady);
            // Both the blocking panel and the error panel are read from private fields of the
            // comments panel.
            var blocking = (GameObject)Field(panel, "_passiveUserRecordBlockingPanel");
            var error = (global::XR.General.ErrorPanelViewModel)Field(panel, "_errorPanel");
            panel.OnRecordPageTabButtonPressed();
            // A text draft is now open on the record page.
            panel.OnCommentTextButtonPressed();

            // Write permission leaves the record page open; losing it warns about the draft and blocks the page.
            NetworkClientMain.Instance.CommentsPermissionsChanged(CommentsPermissions.Write);
            Assert.False(blocking.activeSelf);
            Assert.False(error.gameObject.activeSelf);
            // Losing it shows the blocking panel over the record page and the error panel warning
            // about the draft.
            NetworkClientMain.Instance.CommentsPermissionsChanged(CommentsPermissions.None);
            Assert.True(blocking.activeSelf);
            Assert.True(error.gameObject.activeSelf);
        }

        [Fact]
        public void U11_HighlightAndSharePart()
        {
            // The seeded comment is attached to the motor, so the motor's listing shows one
            // comment.
            CommentsManager manager = Scene(() => Upload("Check the motor mount", "0:Motor:", "SelectedPart"));
            CommentsPanel panel = CommentsPanel.Instance;
            RunUntil(() => manager.IsPlaybackReady);

            // In part-select mode, clicking the motor highlights it, shares the selection with the session and lists its comments.
            panel.OnRecordPageTabButtonPressed();
            panel.OnPartSelectToggleValueChanged(true);
            // In part-select mode, selecting the motor highlights it instead of pinning a note.
            ApplicationManager.Instance.OnSelectMeshNode(_motor.GetComponent<MeshNodeViewModel>());
            Assert.True(manager.IsHighlighted);
            // The selection is shared through the model's network behaviour as the motor's
            // component id.
            Assert.Equal("0:Motor:", NetworkClientMain.Instance.ModelBehaviour.SelectedComponent);
            manager.ShowCommentsForHighlightedComponent();
            // A part's listing is headed by the part's name and its comment count.
            Assert.Equal("Motor (1)", ListingHeader(panel).text);

            // Clicking it again clears the highlight for everyone.
            panel.OnRecordPageTabButtonPressed();
            // Selecting the same part again toggles the highlight off.
            ApplicationManager.Instance.OnSelectMeshNode(_motor.GetComponent<MeshNodeViewModel>());
            Assert.False(manager.IsHighlighted);
            // The shared selection is reset to an empty string, which clears it for the other
            // users.
            Assert.Equal(string.Empty, NetworkClientMain.Instance.ModelBehaviour.SelectedComponent);
        }
    }
}
