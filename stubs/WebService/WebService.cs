// Stand-in for the application's back-end web service (the server that
// XR/src/XR/External/WebClientManager.cs talks to). It is not that server: it answers only the
// paths the client calls, in the forms the client reads, from a folder of files (see data/README.md),
// and stores what is uploaded into that folder so that later listings and downloads show it.
// Sign-in checks data/users.txt; directory sign-in and every licence endpoint always refuse.
//
// Run: dotnet run --project stubs/WebService -- <port> [dataFolder]   (listens on 127.0.0.1 only)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WebService
{
    /// <summary>A running stand-in server; disposing it stops it.</summary>
    public sealed class RunningWebService : IDisposable
    {
        private readonly WebApplication _app;

        internal RunningWebService(WebApplication app, string url)
        {
            _app = app;
            Url = url;
        }

        /// <summary>Base address, e.g. http://127.0.0.1:5080/</summary>
        public string Url { get; }

        public void WaitForShutdown() => _app.WaitForShutdown();

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)_app).Dispose();
        }
    }

    public static class WebServiceHost
    {
        private const string LICENCE_REFUSAL = "No licence is available from this server.";

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: WebService <port> [dataFolder]");
                return 2;
            }
            string dataFolder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
            using (RunningWebService service = Start(dataFolder, port))
            {
                Console.WriteLine($"Web service stand-in on {service.Url} serving {Path.GetFullPath(dataFolder)}");
                service.WaitForShutdown();
            }
            return 0;
        }

        /// <summary>Start serving dataFolder on 127.0.0.1:port (0 picks a free port, see Url).</summary>
        public static RunningWebService Start(string dataFolder, int port)
        {
            var store = new DataStore(Path.GetFullPath(dataFolder));
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = store.Root });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            WebApplication app = builder.Build();
            MapRoutes(app, store);
            app.StartAsync().GetAwaiter().GetResult();
            string url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return new RunningWebService(app, url.TrimEnd('/') + "/");
        }

        private static void MapRoutes(WebApplication app, DataStore store)
        {
            // every answer names the server, as the client may read it from any listing
            app.Use((context, next) =>
            {
                context.Response.Headers["X-Cache-ID"] = store.ServerId.ToString();
                return next(context);
            });

            // probe: any 200 with a body, and the server's identity for the client's cache folder
            app.MapPost("/", () => Bytes("Web service stand-in ready", "text/plain"));

            app.MapPost("/SignIn", async (HttpContext context) =>
            {
                IFormCollection form = await context.Request.ReadFormAsync();
                if (store.CheckUser(form["Email"], form["Password"]))
                {
                    // the client counts itself signed in while it holds a cookie
                    context.Response.Cookies.Append("session", Guid.NewGuid().ToString());
                    return Bytes("Sign in successful", "text/plain");
                }
                return Results.Text("Unknown user or wrong password", "text/plain", Encoding.UTF8, StatusCodes.Status401Unauthorized);
            });
            app.MapPost("/OidcSignIn", () => Results.Text("Directory sign-in is not available on this server", "text/plain", Encoding.UTF8, StatusCodes.Status401Unauthorized));
            // The sign-in end point takes POST only: a probe (HEAD/GET) is told so, as a server that has it does.
            app.MapMethods("/OidcSignIn", new[] { "GET", "HEAD" }, () => Results.StatusCode(StatusCodes.Status405MethodNotAllowed));

            // licences: always refused (202 is the client's "licence error")
            app.MapMethods("/License/{**rest}", new[] { "GET", "POST" }, () => Results.Text(LICENCE_REFUSAL, "text/plain", Encoding.UTF8, StatusCodes.Status202Accepted));

            // models
            app.MapGet("/models", () => Xml(store.ModelList(null, true)));
            app.MapGet("/Listing/{mode}", (string mode, HttpRequest request) => Xml(store.ModelPage(mode, request.Query)));
            app.MapGet("/LibraryComponents/Categories", (HttpRequest request) => Xml(store.Categories(request.Query)));
            app.MapGet("/models/checksum", () => Bytes(store.Checksum(store.ModelList(null, true)), "text/plain"));
            app.MapGet("/Models/{id:guid}/info", (Guid id, bool? image) => Xml(store.ModelList(id, image ?? false)));
            app.MapGet("/binarymodels", (HttpRequest request) => Bytes(store.Checksum(store.ModelList(null, true)), "text/plain"));
            app.MapGet("/binarymodels/{id:guid}", (Guid id) => store.File(Path.Combine("models", id + ".bin")));
            app.MapGet("/binarymodels/{id:guid}/{item}", (Guid id, string item) => store.File(Path.Combine("models", id.ToString(), item + ".xml")));

            // experiences
            app.MapGet("/Experiences/{id:guid}", (Guid id) => store.FirstFile(Path.Combine("experiences", id.ToString())));
            app.MapGet("/Experiences/{id:guid}/{name}", (Guid id, string name) => store.File(Path.Combine("experiences", id.ToString(), name)));
            app.MapPost("/Experiences", async (HttpRequest request) => Json(await store.SaveExperience(await request.ReadFormAsync())));

            // guides
            app.MapGet("/Guides", () => Xml(store.List("guides", "ArrayOfGuide")));
            app.MapGet("/Guides/{id:guid}", (Guid id) => store.File(Path.Combine("guides", id + ".tallafen")));
            app.MapPost("/Guides", async (HttpRequest request) => Bytes(await store.SaveGuide(await request.ReadFormAsync()), "text/plain"));

            // panoramas
            app.MapGet("/360Viewer", () => Xml(store.List("360viewer", "ArrayOf360ViewerFiles")));
            app.MapGet("/360Viewer/{id:guid}", (Guid id) => store.File(Path.Combine("360viewer", id + ".zip")));

            // other files (scans, documents, media) and their uploads
            app.MapGet("/NonProc/{id:guid}", (Guid id) => store.FirstFile(Path.Combine("nonproc", id.ToString())));
            app.MapPost("/NonProc/Upload", async (HttpRequest request) =>
            {
                IFormCollection form = await request.ReadFormAsync();
                Guid id = await store.SaveUpload("nonproc", form.Files.First());
                return Json(new { files = new[] { new { fileId = id.ToString(), name = form.Files.First().FileName } } });
            });

            // sessions, comments, anchors, checklists
            app.MapPost("/MultiUserSessions/Start", async (HttpRequest request) =>
            {
                int port = store.StartSession(await request.ReadFormAsync());
                return port < 0 ? Results.Text("The session is already running", "text/plain", Encoding.UTF8, StatusCodes.Status409Conflict) : Bytes(port.ToString(), "text/plain");
            });
            app.MapPost("/MultiUserSessions/Stop", async (HttpRequest request) =>
                store.StopSession((await request.ReadFormAsync())["name"]) ? Bytes("OK", "text/plain") : Results.Text("The session is not running", "text/plain", Encoding.UTF8, StatusCodes.Status404NotFound));
            app.MapPost("/MultiUserSessions/Save", async (HttpRequest request) =>
            {
                store.SaveSession(await request.ReadFormAsync());
                return Bytes("OK", "text/plain");
            });
            // a user joining a session: the client reads nothing from the answer
            app.MapPost("/MultiUserSessions/UserConnection", () => Bytes("OK", "text/plain"));
            // checklists: templates/<id>/<package>; an instance's entry checklists/<id>.xml, its latest save checklists/<id>/<file>
            app.MapGet("/MultiUserSessions/Templates", (HttpRequest request) => Xml(store.Templates(request.Query["DataType"])));
            app.MapGet("/MultiUserSessions/TemplateInstances", (HttpRequest request) => Xml(store.TemplateInstances(request.Query)));
            app.MapPost("/MultiUserSessions/NewTemplateInstance/{id:guid}", async (Guid id, HttpRequest request) =>
            {
                Guid instance = store.NewTemplateInstance(id, await request.ReadFormAsync());
                return instance == Guid.Empty ? Results.Text("No such template", "text/plain", Encoding.UTF8, StatusCodes.Status404NotFound) : Bytes(instance.ToString(), "text/plain");
            });
            app.MapPost("/MultiUserSessions/DeleteTemplateInstances", async (HttpRequest request) =>
                store.DeleteTemplateInstance((await request.ReadFormAsync())["Id"]) ? Bytes("OK", "text/plain") : Results.Text("No such instance", "text/plain", Encoding.UTF8, StatusCodes.Status404NotFound));
            // a comment: its file under comments/<id>/, its details (the form's fields) listed from commentlist/<id>.xml;
            // a checklist saved against an instance (TemplateInstanceId) is stored as that instance's latest save
            app.MapPost("/MultiUserSessions/Comment", async (HttpRequest request) =>
            {
                IFormCollection form = await request.ReadFormAsync();
                if (form.ContainsKey("TemplateInstanceId"))
                {
                    Guid saved = await store.SaveChecklist(form, form["TemplateInstanceId"]);
                    return saved == Guid.Empty ? Results.Text("No such instance", "text/plain", Encoding.UTF8, StatusCodes.Status404NotFound) : Bytes(saved.ToString(), "text/plain");
                }
                return Bytes((await store.SaveComment(form)).ToString(), "text/plain");
            });
            app.MapGet("/MultiUserSessions/CommentList/Session/{session}", (string session) => Xml(store.Comments(session, null, null)));
            app.MapGet("/MultiUserSessions/CommentList/Session/{session}/Model/{model:guid}", (string session, Guid model) => Xml(store.Comments(session, model, null)));
            app.MapGet("/MultiUserSessions/CommentInfo/{id:guid}", (Guid id) => Xml(store.Comments(null, null, id)));
            app.MapPut("/MultiUserSessions/Comment/{id:guid}", async (Guid id, HttpRequest request) =>
                store.UpdateComment(id, await request.ReadFormAsync()) ? Bytes("OK", "text/plain") : Results.NotFound());
            app.MapPost("/MultiUserSessions/DeleteComments", async (HttpRequest request) =>
                store.DeleteComment((await request.ReadFormAsync())["Id"]) ? Bytes("OK", "text/plain") : Results.Text("No such comment", "text/plain", Encoding.UTF8, StatusCodes.Status404NotFound));
            app.MapGet("/MultiUserSessions/Comment/{id:guid}", (Guid id) => store.FirstFile(Path.Combine("comments", id.ToString())));
            app.MapPost("/MultiUserSessions/UploadAdhocChecklist", async (HttpRequest request) =>
            {
                await store.SaveChecklist(await request.ReadFormAsync(), null);
                return Bytes("OK", "text/plain");
            });
            app.MapPost("/MultiUserSessions/Anchor/{name}", async (string name, HttpRequest request) =>
            {
                IFormFile file = (await request.ReadFormAsync()).Files.First();
                await store.Write(Path.Combine("anchors", Path.GetFileName(name)), file);
                return Bytes("OK", "text/plain");
            });
            app.MapGet("/MultiUserSessions/Anchor/{name}", (string name) => store.File(Path.Combine("anchors", Path.GetFileName(name))));
            app.MapGet("/MultiUserSessions/Templates/{id:guid}", (Guid id) => store.FirstFile(Path.Combine("templates", id.ToString())));
            app.MapGet("/MultiUserSessions/TemplateInstances/{id:guid}", (Guid id) => store.FirstFile(Path.Combine("checklists", id.ToString())));

            // client-app lists, user data, session lists: a file of the data folder named after the path
            app.MapGet("/ClientApp/{machine}/Preferences", () => store.File(Path.Combine("clientapp", "preferences.xml")));
            // every path, those with a file extension too (the default fallback pattern leaves them out)
            app.MapFallback("{**path}", (HttpContext context) =>
            {
                if (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method))
                {
                    return Results.NotFound();
                }
                string path = context.Request.Path.Value.Trim('/').ToLowerInvariant();
                IResult file = store.FindFile(path);
                if (context.Request.Query["crc_only"] == "true")
                {
                    return file == null ? Results.NotFound() : Bytes(store.Checksum(store.ReadText(path)), "text/plain");
                }
                return file ?? Results.NotFound();
            });
        }

        private static IResult Xml(XDocument document)
        {
            return Bytes(document.ToString(SaveOptions.DisableFormatting), "application/xml");
        }

        private static IResult Json(object value)
        {
            return Bytes(JsonSerializer.Serialize(value), "application/json");
        }

        /// <summary>A body with its Content-Length, which the client requires</summary>
        private static IResult Bytes(string text, string contentType)
        {
            return Results.Bytes(Encoding.UTF8.GetBytes(text), contentType + "; charset=utf-8");
        }
    }

    /// <summary>The data folder: lists are built from one XML file per entry, uploads are written beside them.</summary>
    internal sealed class DataStore
    {
        private readonly object _lock = new object();

        public DataStore(string root)
        {
            Root = root;
            Directory.CreateDirectory(root);
            string idFile = Path.Combine(root, "server-id.txt");
            if (!System.IO.File.Exists(idFile))
            {
                System.IO.File.WriteAllText(idFile, Guid.NewGuid().ToString());
            }
            ServerId = Guid.Parse(System.IO.File.ReadAllText(idFile).Trim());
        }

        public string Root { get; }
        public Guid ServerId { get; }

        /// <summary>users.txt: one "email password" per line</summary>
        public bool CheckUser(string email, string password)
        {
            string usersFile = Path.Combine(Root, "users.txt");
            if (string.IsNullOrEmpty(email) || !System.IO.File.Exists(usersFile))
            {
                return false;
            }
            return System.IO.File.ReadAllLines(usersFile)
                .Select(line => line.Trim().Split(' ', 2))
                .Any(parts => parts.Length == 2 && string.Equals(parts[0], email, StringComparison.OrdinalIgnoreCase) && parts[1] == password);
        }

        /// <summary>Models listing (ArrayOfCADFile) of every models/*.xml, or of one model</summary>
        public XDocument ModelList(Guid? id, bool withImage)
        {
            XDocument list = List("models", "ArrayOfCADFile");
            foreach (XElement model in list.Root.Elements().ToList())
            {
                if (id != null && (string)model.Element("Id") != id.ToString())
                {
                    model.Remove();
                }
                else if (!withImage)
                {
                    model.Element("Image")?.Remove();
                }
            }
            return list;
        }

        /// <summary>
        /// One page of a listing (models, or the guides or panoramas of those modes, with the Total
        /// before paging): Search in the name, FolderId, HideCommon (leaves out the common folder's
        /// entries), Category (only the components of that library), Sort (NameAsc, NameDes, DateAsc,
        /// DateDes, SizeAsc, SizeDes), Offset, Count.
        /// </summary>
        public XDocument ModelPage(string mode, IQueryCollection query)
        {
            XElement listing = (mode == "Guides" ? List("guides", "ArrayOfGuide") : mode == "Panoramics" ? List("360viewer", "ArrayOf360ViewerFiles") : ModelList(null, true)).Root;
            IEnumerable<XElement> models = listing.Elements();
            string search = query["Search"];
            if (!string.IsNullOrEmpty(search))
            {
                models = models.Where(m => ((string)m.Element("Name") ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase));
            }
            string folder = query["FolderId"];
            if (!string.IsNullOrEmpty(folder))
            {
                models = models.Where(m => string.Equals((string)m.Element("FolderId"), folder, StringComparison.OrdinalIgnoreCase));
            }
            models = WithoutCommon(models, query);
            if (query.ContainsKey("Category"))
            {
                string category = query["Category"];
                models = models.Where(m => LibraryOf(m) == category);
            }
            string sort = query["Sort"];
            Func<XElement, string> key = m => (string)m.Element("Name") ?? string.Empty;
            if (sort != null && sort.StartsWith("Date", StringComparison.Ordinal))
            {
                key = m => ((DateTime?)m.Element("ModifiedDate") ?? DateTime.MinValue).ToString("o");
            }
            else if (sort != null && sort.StartsWith("Size", StringComparison.Ordinal))
            {
                key = m => ((long?)m.Element("FileSize") ?? 0).ToString("D20");
            }
            List<XElement> sorted = (sort != null && sort.EndsWith("Des", StringComparison.Ordinal)
                ? models.OrderByDescending(key, StringComparer.OrdinalIgnoreCase)
                : models.OrderBy(key, StringComparer.OrdinalIgnoreCase)).ToList();
            int offset = int.TryParse(query["Offset"], out int o) ? Math.Max(0, o) : 0;
            int count = int.TryParse(query["Count"], out int c) ? Math.Max(0, c) : sorted.Count;
            return new XDocument(new XElement(listing.Name, new XAttribute("Total", sorted.Count), sorted.Skip(offset).Take(count)));
        }

        /// <summary>
        /// The component libraries (ArrayOfLibraryComponentCategory): each library that a model names
        /// (its ":Lib_Component" recommendation), with HideCommon and, for ContentCounts, its number of components.
        /// </summary>
        public XDocument Categories(IQueryCollection query)
        {
            bool counts = string.Equals(query["ContentCounts"], "true", StringComparison.OrdinalIgnoreCase);
            var root = new XElement("ArrayOfLibraryComponentCategory");
            foreach (IGrouping<string, string> library in WithoutCommon(ModelList(null, false).Root.Elements(), query)
                .Select(LibraryOf).Where(name => !string.IsNullOrEmpty(name)).GroupBy(name => name).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // a library has no entry of its own: its id is made from its name, the same at every call
                var category = new XElement("LibraryComponentCategory",
                    new XElement("Id", new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(library.Key)))),
                    new XElement("Name", library.Key), new XElement("ParentId", Guid.Empty));
                if (counts)
                {
                    category.Add(new XElement("ContentCount", library.Count()));
                }
                root.Add(category);
            }
            return new XDocument(root);
        }

        /// <summary>The library a model is a component of, or null</summary>
        private static string LibraryOf(XElement model)
        {
            return (string)model.Element("ArrayOfRendererRecommendation")?.Elements("RendererRecommendation")
                .FirstOrDefault(r => (string)r.Attribute("Name") == ":Lib_Component")?.Attribute("Value");
        }

        /// <summary>
        /// For HideCommon=True, the entries that are not in the common folder (the folder of
        /// userdata/folders.xml named or typed "Common") or under it.
        /// </summary>
        private IEnumerable<XElement> WithoutCommon(IEnumerable<XElement> entries, IQueryCollection query)
        {
            string foldersFile = Path.Combine(Root, "userdata", "folders.xml");
            if (!string.Equals(query["HideCommon"], "true", StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(foldersFile))
            {
                return entries;
            }
            List<XElement> folders = XDocument.Load(foldersFile).Root.Elements().ToList();
            var common = new HashSet<string>(folders.Where(f => (string)f.Element("Name") == "Common" || (string)f.Element("Type") == "Common")
                .Select(f => (string)f.Element("Id")), StringComparer.OrdinalIgnoreCase);
            bool added = true;
            while (added)
            {
                added = false;
                foreach (XElement f in folders.Where(f => common.Contains((string)f.Element("ParentId") ?? string.Empty)))
                {
                    added |= common.Add((string)f.Element("Id"));
                }
            }
            return entries.Where(e => !common.Contains((string)e.Element("FolderId") ?? string.Empty));
        }

        /// <summary>
        /// The templates of a type (ArrayOfTemplateFile): the package of each templates/&lt;id&gt;/ folder;
        /// one holding ChecklistTemplate.xml is a Checklist template, named and described by that file.
        /// Names and descriptions are HTML-encoded, as the client decodes them.
        /// </summary>
        public XDocument Templates(string dataType)
        {
            var root = new XElement("ArrayOfTemplateFile");
            string templates = Path.Combine(Root, "templates");
            foreach (string folder in Directory.Exists(templates) ? Directory.GetDirectories(templates).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>())
            {
                string package = Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                XElement template = package == null ? null : ZipEntry(package, "ChecklistTemplate.xml");
                if (!Guid.TryParse(Path.GetFileName(folder), out Guid id) || template == null || (!string.IsNullOrEmpty(dataType) && dataType != "Checklist"))
                {
                    continue;
                }
                var info = new FileInfo(package);
                root.Add(new XElement("TemplateFile", new XElement("Id", id),
                    new XElement("Name", System.Net.WebUtility.HtmlEncode((string)template.Element("Name") ?? string.Empty)),
                    new XElement("Description", System.Net.WebUtility.HtmlEncode((string)template.Element("Description") ?? string.Empty)),
                    new XElement("FileSize", info.Length), new XElement("Type", "Checklist"), new XElement("ModifiedDate", info.LastWriteTimeUtc)));
            }
            return new XDocument(root);
        }

        /// <summary>The root element of an XML entry of a zip package, or null</summary>
        private static XElement ZipEntry(string package, string entryName)
        {
            try
            {
                using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(package))
                using (Stream stream = zip.GetEntry(entryName)?.Open())
                {
                    return stream == null ? null : XDocument.Load(stream).Root;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is System.Xml.XmlException)
            {
                return null;
            }
        }

        /// <summary>
        /// The checklist instances (ArrayOfTemplateInstance of checklists/*.xml) of a DataType, a
        /// SessionName and, for HasFile=True, only those saved at least once.
        /// </summary>
        public XDocument TemplateInstances(IQueryCollection query)
        {
            XDocument list = List("checklists", "ArrayOfTemplateInstance");
            string dataType = query["DataType"];
            string session = query["SessionName"];
            bool hasFile = string.Equals(query["HasFile"], "true", StringComparison.OrdinalIgnoreCase);
            list.Root.Elements().Where(i =>
                (!string.IsNullOrEmpty(dataType) && (string)i.Element("Type") != dataType) ||
                (query.ContainsKey("SessionName") && (string)i.Element("SessionName") != session) ||
                (hasFile && !HasFiles(Path.Combine(Root, "checklists", (string)i.Element("Id"))))).Remove();
            return list;
        }

        private static bool HasFiles(string folder) => Directory.Exists(folder) && Directory.EnumerateFiles(folder).Any();

        /// <summary>
        /// Check out a new instance of a template (form: Name, Description, SessionName, as the
        /// client sends the template's listing entry): its entry checklists/&lt;id&gt;.xml, with no save yet.
        /// Guid.Empty when there is no such template.
        /// </summary>
        public Guid NewTemplateInstance(Guid templateId, IFormCollection form)
        {
            if (!Directory.Exists(Path.Combine(Root, "templates", templateId.ToString())))
            {
                return Guid.Empty;
            }
            Guid id = Guid.NewGuid();
            var entry = new XElement("TemplateInstance", new XElement("Id", id), new XElement("Name", (string)form["Name"] ?? string.Empty),
                new XElement("Type", "Checklist"), new XElement("ModifiedDate", DateTime.UtcNow), new XElement("TemplateName", (string)form["Name"] ?? string.Empty),
                new XElement("TemplateId", templateId), new XElement("SessionName", (string)form["SessionName"] ?? string.Empty), new XElement("ArrayOfComments"));
            lock (_lock)
            {
                Directory.CreateDirectory(Path.Combine(Root, "checklists", id.ToString()));
                new XDocument(entry).Save(Path.Combine(Root, "checklists", id + ".xml"));
            }
            return id;
        }

        /// <summary>
        /// Store a save of a checklist (form: SessionName URL-escaped, Author, Type, file) as the latest
        /// save of its instance, or of a new ad-hoc instance (TemplateId "Adhoc") when instanceId is null.
        /// The instance takes its name from the saved Checklist.xml and its session from the save; each save is
        /// listed under its ArrayOfComments. Returns the save's id, Guid.Empty when there is no such instance.
        /// </summary>
        public async Task<Guid> SaveChecklist(IFormCollection form, string instanceId)
        {
            Guid id = Guid.NewGuid();
            string entryFile = Path.Combine(Root, "checklists", id + ".xml");
            XElement entry = new XElement("TemplateInstance", new XElement("Id", id), new XElement("Name", string.Empty),
                new XElement("Type", (string)form["Type"] ?? "Checklist"), new XElement("ModifiedDate", DateTime.UtcNow), new XElement("TemplateName", "Adhoc"),
                new XElement("TemplateId", "Adhoc"), new XElement("SessionName", string.Empty), new XElement("ArrayOfComments"));
            if (instanceId != null)
            {
                entryFile = Path.Combine(Root, "checklists", (Guid.TryParse(instanceId, out id) ? id.ToString() : "-") + ".xml");
                if (!System.IO.File.Exists(entryFile))
                {
                    return Guid.Empty;
                }
                entry = XDocument.Load(entryFile).Root;
            }
            IFormFile file = form.Files.FirstOrDefault();
            string folder = Path.Combine(Root, "checklists", id.ToString());
            if (file != null)
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                string relativePath = Path.Combine("checklists", id.ToString(), Path.GetFileName(file.FileName));
                await Write(relativePath, file);
                string name = (string)ZipEntry(Path.Combine(Root, relativePath), "Checklist.xml")?.Element("Name");
                if (name != null)
                {
                    SetElement(entry, "Name", System.Net.WebUtility.HtmlEncode(name));
                }
            }
            Guid saveId = Guid.NewGuid();
            DateTime now = DateTime.UtcNow;
            SetElement(entry, "SessionName", Uri.UnescapeDataString((string)form["SessionName"] ?? string.Empty));
            SetElement(entry, "ModifiedDate", System.Xml.XmlConvert.ToString(now, System.Xml.XmlDateTimeSerializationMode.Utc));
            entry.Element("ArrayOfComments").Add(new XElement("Comments", new XAttribute("Id", saveId), new XAttribute("Name", file?.FileName ?? string.Empty),
                new XAttribute("CreatedDate", now), new XAttribute("Type", (string)form["Type"] ?? string.Empty), new XAttribute("Size", file?.Length ?? 0)));
            lock (_lock)
            {
                Directory.CreateDirectory(folder);
                new XDocument(entry).Save(entryFile);
            }
            return saveId;
        }

        public bool DeleteTemplateInstance(string id) => DeleteEntry("checklists", "checklists", id);

        /// <summary>
        /// Starts a session: it is listed as running (multiusersessions/getrunning.xml) on the next port
        /// from 7777. A name that is already running gives -1 (the client is told to join it instead).
        /// </summary>
        public int StartSession(IFormCollection form)
        {
            lock (_lock)
            {
                XDocument running = Sessions("getrunning.xml");
                List<XElement> sessions = running.Root.Elements("SessionData").ToList();
                if (sessions.Any(s => (string)s.Element("name") == form["name"]))
                {
                    return -1;
                }
                int port = sessions.Select(s => (int?)s.Element("port") ?? 0).DefaultIfEmpty(7776).Max() + 1;
                running.Root.Add(new XElement("SessionData", new XElement("name", (string)form["name"]), new XElement("creator", (string)form["creator"]), new XElement("port", port)));
                SaveSessions(running, "getrunning.xml");
                return port;
            }
        }

        /// <summary>Stops a session: it leaves the running list. False when no session of that name is running.</summary>
        public bool StopSession(string name)
        {
            lock (_lock)
            {
                XDocument running = Sessions("getrunning.xml");
                List<XElement> stopped = running.Root.Elements("SessionData").Where(s => (string)s.Element("name") == name).ToList();
                stopped.Remove();
                SaveSessions(running, "getrunning.xml");
                return stopped.Count > 0;
            }
        }

        /// <summary>
        /// Saves a session (SessionName, ModelId, ExperienceName) into the saved list (multiusersessions/getprevious.xml),
        /// replacing an earlier save of that name; its creator is the running session's. Text fields are HTML-encoded, as the client decodes them.
        /// </summary>
        public void SaveSession(IFormCollection form)
        {
            string name = form["SessionName"];
            lock (_lock)
            {
                string creator = (string)Sessions("getrunning.xml").Root.Elements("SessionData").FirstOrDefault(s => (string)s.Element("name") == name)?.Element("creator");
                XDocument saved = Sessions("getprevious.xml");
                saved.Root.Elements("SessionData").Where(s => System.Net.WebUtility.HtmlDecode((string)s.Element("name")) == name).Remove();
                saved.Root.Add(new XElement("SessionData", new XElement("name", System.Net.WebUtility.HtmlEncode(name)),
                    new XElement("creator", System.Net.WebUtility.HtmlEncode(creator ?? string.Empty)),
                    new XElement("savedModelId", (string)form["ModelId"]), new XElement("savedExperienceName", System.Net.WebUtility.HtmlEncode((string)form["ExperienceName"] ?? string.Empty))));
                SaveSessions(saved, "getprevious.xml");
            }
        }

        /// <summary>A session list of multiusersessions/ (ArrayOfSessionData), empty when there is none</summary>
        private XDocument Sessions(string file)
        {
            string path = Path.Combine(Root, "multiusersessions", file);
            return System.IO.File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("ArrayOfSessionData"));
        }

        private void SaveSessions(XDocument sessions, string file)
        {
            Directory.CreateDirectory(Path.Combine(Root, "multiusersessions"));
            sessions.Save(Path.Combine(Root, "multiusersessions", file));
        }

        /// <summary>A root element holding the root elements of every XML file in the folder</summary>
        public XDocument List(string folder, string rootName)
        {
            var root = new XElement(rootName);
            string path = Path.Combine(Root, folder);
            if (Directory.Exists(path))
            {
                lock (_lock)
                {
                    foreach (string file in Directory.GetFiles(path, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        root.Add(XDocument.Load(file).Root);
                    }
                }
            }
            return new XDocument(root);
        }

        public string Checksum(XDocument document) => Checksum(document.ToString(SaveOptions.DisableFormatting));

        public string Checksum(string text)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(text ?? string.Empty))
            {
                hash = (hash ^ b) * 16777619;
            }
            return hash.ToString("X8");
        }

        /// <summary>A file of the data folder with its length, or 404</summary>
        public IResult File(string relativePath)
        {
            string path = Path.Combine(Root, relativePath);
            return System.IO.File.Exists(path) ? Results.File(path, ContentType(path)) : Results.NotFound();
        }

        /// <summary>The only (first) file of a folder: uploads keep their own file name</summary>
        public IResult FirstFile(string relativeFolder)
        {
            string folder = Path.Combine(Root, relativeFolder);
            string file = Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault() : null;
            return file == null ? Results.NotFound() : Results.File(file, ContentType(file));
        }

        /// <summary>The file named after a request path, as given or with .xml or .txt</summary>
        public IResult FindFile(string path)
        {
            string found = Candidates(path).FirstOrDefault(System.IO.File.Exists);
            return found == null ? null : Results.File(found, ContentType(found));
        }

        public string ReadText(string path)
        {
            string found = Candidates(path).FirstOrDefault(System.IO.File.Exists);
            return found == null ? null : System.IO.File.ReadAllText(found);
        }

        private IEnumerable<string> Candidates(string path)
        {
            string full = Path.GetFullPath(Path.Combine(Root, path));
            if (!full.StartsWith(Root, StringComparison.Ordinal))
            {
                yield break;
            }
            yield return full;
            yield return full + ".xml";
            yield return full + ".txt";
        }

        /// <summary>Store an upload as folder/&lt;new id&gt;/&lt;its file name&gt;</summary>
        public async Task<Guid> SaveUpload(string folder, IFormFile file)
        {
            Guid id = Guid.NewGuid();
            Directory.CreateDirectory(Path.Combine(Root, folder, id.ToString()));
            if (file != null)
            {
                await Write(Path.Combine(folder, id.ToString(), Path.GetFileName(file.FileName)), file);
            }
            return id;
        }

        private static readonly string[] CommentFields =
            { "SessionName", "ModelId", "Author", "ComponentInstanceId", "UserPosition", "UserRotation", "ModelPosition", "DisplayOffset", "ExperienceName", "PlacementType" };

        /// <summary>
        /// Store a comment's file and details; an overwrite (Overwrite, Id) keeps the id and creation date.
        /// The text is kept HTML-encoded, as the client decodes it.
        /// </summary>
        public async Task<Guid> SaveComment(IFormCollection form)
        {
            bool overwrite = string.Equals(form["Overwrite"], "True", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(form["Id"], out _);
            Guid id = overwrite ? Guid.Parse(form["Id"]) : Guid.NewGuid();
            string details = Path.Combine(Root, "commentlist", id + ".xml");
            DateTime created = overwrite && System.IO.File.Exists(details) ? (DateTime)XDocument.Load(details).Root.Element("CreatedDate") : DateTime.UtcNow;
            IFormFile file = form.Files.FirstOrDefault();
            if (file != null)
            {
                string folder = Path.Combine(Root, "comments", id.ToString());
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                await Write(Path.Combine("comments", id.ToString(), Path.GetFileName(file.FileName)), file);
            }
            var comment = new XElement("SessionComment", new XElement("Id", id));
            foreach (string field in CommentFields)
            {
                comment.Add(new XElement(field, (string)form[field] ?? string.Empty));
            }
            comment.Add(new XElement("Type", (string)form["CommentType"] ?? string.Empty),
                new XElement("FileExtension", file == null ? string.Empty : Path.GetExtension(file.FileName).TrimStart('.')),
                new XElement("Text", System.Net.WebUtility.HtmlEncode((string)form["CommentText"] ?? string.Empty)),
                new XElement("CreatedDate", created));
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(details));
                new XDocument(comment).Save(details);
            }
            return id;
        }

        /// <summary>The comments of a session (and model), or the one comment of an id</summary>
        public XDocument Comments(string session, Guid? model, Guid? id)
        {
            XDocument list = List("commentlist", "ArrayOfSessionComment");
            list.Root.Elements().Where(c =>
                (session != null && (string)c.Element("SessionName") != session) ||
                (model != null && (string)c.Element("ModelId") != model.ToString()) ||
                (id != null && (string)c.Element("Id") != id.ToString())).Remove();
            return list;
        }

        /// <summary>A new display offset or text for a stored comment</summary>
        public bool UpdateComment(Guid id, IFormCollection form)
        {
            string details = Path.Combine(Root, "commentlist", id + ".xml");
            lock (_lock)
            {
                if (!System.IO.File.Exists(details))
                {
                    return false;
                }
                XDocument comment = XDocument.Load(details);
                if (form.ContainsKey("DisplayOffset"))
                {
                    comment.Root.SetElementValue("DisplayOffset", (string)form["DisplayOffset"]);
                }
                if (form.ContainsKey("CommentText"))
                {
                    comment.Root.SetElementValue("Text", System.Net.WebUtility.HtmlEncode(form["CommentText"]));
                }
                comment.Save(details);
            }
            return true;
        }

        public bool DeleteComment(string id) => DeleteEntry("commentlist", "comments", id);

        /// <summary>Deletes an entry's list file (listFolder/id.xml) and its files' folder (filesFolder/id); false when there is no such entry.</summary>
        private bool DeleteEntry(string listFolder, string filesFolder, string id)
        {
            if (!Guid.TryParse(id, out Guid guid))
            {
                return false;
            }
            string entryFile = Path.Combine(Root, listFolder, guid + ".xml");
            string folder = Path.Combine(Root, filesFolder, guid.ToString());
            lock (_lock)
            {
                if (!System.IO.File.Exists(entryFile))
                {
                    return false;
                }
                System.IO.File.Delete(entryFile);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            return true;
        }

        public async Task Write(string relativePath, IFormFile file)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = System.IO.File.Create(path))
            {
                await file.CopyToAsync(stream);
            }
        }

        /// <summary>
        /// Store an experience (Name, Type, Models, Overwrite, Id, file) as experiences/&lt;id&gt;/&lt;Name&gt;.tallafen,
        /// the file name the client's cache expects, and list it under each of its models; an overwrite keeps the
        /// given id or, without one, the id of the first model's experience of the same Name and Type.
        /// </summary>
        public async Task<object> SaveExperience(IFormCollection form)
        {
            IFormFile file = form.Files.First();
            bool overwrite = string.Equals(form["Overwrite"], "true", StringComparison.OrdinalIgnoreCase);
            string name = string.IsNullOrEmpty(form["Name"]) ? Path.GetFileNameWithoutExtension(file.FileName) : (string)form["Name"];
            string[] modelIds = form["Models"].SelectMany(m => m.Split(',')).Select(m => m.Trim()).ToArray();
            string given = form.ContainsKey("Id") ? (string)form["Id"] : (string)ExperienceOf(modelIds.FirstOrDefault(), name, form["Type"])?.Attribute("Id");
            Guid id = overwrite && Guid.TryParse(given, out Guid kept) ? kept : Guid.NewGuid();
            string fileName = Path.GetFileName(name + ".tallafen");

            string folder = Path.Combine("experiences", id.ToString());
            if (Directory.Exists(Path.Combine(Root, folder)))
            {
                Directory.Delete(Path.Combine(Root, folder), true);
            }
            await Write(Path.Combine(folder, fileName), file);

            string modified = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");
            lock (_lock)
            {
                foreach (string modelId in modelIds)
                {
                    string modelFile = Path.Combine(Root, "models", modelId + ".xml");
                    if (!System.IO.File.Exists(modelFile))
                    {
                        continue;
                    }
                    XDocument model = XDocument.Load(modelFile);
                    XElement experiences = model.Root.Element("ArrayOfExperience");
                    if (experiences == null)
                    {
                        experiences = new XElement("ArrayOfExperience");
                        model.Root.Add(experiences);
                    }
                    experiences.Elements("Experience").Where(e => (string)e.Attribute("Id") == id.ToString()).Remove();
                    experiences.Add(new XElement("Experience",
                        new XAttribute("Id", id), new XAttribute("Name", name), new XAttribute("Type", (string)form["Type"] ?? string.Empty),
                        new XAttribute("File", fileName), new XAttribute("FileSize", file.Length),
                        new XAttribute("ModifiedDate", modified)));
                    model.Save(modelFile);
                }
            }
            return new { files = new[] { new { id = id.ToString(), name } } };
        }

        /// <summary>A model's listed experience of a name and type, or null</summary>
        private XElement ExperienceOf(string modelId, string name, string type)
        {
            string modelFile = Path.Combine(Root, "models", modelId + ".xml");
            lock (_lock)
            {
                return System.IO.File.Exists(modelFile) ? XDocument.Load(modelFile).Root.Element("ArrayOfExperience")?.Elements("Experience")
                    .FirstOrDefault(e => (string)e.Attribute("Name") == name && (string)e.Attribute("Type") == (type ?? string.Empty)) : null;
            }
        }

        /// <summary>Store a guide (Name, Id, Overwrite, Folder, Layout, file) as guides/&lt;id&gt;.tallafen with its entry guides/&lt;id&gt;.xml</summary>
        public async Task<string> SaveGuide(IFormCollection form)
        {
            IFormFile file = form.Files.First();
            bool overwrite = string.Equals(form["Overwrite"], "true", StringComparison.OrdinalIgnoreCase);
            Guid id = overwrite && Guid.TryParse(form["Id"], out Guid given) ? given : Guid.NewGuid();
            await Write(Path.Combine("guides", id + ".tallafen"), file);

            string entryFile = Path.Combine(Root, "guides", id + ".xml");
            lock (_lock)
            {
                XElement guide = System.IO.File.Exists(entryFile) ? XDocument.Load(entryFile).Root : new XElement("Guide", new XElement("Id", id));
                SetElement(guide, "Name", form["Name"]);
                SetElement(guide, "FileSize", file.Length.ToString());
                SetElement(guide, "ModifiedDate", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"));
                if (!string.IsNullOrEmpty(form["Folder"]))
                {
                    SetElement(guide, "FolderId", form["Folder"]);
                }
                if (!string.IsNullOrEmpty(form["Layout"]))
                {
                    SetElement(guide, "ProductionLayoutId", form["Layout"]);
                }
                new XDocument(guide).Save(entryFile);
            }
            return id.ToString();
        }

        private static void SetElement(XElement parent, string name, string value)
        {
            XElement element = parent.Element(name);
            if (element == null)
            {
                parent.Add(new XElement(name, value));
            }
            else
            {
                element.Value = value;
            }
        }

        private static string ContentType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".xml": return "application/xml";
                case ".txt": return "text/plain";
                case ".png": return "image/png";
                case ".json": return "application/json";
                default: return "application/octet-stream";
            }
        }
    }
}
