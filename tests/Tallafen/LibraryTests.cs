/*
 * Checks that a model listing refresh from the test server feeds the library manager, which groups
 * models tagged with a library component recommendation into library folders and reports other
 * models as scenery. Model files are written into the server's data folder first. The file cache,
 * listing singleton, refresh manager and library are then set up, and a frame is run so they
 * start. After the refresh, the test checks the library folders, the GUID lookup (including a
 * model written later) and the layout menu's library view, and resets listing state and cache in
 * finally.
 */
using System;
using System.IO;
using System.Linq;
using Tallafen.ProductionLayout;
using Tests.Root;
using Tests.XR;
using UnityEngine;
using XR.External;
using XR.General;
using XR.ModelSelect;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>P3: the layout's component library is sorted out of the server's model listing by the listing manager.</summary>
    public class LibraryTests : XRTestServer
    {
        private static readonly Guid Conveyor = new Guid("5d6e7f80-91a2-4b3c-8d4e-5f60718293a4");

        [Fact]
        public void P3_ComponentLibrary()
        {
            // Models on the server tagged as components of the "Conveyors" and "Lifts" libraries.
            foreach (var (id, name, libraryName) in new[] { (Conveyor, "Belt conveyor", "Conveyors"), (Guid.NewGuid(), "Scissor lift", "Lifts") })
            {
                // Each model is a CADFile XML named by its id; the :Lib_Component recommendation's
                // value is the library the model is sorted into, so one model lands in each of the
                // two libraries.
                File.WriteAllText(Path.Combine(Data, "service", "models", id + ".xml"),
                    "<CADFile><Id>" + id + "</Id><Name>" + name + "</Name><FileSize>532</FileSize>" +
                    "<ModifiedDate>2026-01-07T10:00:00Z</ModifiedDate><Folder>Demo project</Folder>" +
                    "<FolderId>0b7e4a52-3c1d-4f6e-8a9b-5c4d3e2f1a00</FolderId>" +
                    "<ArrayOfRendererRecommendation><RendererRecommendation Name=\":Lib_Component\" Value=\"" + libraryName + "\"/></ArrayOfRendererRecommendation></CADFile>");
            }
            FileCacheManager cache = ConnectedCache();
            try
            {
                // ListingManager is a shared singleton, so its state is cleared here and again in
                // finally.
                ListingManager.Instance.ResetListingManagerState();
                CoreUIScene.Scene(out _);
                new GameObject("ListingRefresh").AddComponent<SelectableRefreshManager>();
                LibraryManager library = new GameObject("Library").AddComponent<LibraryManager>();
                // One frame lets the new components run Awake and Start before the refresh is
                // asked for.
                PlayerLoop.RunFrame();

                // The listing refresh hands the server's models to the library, which sorts out its components.
                ListingManager.Instance.RefreshModelListingData(true);
                RunUntil(() => !SelectableRefreshManager.Instance.IsRefreshing);
                Assert.True(library.LibraryDataSet);
                ProjectFolder[] libraries = library.GetLibraryProjectFolders(false);
                // Names are sorted before comparing so the check does not depend on the order the
                // library returns its folders in.
                Assert.Equal(new[] { "Conveyors", "Lifts" }, Array.ConvertAll(libraries, l => l.Name).OrderBy(n => n));
                ProjectFolder conveyors = Array.Find(libraries, l => l.Name == "Conveyors");
                Assert.Equal(LibraryManager.FOLDER_LIBRARY_TYPE, conveyors.Type);
                // Same instance, not just equal: the folder holds the very CADFile the GUID lookup
                // returns.
                Assert.Same(library.GetCADFileFromGUID(Conveyor), Assert.Single(conveyors.GetProjectSelectables()));
                // A model outside both libraries is reported as scenery; the conveyor, being a
                // library component, is not.
                Assert.True(library.IsSceneryFile(library.GetCADFileFromGUID(new Guid("3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161"))));
                Assert.False(library.IsSceneryFile(library.GetCADFileFromGUID(Conveyor)));

                // A component the listing has not seen yet is asked of the server; one the server lacks gives nothing.
                Guid later = new Guid("6e7f8091-a2b3-4c4d-9e5f-607182930a4b");
                // Written after the refresh, so the listing has not seen it and the lookup must
                // ask the server.
                File.WriteAllText(Path.Combine(Data, "service", "models", later + ".xml"),
                    "<CADFile><Id>" + later + "</Id><Name>Roller table</Name><FileSize>532</FileSize><ModifiedDate>2026-01-08T10:00:00Z</ModifiedDate></CADFile>");
                Assert.Equal("Roller table", library.GetCADFileFromGUID(later).Name);
                Assert.Null(library.GetCADFileFromGUID(Guid.NewGuid()));

                // The layout menu's library view lists the libraries, and opening one lists only its components.
                ListingManager.Instance.ChangeDisplayMode(BaseSelectModelViewModel.MenuType.Layout, EDataViewMode.Libraries, new SelectableListingFilterOptions());
                ModelListingSelectable[] listing = ListingManager.Instance.GetCurrentListing(false);
                // Two entries, one folder per library.
                Assert.Equal(2, listing.Length);
                ListingManager.Instance.OpenProjectFolder(Array.Find(listing, l => ((ProjectFolder)l).Name == "Conveyors") as ProjectFolder);
                Assert.Equal("Belt conveyor", ((CADFile)Assert.Single(ListingManager.Instance.GetCurrentListing(false))).Name);
            }
            finally
            {
                ListingManager.Instance.ResetListingManagerState();
                Managers.Remove<FileCacheManager>(cache);
            }
        }
    }
}
