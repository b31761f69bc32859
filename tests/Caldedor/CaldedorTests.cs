using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Caldedor.Data;
using Caldedor.Network;
using Caldedor.Utils;
using Caldedor.Viewer;
using Caldedor.Viewer.Project;
using Caldedor.Viewer.Scene;
using Caldedor.Viewer.User;
using Xunit;

namespace Tests.Caldedor
{
    /// <summary>
    /// Jobs C1–C5: the scan-platform wrapper over the SDK stand-in, on the example's file:// data
    /// (copied beside the test assembly).
    /// </summary>
    public class CaldedorTests
    {
        /// <summary>
        /// Session addresses are resolved against the working directory, which the constructor sets
        /// before each test.
        /// </summary>
        internal const string UserUrl = "file://test/data-test-files/caldedor-user";
        internal const string ProjectUrl = "file://test/data-test-files/caldedor-project";
        /// <summary>
        /// Project id shared by the C3 and C4 tests.
        /// </summary>
        internal const string PlantProject = "0b7e-project-plant";

        /// <summary>
        /// xUnit builds a new instance for each test, so the working directory is reset before
        /// every test; the change is process-wide, which fits the serial test run.
        /// </summary>
        public CaldedorTests()
        {
            // The data is named relative to the working directory, as in the example.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        }

        /// <summary>
        /// Keeps the last user list handed back; it stays null when fetching fails, which
        /// C1_MissingDataReportsItsError relies on. Error descriptions are dropped and only the
        /// kind is recorded.
        /// </summary>
        private class Users : UserCallbacks
        {
            public List<User> users;
            public List<Error> errors = new List<Error>();
            public void onUsersFetched(List<User> users) { this.users = users; }
            public void onError(Error error_type, string error_description) { errors.Add(error_type); }
        }

        /// <summary>
        /// Each result field stays null until its callback fires, and a later callback of the same
        /// kind overwrites the earlier result.
        /// </summary>
        private class Projects : ProjectCallbacks
        {
            public List<Project> projects;
            public Workzone workzone;
            public List<TagList> tagLists;
            public List<Tag> tags;
            public List<Error> errors = new List<Error>();
            public void onProjectsFetched(List<Project> projects) { this.projects = projects; }
            public void onProjectOpened(Workzone workzone) { this.workzone = workzone; }
            public void onTagListsFetched(List<TagList> tag_lists) { tagLists = tag_lists; }
            public void onTagsFetched(List<Tag> tags) { this.tags = tags; }
            public void onError(Error error_type, string error_description) { errors.Add(error_type); }
        }

        /// <summary>
        /// Appends every delivered mesh part. updateMeshPart can be called from the SDK's own
        /// thread, so tests wait on parts.Count instead of reading the list at once.
        /// </summary>
        private class Scene : SceneCallbacks
        {
            public List<MeshPart> parts = new List<MeshPart>();
            public List<Error> errors = new List<Error>();
            public bool opened;
            public void updateMeshPart(MeshPart meshPart) { parts.Add(meshPart); }
            public void onError(Error errorType, string errorDescription) { errors.Add(errorType); }
            public void onWorkzoneOpened() { opened = true; }
        }

        /// <summary>
        /// Flattens a workzone tree depth-first in child order, recursing into nested workzones and
        /// casting every other child to Mesh. For a root [Pump room [north scan, pump model], scan]
        /// it yields north, pump, scan. A child that is neither a Workzone nor a Mesh throws
        /// InvalidCastException during enumeration.
        /// </summary>
        private static IEnumerable<Mesh> Meshes(Workzone workzone)
        {
            foreach (object child in workzone.children)
            {
                if (child is Workzone nested)
                    foreach (Mesh mesh in Meshes(nested))
                        yield return mesh;
                else
                    yield return (Mesh)child;
            }
        }

        [Fact]
        public void C1_ListUsers()
        {
            var session = new ClientSession(UserUrl);
            var callbacks = new Users();
            new UserHandler(callbacks, ref session).fetchUsers();

            // The results are checked right after the call returns, so fetchUsers reports
            // synchronously here. The third user has an empty account list rather than a null one.
            Assert.Equal(3, callbacks.users.Count);
            User alice = callbacks.users[0];
            Assert.Equal("Alice", alice.firstName);
            Assert.Equal("Martin", alice.lastName.value);
            Assert.Equal(new[] { "acc-1001", "acc-1002" }, alice.accountIds);
            User bruno = callbacks.users[1];
            // Absent optional fields come back as options without a value, not as empty strings.
            Assert.False(bruno.lastName.hasValue);
            Assert.False(bruno.company.hasValue);
            Assert.Empty(callbacks.users[2].accountIds);
            Assert.Empty(callbacks.errors);
        }

        [Fact]
        public void C1_MissingDataReportsItsError()
        {
            var session = new ClientSession("file://test/data-test-files/no-such-file");
            var callbacks = new Users();
            new UserHandler(callbacks, ref session).fetchUsers();

            // A missing data file yields exactly one error and no user list at all.
            Assert.Null(callbacks.users);
            Assert.Equal(new[] { Error.file_corrupted_or_missing }, callbacks.errors);
        }

        [Fact]
        public void C2_OpenProject()
        {
            var session = new ClientSession(ProjectUrl);
            var callbacks = new Projects();
            var handler = new ProjectHandler(callbacks, ref session);

            handler.fetchProjects();
            Assert.Equal(new[] { "Pump Plant", "Assembly Hall" }, callbacks.projects.Select(p => p.name));

            // The project is opened with the first fetched project's id, and the resulting tree is
            // inspected straight away.
            handler.openProject(callbacks.projects[0].id);
            Workzone root = callbacks.workzone;
            Assert.Equal("0b7e-wz-site", root.id);
            Workzone pumpRoom = Assert.IsType<Workzone>(root.children[0]);
            Assert.Equal("Pump room", pumpRoom.name);
            Scan north = Assert.IsType<Scan>(pumpRoom.children[0]);
            Model pump = Assert.IsType<Model>(pumpRoom.children[1]);
            Assert.IsType<Scan>(root.children[1]);

            Assert.Equal(3u, north.nbMeshParts);
            Assert.Equal(4096u, north.panoramicImage.height);
            Assert.Equal(1.6, north.originalPose.translation.z, 6);
            Assert.False(north.currentPose.hasValue);
            Assert.True(pump.currentPose.hasValue);
            Assert.Equal(2, pump.materials.Count);
            Assert.Equal(0.8f, pump.materials[0].diffuseColor.value.blue, 5);
            Assert.False(pump.materials[1].ambientColor.hasValue);
            Assert.False(pump.materials[1].shininess.hasValue);
        }

        [Fact]
        public void C2_UnknownProjectIsAReadingError()
        {
            var session = new ClientSession(ProjectUrl);
            var callbacks = new Projects();
            // openProject is called without fetchProjects first, and an unknown id is reported as
            // ProjectReadingError rather than NotFound.
            new ProjectHandler(callbacks, ref session).openProject("no-such-project");

            Assert.Null(callbacks.workzone);
            Assert.Equal(new[] { Error.ProjectReadingError }, callbacks.errors);
        }

        [Fact]
        public void C3_TagListsAndTags()
        {
            var session = new ClientSession(ProjectUrl);
            var callbacks = new Projects();
            var handler = new ProjectHandler(callbacks, ref session);

            handler.fetchTagLists(PlantProject);
            Assert.Equal(2, callbacks.tagLists.Count);
            TagList safety = callbacks.tagLists[0];
            Assert.Equal(230, safety.color.value.red);
            Assert.False(safety.pending.value);
            Assert.Equal("Due date", safety.metadataDefinitions.value[1].name);
            Assert.Equal(2021, safety.createdAt.year);
            Assert.Equal(7, safety.createdAt.seconds);
            TagList notes = callbacks.tagLists[1];
            Assert.False(notes.description.hasValue);
            Assert.False(notes.color.hasValue);
            Assert.False(notes.metadataDefinitions.hasValue);

            // Tags are fetched by project id and the id of the first tag list.
            handler.fetchTags(PlantProject, safety.id);
            Assert.Equal(3, callbacks.tags.Count);
            Tag valve = callbacks.tags[0];
            Assert.Equal("Inlet valve", valve.name.value);
            Assert.Equal(2, valve.model.value.Count);
            Assert.Equal(0.7071068, valve.cameraState.value.rotationQuaternion.value.w, 6);
            Assert.True(valve.needsValidation.value);
            Assert.Equal("16 bar", valve.customFields.value[1].value);
            Assert.Equal(new[] { "0b7e-scan-north", "0b7e-scan-south" }, valve.scanUuids.value);
            Tag extinguisher = callbacks.tags[1];
            Assert.Equal(45, extinguisher.cameraState.value.fov.value);
            Assert.False(extinguisher.cameraState.value.target.hasValue);
            Tag bare = callbacks.tags[2];
            Assert.False(bare.name.hasValue);
            Assert.False(bare.boundingBox.hasValue);
            Assert.False(bare.cameraState.hasValue);
            Assert.False(bare.confidence.hasValue);
            Assert.False(bare.metadata.hasValue);
        }

        [Fact]
        public void C3_EmptyTagListIsNotFound()
        {
            var session = new ClientSession(ProjectUrl);
            var callbacks = new Projects();
            var handler = new ProjectHandler(callbacks, ref session);

            // An empty tag list and a project without tag lists both report NotFound instead of an
            // empty result. The errors are recorded in call order, and neither result field is
            // set.
            handler.fetchTags(PlantProject, "5a3d-taglist-empty");
            handler.fetchTagLists("0b7e-project-hall");

            Assert.Null(callbacks.tags);
            Assert.Null(callbacks.tagLists);
            Assert.Equal(new[] { Error.NotFound, Error.NotFound }, callbacks.errors);
        }

        [Fact]
        public void C4_StreamGeometry()
        {
            var session = new ClientSession(ProjectUrl);
            var projects = new Projects();
            new ProjectHandler(projects, ref session).openProject(PlantProject);
            List<Mesh> meshes = Meshes(projects.workzone).ToList();
            var scene = new Scene();
            var handler = new SceneHandler(scene, ref session);

            // The workzone must be opened before any node is shown or hidden; C4_SceneErrors
            // checks the error that occurs otherwise.
            handler.openWorkzone(PlantProject, projects.workzone.id);
            Assert.True(scene.opened);
            // Every mesh is hidden before the camera update, so the update delivers no parts and
            // the list is still empty afterwards.
            foreach (Mesh mesh in meshes)
                handler.hideNode(mesh.id);
            handler.updateCamera(new Camera { pose = new Pose(), fieldOfView = new Option<float>(0.2f), viewToWorldScale = new Option<float>() });
            Assert.Empty(scene.parts);

            // A shown node's parts come a moment later, from the SDK's own thread.
            handler.showNode("0b7e-model-pump");
            // SpinUntil polls for up to 5000 ms and returns false on timeout, which fails the
            // assertion instead of hanging the test.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => scene.parts.Count == 2, 5000));
            Assert.Equal(new uint[] { 0, 1 }, scene.parts.Select(p => p.id));
            Assert.All(scene.parts, p => Assert.Equal("0b7e-model-pump", p.meshId));
            MeshPart outline = scene.parts[1];
            Assert.Equal(MeshPart.PrimitiveType.Line, outline.primitiveType);
            Assert.Equal(1u, outline.materialId);
            Assert.NotNull(scene.parts[0].vertices[0].normal);
            Assert.Null(scene.parts[0].vertices[0].color);

            // The list is cleared before the pump is hidden, so the next count covers only the
            // north scan's parts.
            scene.parts.Clear();
            handler.hideNode("0b7e-model-pump");
            handler.showNode("0b7e-scan-north");
            Assert.True(System.Threading.SpinWait.SpinUntil(() => scene.parts.Count == 3, 5000));
            Assert.Equal(new uint[] { 381, 382, 388 }, scene.parts.Select(p => p.colorId));
            Vertex vertex = scene.parts[0].vertices[3];
            Assert.Equal(55000, vertex.intensity.Value);
            Assert.Equal(210, vertex.color.red);
            Assert.Null(vertex.normal);

            scene.parts.Clear();
            // This is checked at once, without waiting. Only parts whose colorId is in the buffer
            // and belongs to the shown scan come back: 381 and 388 match, 382 is left out of the
            // buffer, and 390 and 501 match no part. Each part returned has lod 1.
            handler.updateVisibilityBuffer(new uint[] { 381, 388, 390, 501 });
            Assert.Equal(new uint[] { 381, 388 }, scene.parts.Select(p => p.colorId));
            Assert.All(scene.parts, p => Assert.Equal(1, p.lod));
            Assert.Empty(scene.errors);
        }

        [Fact]
        public void C4_SceneErrors()
        {
            var session = new ClientSession(ProjectUrl);
            var scene = new Scene();
            var handler = new SceneHandler(scene, ref session);

            // Showing a node before any workzone is open gives workzone_not_opened, and opening
            // the other project's workzone gives scene_file_not_found. The pump room then opens
            // without error, and the south scan is not a node of it, which gives unknown_node.
            handler.showNode("0b7e-scan-north");
            handler.openWorkzone("0b7e-project-hall", "0b7e-wz-site");
            handler.openWorkzone(PlantProject, "0b7e-wz-pumproom");
            handler.showNode("0b7e-scan-south");

            Assert.Equal(new[] { Error.workzone_not_opened, Error.scene_file_not_found, Error.unknown_node }, scene.errors);
            Assert.Empty(scene.parts);
        }

        [Fact]
        public void C5_ExampleProgram()
        {
            // Console output is captured so that the example's printed log can be searched. The
            // finally block restores the real writer even if Main throws.
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Main is non-public and static on the type Example in the assembly Example. It is
                // invoked with an empty argument array, and any exception it throws surfaces
                // wrapped in a TargetInvocationException.
                MethodInfo main = Assembly.Load("Example").GetType("Example")
                    .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
                main.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }

            string log = output.ToString();
            Assert.Contains("firstName: Bruno", log);
            Assert.Contains("Project = Assembly Hall", log);
            Assert.Contains("name: Safety checks", log);
            Assert.Contains("id: 9c41-tag-bare", log);
            Assert.Contains("Workzone name: Pump room", log);
            Assert.Contains("Mesh part count: 7", log);
            // TrimEnd drops the trailing newline, so the last printed line can be matched exactly.
            Assert.EndsWith("End of example test!", log.TrimEnd());
        }
    }
}
