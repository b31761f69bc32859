/*
 * Runs a scripted session against the Caldedor client: it fetches users, projects, tag lists and
 * tags, opens a project and its root workzone, then hides, shows and filters scans and models
 * while logging what the callbacks receive. Each request goes through a handler, and Main then
 * polls a static flag in State every 20 ms until the matching callback sets it, so the steps run
 * strictly one after another. The project callbacks keep the first project, the first tag list and
 * the root workzone ids, and Main reads them back to pass to later calls. Opening the project
 * walks the workzone tree into State's scan and model lists, which Main later uses to hide and
 * show nodes. The scene callback counts the mesh parts that arrive.
 */
using System;

using Caldedor.Utils;
using Caldedor.Data;
using Caldedor.Network;
using Caldedor.Viewer;
using Caldedor.Viewer.Scene;
using Caldedor.Viewer.Project;
using Caldedor.Viewer.User;

using System.Collections.Generic;
using System.Threading;

using System.Linq;
using System.Runtime.CompilerServices;
using Caldedor;


/// <summary>
/// Static state shared between the callback implementations, which write it, and Main, which reads
/// it. Every flag starts false and is set to true by exactly one callback, which is what ends the
/// matching wait loop in Main.
/// </summary>
class State
{
    /// <summary>
    /// Filled by WorkzoneVisitor.readScan in depth-first order while the project opens. Main hides
    /// every entry and later shows only element 0.
    /// </summary>
    public static List<Scan> scanList = new System.Collections.Generic.List<Scan>();

    public static List<Model> modelList = new System.Collections.Generic.List<Model>();

    /// <summary>
    /// Set by onProjectsFetched, onProjectOpened, onWorkzoneOpened, onTagListsFetched,
    /// onTagsFetched and onUsersFetched, in that order of fields. No code resets them.
    /// </summary>
    public static bool projectsFetched = false;
    public static bool projectOpened = false;
    public static bool workzoneOpened = false;
    public static bool tagListsFetched = false;
    public static bool tagsFetched = false;
    public static bool usersFetched = false;

    /// <summary>
    /// Incremented once per updateMeshPart call and never reset. The model step therefore logs a
    /// total that also includes parts received during the scan step.
    /// </summary>
    public static uint meshPartsCount = 0;
};


class Log
{
    /// <summary>
    /// Formats the message with string.Format first and then prefixes the local time in sortable
    /// "s" form and the managed thread id padded to three digits, so thread 7 prints as "[007]".
    /// Callers pass concatenated text as the format, so any brace inside a logged value is parsed
    /// as a format item.
    /// </summary>
    public static void WriteLine(string format, params object[] arg)
    {
        System.DateTime time = System.DateTime.Now;

        int threadID = Thread.CurrentThread.ManagedThreadId;
        Console.WriteLine("[{0:s}][{1:D3}] {2}", time, threadID, string.Format(format, arg));
    }
}

class WorkzoneVisitor
{
    /// <summary>
    /// Depth-first and recursive: each child that is a Workzone is fully walked before the next
    /// sibling, so scans and models in a nested workzone are stored ahead of those in later
    /// siblings. Children of any other type are skipped silently. Recursion depth equals the
    /// nesting depth of the tree.
    /// </summary>
    public static void readWorkzone(Workzone workzone)
    {
        Log.WriteLine("Workzone name: " + workzone.name);
        Log.WriteLine("Workzone id: " + workzone.id);

        foreach (var el in workzone.children)
        {
            if (el is Workzone)
            {
                readWorkzone((Workzone) el);
            } 
            else if (el is Scan)
            {
                readScan((Scan) el);
            }
            else if (el is Model)
            {
                readModel((Model) el);
            }
        }
    }

    /// <summary>
    /// Logs the scan and appends it to State.scanList. The same scan object is appended again if
    /// the tree holds it twice.
    /// </summary>
    static private void readScan(Scan scan)
    {
        Log.WriteLine("Scan name: " + scan.name);
        Log.WriteLine("Scan id: " + scan.id);
        Log.WriteLine("Scan number of mesh_parts: {0}", scan.nbMeshParts);

        // Store the scans to hide them later on
        State.scanList.Add(scan);
    }

    /// <summary>
    /// Like readScan, but also logs how many materials the model has, then appends it to
    /// State.modelList.
    /// </summary>
    static private void readModel(Model model)
    {
        Log.WriteLine("Model name: " + model.name);
        Log.WriteLine("Model id: " + model.id);
        Log.WriteLine("Model number of mesh_parts: {0}", model.nbMeshParts);
        Log.WriteLine("Model material count: {0}", model.materials.Count);

        // Store the models to update their visibility buffer later on
        State.modelList.Add(model);
    }
}

class Example
{
    /// <summary>
    /// The SceneHandler built in Main receives this instance, and its updateMeshPart and
    /// onWorkzoneOpened calls drive State.meshPartsCount and State.workzoneOpened.
    /// </summary>
    static SceneCallbacksImplementation sceneCallbacks = new SceneCallbacksImplementation();

    static void Main(string[] args)
    {
        Log.WriteLine("Start of example test!");

        // User
        ClientSession session = new ClientSession("file://test/data-test-files/caldedor-user");
        // The user handler gets the user data session. A second session, for project data,
        // replaces the variable before the scene and project handlers are built.
        UserHandler uh = new UserHandler(new UserCallbacksImplementation(), ref session);
        Log.WriteLine("Fetching users");
        uh.fetchUsers();
        // Blocks until onUsersFetched sets the flag. Every later wait loop below follows this same
        // pattern with its own flag.
        while (!State.usersFetched)
        {
            // Wait until the caldedor platform callback has been called
            Thread.Sleep(20);
        }

        // Project
        session = new ClientSession("file://test/data-test-files/caldedor-project");
        // The scene and project handlers share the same project session.
        SceneHandler sh        = new SceneHandler(sceneCallbacks, ref session);
        // Declared with the interface type, so each later read of a chosen id casts back to
        // ProjectCallbacksImplementation.
        ProjectCallbacks pCbs = new ProjectCallbacksImplementation();
        ProjectHandler ph      = new ProjectHandler(pCbs, ref session);


        /*
            Project fetching
        */
        Log.WriteLine("Fetching projects");
        ph.fetchProjects();
        while (!State.projectsFetched)
        {
            // Wait until the caldedor platform callback has been called
            Thread.Sleep(20);
        }


        /*
            Tag list fetching
        */
        Log.WriteLine("Fetching tag lists of project " + ((ProjectCallbacksImplementation) pCbs).chosenProjectId);
        // chosenProjectId is assigned in onProjectsFetched before projectsFetched is set, so it
        // already holds the first project's id once the loop above exits.
        ph.fetchTagLists(((ProjectCallbacksImplementation) pCbs).chosenProjectId);
        while (!State.tagListsFetched)
        {
            // Wait until the caldedor platform callback has been called
            Thread.Sleep(20);
        }

        /*
            Tag fetching
        */
        Log.WriteLine("Fetching tags of project " + ((ProjectCallbacksImplementation) pCbs).chosenProjectId
                      + " and tag list " + ((ProjectCallbacksImplementation) pCbs).chosenTagListId);
        // Uses the tag list id picked by onTagListsFetched, together with the same project id.
        ph.fetchTags(((ProjectCallbacksImplementation) pCbs).chosenProjectId, ((ProjectCallbacksImplementation) pCbs).chosenTagListId);
        while (!State.tagsFetched)
        {
            // Wait until the caldedor platform callback has been called
            Thread.Sleep(20);
        }


        /*
            Project opening
        */
        Log.WriteLine("Opening project " + ((ProjectCallbacksImplementation) pCbs).chosenProjectId);
        // onProjectOpened walks the returned workzone into State's scan and model lists before
        // setting projectOpened, so both lists are complete when this loop exits.
        ph.openProject(((ProjectCallbacksImplementation) pCbs).chosenProjectId);
        while (!State.projectOpened)
        {
            // Wait until the caldedor platform callback has been called
            Thread.Sleep(20);
        }

        /*
            Root workzone opening
        */
        Log.WriteLine("Opening root workzone " + ((ProjectCallbacksImplementation) pCbs).chosenWorkzoneId);
        // chosenWorkzoneId is the id of the workzone passed to onProjectOpened. The wait ends on
        // onWorkzoneOpened from the scene callbacks, not from the project callbacks.
        sh.openWorkzone(((ProjectCallbacksImplementation) pCbs).chosenProjectId, ((ProjectCallbacksImplementation) pCbs).chosenWorkzoneId);
        while (!State.workzoneOpened)
        {
            // Wait until the caldedor platform callback has been called
            Thread.Sleep(20);
        }

        Log.WriteLine("Hiding meshes");
        // Hiding every scan and model first means each later showNode leaves exactly one node
        // visible.
        foreach (Scan scan in State.scanList)
        {
            Log.WriteLine("Hiding scan " + scan.id);
            sh.hideNode(scan.id);
        }

        foreach (Model model in State.modelList)
        {
            Log.WriteLine("Hiding model " + model.id);
            sh.hideNode(model.id);
        }

        /*
            Example use to update the camera
        */
        Camera camera          = new Camera();
        // Perspective camera with a default Pose, fieldOfView wrapped in an Option holding 0.2, an
        // empty Option for viewToWorldScale, a 400 by 225 screen, and a near to far range of 1 to
        // 1000.
        camera.mode            = Camera.Mode.Perspective;
        camera.pose            = new Pose();
        camera.fieldOfView     = new Option<float>(0.2f);
        camera.viewToWorldScale= new Option<float>();
        camera.screenHeight    = 225;
        camera.screenWidth     = 400;
        camera.near            = 1.0f;
        camera.far             = 1000.0f;

        Log.WriteLine("Updating camera");
        // No flag follows this call, so only the fixed sleep below separates it from the next
        // step.
        sh.updateCamera(camera);

        // The meshParts should now be in the buffered queue of meshParts to load

        Thread.Sleep(500);

        /*
            Scan example
        */
        if (State.scanList.Count > 0)
        {
            // Only the first stored scan is shown. The Count guard skips this block when no scan
            // was found.
            Scan scan = State.scanList[0];
            Log.WriteLine("Showing scan " + scan.name);
            sh.showNode(scan.id);

            // A fixed two-second wait rather than a flag, so the count logged next is whatever
            // number of parts had arrived by then.
            Thread.Sleep(2000);

            Log.WriteLine("Mesh part count: {0}", State.meshPartsCount);

            // Example use to update the visibility buffer
            // We select 381, 388 and 390
            uint[] visibilityBuffer = {381, 388, 390};
            // Passes the three mesh part ids in the array to the scene handler.
            sh.updateVisibilityBuffer(visibilityBuffer);

            Thread.Sleep(2000);

            // Hidden again so that the model step that follows shows the model alone.
            sh.hideNode(scan.id);

            Thread.Sleep(500);
        }

        /*
            Model example
        */
        if (State.modelList.Count > 0)
        {
            // As with scans, only the first stored model is used, and only when the list is
            // non-empty.
            Model model = State.modelList[0];
            Log.WriteLine("Showing model " + model.name);
            sh.showNode(model.id);

            Thread.Sleep(2000);

            // Because the counter is cumulative, this value is the scan parts plus the model parts
            // received so far.
            Log.WriteLine("Mesh part count: {0}", State.meshPartsCount);

            sh.hideNode(model.id);
        }

        Log.WriteLine("End of example test!");
    }
}


/*
    Implementing SceneCallbacks
*/

class SceneCallbacksImplementation : SceneCallbacks
{
    /// <summary>
    /// Builds one multi-line log entry from the part's ids, LOD, vertex and index counts and
    /// primitive type. The material id is appended only when it is non-null. Every call adds one to
    /// State.meshPartsCount, whatever the part contains.
    /// </summary>
    public void updateMeshPart(MeshPart meshPart) {
        string log = "Mesh part id: " + meshPart.id + "\n"
                   + "\t\t Base part id: " + meshPart.meshId + "\n"
                   + "\t\t Color id: " + meshPart.colorId + "\n"
                   + "\t\t LOD: " + meshPart.lod + "\n"
                   + "\t\t Number of vertices: " + meshPart.vertices.Count + "\n"
                   + "\t\t Number of primitive indices: " + meshPart.primitiveIndices.Count + "\n"
                   + "\t\t Primitive type: " + meshPart.primitiveType;

        if (meshPart.materialId != null)
            log += "\n\t\t Material ID: " + meshPart.materialId;

        Log.WriteLine(log);

        State.meshPartsCount += 1;
    }

    /// <summary>
    /// Only the method name is logged. Neither argument is printed, and no State flag changes.
    /// </summary>
    public void onError(Error errorType, string errorDescription) {
        Log.WriteLine("onError");
    }

    /// <summary>
    /// Setting this flag ends Main's wait after openWorkzone.
    /// </summary>
    public void onWorkzoneOpened() {
        Log.WriteLine("onWorkzoneOpened");
        State.workzoneOpened = true;
    }
}

/*
    Implementing UserCallbacks
*/

class UserCallbacksImplementation : UserCallbacks
{
    /// <summary>
    /// Prints every user before setting the flag, so Main resumes only after all output is written.
    /// An empty list prints just the header and still sets the flag.
    /// </summary>
    public void onUsersFetched(List<User> users) {
        Log.WriteLine("Received Users");
        foreach (var u in users)
        {
            printUser(u);
        }

        State.usersFetched = true;
    }

    /// <summary>
    /// id, firstName, email and avatarUri are always printed. lastName, company and title are
    /// printed only when their Option has a value. The account ids are printed as a count followed
    /// by one line each.
    /// </summary>
    void printUser(User user) {
        Log.WriteLine("User:");
        Log.WriteLine("\t id: " + user.id);
        Log.WriteLine("\t firstName: " + user.firstName);
        if (user.lastName.hasValue) {
            Log.WriteLine("\t lastName: " + user.lastName.value);
        }
        if (user.company.hasValue) {
            Log.WriteLine("\t company: " + user.company.value);
        }
        if (user.title.hasValue) {
            Log.WriteLine("\t title: " + user.title.value);
        }
        Log.WriteLine("\t email: " + user.email);
        Log.WriteLine("\t avatarUri: " + user.avatarUri);
        Log.WriteLine("\t accountIds: {0} ID(s)", user.accountIds.Count);
        foreach (var accountId in user.accountIds) {
            Log.WriteLine("\t\t " + accountId);
        }
    }

    public void onError(Error error_type, string error_description) {
        Log.WriteLine("onError");
    }
}

/*
    Implementing ProjectCallbacks
*/

class ProjectCallbacksImplementation : ProjectCallbacks
{
    /// <summary>
    /// These stay null until onProjectsFetched, onTagListsFetched and onProjectOpened assign them,
    /// and Main reads them only after the matching flag is set.
    /// </summary>
    public string chosenProjectId;
    public string chosenTagListId;
    public string chosenWorkzoneId;

    /// <summary>
    /// Expects at least one project. On an empty list the indexer below throws
    /// ArgumentOutOfRangeException before projectsFetched is set.
    /// </summary>
    public void onProjectsFetched(List<Project> projects) {
        Log.WriteLine("onProjectsFetched");

        foreach (var p in projects)
        {
            Log.WriteLine("Project = " + p.name + ", id = " + p.id);
        }

        // Select the first project in the list
        chosenProjectId = projects[0].id;
        State.projectsFetched = true;
    }

    /// <summary>
    /// The same rule as for projects: the first tag list is chosen, and an empty list throws at the
    /// indexer before the flag is set.
    /// </summary>
    public void onTagListsFetched(List<TagList> tagLists) {
        Log.WriteLine("Received Tag Lists");

        foreach (var tagList in tagLists)
        {
            printTagList(tagList);
        }

        // Select the first tag list in the list
        chosenTagListId = tagLists[0].id;
        State.tagListsFetched = true;
    }

    /// <summary>
    /// The timestamps are joined from their numeric components with no zero padding, so
    /// single-digit months, days or time parts print as one digit. Optional fields appear only when
    /// present.
    /// </summary>
    private void printTagList(TagList tagList) {
        Log.WriteLine("Tag List:");
        Log.WriteLine("\t projectId: " + tagList.projectId);
        Log.WriteLine("\t workzoneId: " + tagList.workzoneId);
        Log.WriteLine("\t id: " + tagList.id);
        Log.WriteLine("\t createdAt: " + tagList.createdAt.year + "-" + tagList.createdAt.month + "-" + tagList.createdAt.day + "T" + tagList.createdAt.hours + ":" + tagList.createdAt.minutes + ":" + tagList.createdAt.seconds);
        Log.WriteLine("\t createdBy: " + tagList.createdBy);
        Log.WriteLine("\t updatedAt: " + tagList.updatedAt.year + "-" + tagList.updatedAt.month + "-" + tagList.updatedAt.day + "T" + tagList.updatedAt.hours + ":" + tagList.updatedAt.minutes + ":" + tagList.updatedAt.seconds);
        Log.WriteLine("\t updatedBy: " + tagList.updatedBy);
        Log.WriteLine("\t name: " + tagList.name);
        if (tagList.description.hasValue) {
            Log.WriteLine("\t description: " + tagList.description.value);
        }
        if (tagList.color.hasValue) {
            // The color is printed as its red, green and blue components in that order.
            Log.WriteLine("\t color: (" + tagList.color.value.red + "; " + tagList.color.value.green + "; " + tagList.color.value.blue + ")");
        }
        if (tagList.pending.hasValue) {
            Log.WriteLine("\t pending: " + tagList.pending.value);
        }
        if (tagList.metadataDefinitions.hasValue) {
            // Prints the count, then the id and name of each definition inside bracket lines.
            Log.WriteLine("\t metadataDefinitions: {0} metadata definition(s)", tagList.metadataDefinitions.value.Count);
            foreach (var definition in tagList.metadataDefinitions.value) {
                Log.WriteLine("\t\t [");
                Log.WriteLine("\t\t\t id: " + definition.id);
                Log.WriteLine("\t\t\t name: " + definition.name);
                Log.WriteLine("\t\t ]");
            }
        }
    }

    /// <summary>
    /// Prints every tag and then sets tagsFetched, which releases Main to open the project.
    /// </summary>
    public void onTagsFetched(List<Tag> tags) {
        Log.WriteLine("Received Tags");
        foreach (var tag in tags)
        {
            printTag(tag);
        }

        State.tagsFetched = true;
    }

    /// <summary>
    /// Prints the required fields first and then each optional field only when its Option has a
    /// value, nesting lists and camera state with deeper tab indentation.
    /// </summary>
    private void printTag(Tag tag) {
        Log.WriteLine("Tag:");
        Log.WriteLine("\t id: " + tag.id);
        Log.WriteLine("\t tagListId: " + tag.tagListId);
        Log.WriteLine("\t createdAt: " + tag.createdAt.year + "-" + tag.createdAt.month + "-" + tag.createdAt.day + "T" + tag.createdAt.hours + ":" + tag.createdAt.minutes + ":" + tag.createdAt.seconds);
        Log.WriteLine("\t createdBy: " + tag.createdBy);
        Log.WriteLine("\t updatedAt: " + tag.updatedAt.year + "-" + tag.updatedAt.month + "-" + tag.updatedAt.day + "T" + tag.updatedAt.hours + ":" + tag.updatedAt.minutes + ":" + tag.updatedAt.seconds);
        Log.WriteLine("\t updatedBy: " + tag.updatedBy);
        Log.WriteLine("\t dataId: " + tag.dataId);
        if (tag.subId.hasValue) {
            Log.WriteLine("\t subId: " + tag.subId.value);
        }
        if (tag.name.hasValue) {
            Log.WriteLine("\t name: " + tag.name.value);
        }
        if (tag.boundingBox.hasValue) {
            // Format items 0 to 2 take the minimum x, y and z and items 3 to 5 the maximum, in
            // that order.
            Log.WriteLine("\t boundingBox: min = ({0} {1} {2}), max = ({3} {4} {5})",
                          tag.boundingBox.value.xMin,
                          tag.boundingBox.value.yMin,
                          tag.boundingBox.value.zMin,
                          tag.boundingBox.value.xMax,
                          tag.boundingBox.value.yMax,
                          tag.boundingBox.value.zMax);
        }
        if (tag.orientedBoundingBox.hasValue) {
            // Nine format items: the center, then the rotation, then the scale, each given as x, y
            // and z.
            Log.WriteLine("\t orientedBoundingBox: center = ({0} {1} {2}), rotation = ({3} {4} {5}), scale = ({6} {7} {8})",
                          tag.orientedBoundingBox.value.center.x,
                          tag.orientedBoundingBox.value.center.y,
                          tag.orientedBoundingBox.value.center.z,
                          tag.orientedBoundingBox.value.rotation.x,
                          tag.orientedBoundingBox.value.rotation.y,
                          tag.orientedBoundingBox.value.rotation.z,
                          tag.orientedBoundingBox.value.scale.x,
                          tag.orientedBoundingBox.value.scale.y,
                          tag.orientedBoundingBox.value.scale.z);
        }
        if (tag.model.hasValue) {
            // The model is a list of axis-aligned boxes, printed as a count followed by each box's
            // minimum and maximum corners.
            Log.WriteLine("\t model: {0} bounding box(es)", tag.model.value.Count);
            foreach (var b in tag.model.value) {
                Log.WriteLine("\t\t [");
                Log.WriteLine("\t\t\t min = ({0} {1} {2}), max = ({3} {4} {5})",
                              b.xMin,
                              b.yMin,
                              b.zMin,
                              b.xMax,
                              b.yMax,
                              b.zMax);
                Log.WriteLine("\t\t ]");
            }
        }
        if (tag.tagClass.hasValue) {
            Log.WriteLine("\t tagClass: " + tag.tagClass.value);
        }
        if (tag.cameraState.hasValue) {
            // The camera state holds its own optional fields, and each one is printed only when
            // set.
            var camState = tag.cameraState.value;
            Log.WriteLine("\t cameraState:");
            if (camState.position.hasValue) {
                Log.WriteLine("\t\t position: (" + camState.position.value.x + "; " + camState.position.value.y + "; " + camState.position.value.z + ")");
            }
            if (camState.target.hasValue) {
                Log.WriteLine("\t\t target: (" + camState.target.value.x + "; " + camState.target.value.y + "; " + camState.target.value.z + ")");
            }
            if (camState.rotation.hasValue) {
                Log.WriteLine("\t\t rotation: (" + camState.rotation.value.x + "; " + camState.rotation.value.y + "; " + camState.rotation.value.z + ")");
            }
            if (camState.viewDirection.hasValue) {
                Log.WriteLine("\t\t viewDirection: " + camState.viewDirection.value);
            }
            if (camState.rotationQuaternion.hasValue) {
                Log.WriteLine("\t\t rotationQuaternion: ("
                              + camState.rotationQuaternion.value.x + "; "
                              + camState.rotationQuaternion.value.y + ";"
                              + camState.rotationQuaternion.value.z + "; "
                              + camState.rotationQuaternion.value.w + ")");
            }
            if (camState.fov.hasValue) {
                Log.WriteLine("\t\t fov: {0}", camState.fov.value);
            }
            if (camState.overviewScale.hasValue) {
                Log.WriteLine("\t\t overviewScale: {0}", camState.overviewScale.value);
            }
            if (camState.ortho.hasValue) {
                Log.WriteLine("\t\t ortho: {0}", camState.ortho.value);
            }
            if (camState.cameraType.hasValue) {
                Log.WriteLine("\t\t cameraType: " + camState.cameraType.value);
            }
        }
        if (tag.unit.hasValue) {
            Log.WriteLine("\t unit: {0}", tag.unit.value);
        }
        if (tag.functionalSystem.hasValue) {
            Log.WriteLine("\t functionalSystem: " + tag.functionalSystem.value);
        }
        if (tag.description.hasValue) {
            Log.WriteLine("\t description: " + tag.description.value);
        }
        if (tag.url.hasValue) {
            Log.WriteLine("\t url: " + tag.url.value);
        }
        if (tag.confidence.hasValue) {
            Log.WriteLine("\t confidence: {0}", tag.confidence.value);
        }
        if (tag.scanUuids.hasValue) {
            Log.WriteLine("\t scanUuids: {0} scan(s)", tag.scanUuids.value.Count);
            foreach (var scanUuid in tag.scanUuids.value) {
                Log.WriteLine("\t\t " + scanUuid);
            }
        }
        if (tag.needsValidation.hasValue) {
            Log.WriteLine("\t needsValidation: {0}", tag.needsValidation.value);
        }
        if (tag.nature.hasValue) {
            Log.WriteLine("\t nature: " + tag.nature.value);
        }
        if (tag.customFields.hasValue) {
            // Prints the count, then each field's name and value inside bracket lines.
            Log.WriteLine("\t customFields: {0} custom field(s)", tag.customFields.value.Count);
            foreach (var customField in tag.customFields.value) {
                Log.WriteLine("\t\t [");
                Log.WriteLine("\t\t\t name: " + customField.name);
                Log.WriteLine("\t\t\t value: {0}", customField.value);
                Log.WriteLine("\t\t ]");
            }
        }
        if (tag.metadata.hasValue) {
            // Prints the count, then each entry's id and value inside bracket lines.
            Log.WriteLine("\t metadata: {0} metadata", tag.metadata.value.Count);
            foreach (var metadata in tag.metadata.value) {
                Log.WriteLine("\t\t [");
                Log.WriteLine("\t\t\t id: " + metadata.id);
                Log.WriteLine("\t\t\t value: " + metadata.value);
                Log.WriteLine("\t\t ]");
            }
        }
    }

    public void onProjectOpened(Workzone workzone) {
        Log.WriteLine("onProjectOpened");
        // Walks the tree before the id and flag are set, so State's scan and model lists are
        // filled by the time Main continues.
        WorkzoneVisitor.readWorkzone(workzone);

        // Select the root workzone
        chosenWorkzoneId = workzone.id;
        State.projectOpened = true;
    }

    /// <summary>
    /// Only the method name is logged, and no flag is set.
    /// </summary>
    public void onError(Error error_type, string error_description) {
        Log.WriteLine("onError");
    }
}
