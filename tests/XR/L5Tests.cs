using System;
using System.IO;
using System.Linq;
using Ionic.Zip;
using MeshLineRenderer;
using Solrelia.PathAnalysis;
using Path = System.IO.Path;
using Tallafen.ProductionLayout;
using UnityEngine;
using XR.External;
using XR.ModelSelect;
using Xunit;

namespace Tests.XR
{
    /// <summary>Save an experience (L5): the loaded factory layout zipped and uploaded to the server, which then lists it.</summary>
    public class L5Tests : XRTestServer
    {
        private static readonly Guid PlateModel = new Guid("3f1c2a4e-8b0d-4c1e-9a57-1d2e3f405161");

        /// <summary>
        /// The plate model with its demo layout loaded, and the layout scene's managers: components,
        /// recorded paths, tool lines, and the save manager told what was loaded.
        /// </summary>
        private SaveExperienceManager LoadDemoLayout(out CADFile plate)
        {
            Licensing.StartTVPValidateRequest();
            RunUntil(() => !Licensing.IsChecking);
            Assert.True(Licensing.IsValid, Licensing.Error);

            plate = PagedListingManager.Instance.AcquireIndividualCADFile(PlateModel, false, true).CADFile;
            MetaDataTests.Panel(out _, out _);
            ApplicationManager.Instance.SetCurrentBaseCADFile(plate);
            Experience layoutExperience = plate.Experiences.Single(e => e.Type == "FactoryLayout");
            ExperienceData.Experience = layoutExperience;
            var loader = new LoadProductionLayoutFile();
            string package = Path.Combine(Data, "service", "experiences", layoutExperience.Id.ToString(), layoutExperience.File);
            Assert.True(loader.LoadFromZip(package, out string error) && loader.ProductionLayout != null, error);

            var components = new GameObject("Components");
            components.SetActive(false);
            SceneWiring.Set(components.AddComponent<ComponentManager>(), "_resetManager", new GameObject("Reset").AddComponent<ResetComponentManager>());
            components.SetActive(true);
            // The layout scene's behaviour makes its path-analysis manager the instance as it wakes.
            new GameObject("PathAnalysis").AddComponent<PathAnalysisManager>().EnsureInstance();
            new GameObject("Lines").AddComponent<DrawMeshLineManager>();
            var saver = new GameObject("SaveExperience").AddComponent<SaveExperienceManager>();
            Assert.Same(saver, BaseSaveExperienceManager.Instance);
            saver.SetLoadedExperienceProperties(XRServer.ExperienceType.FactoryLayout, loader);
            PlayerLoop.RunFrame();
            return saver;
        }

        private static SaveExperienceResponse Save(SaveExperienceManager saver, bool saveAsNew, string name)
        {
            SaveExperienceResponse response = null;
            bool complete = false;
            saver.SaveCurrentExperience(() => complete = true, saveAsNew, name, r => response = r, false);
            RunUntil(() => complete);
            return response;
        }

        private static Experience[] Listed()
        {
            return PagedListingManager.Instance.AcquireIndividualCADFile(PlateModel, false, true).CADFile.Experiences;
        }

        private void Close()
        {
            ExperienceData.Experience = null;
            ApplicationManager.Instance.SetCurrentBaseCADFile(null);
        }

        [Fact]
        public void L5_SaveExperience()
        {
            SaveExperienceManager saver = LoadDemoLayout(out CADFile plate);
            try
            {
                SaveExperienceResponse response = Save(saver, true, "Line B");
                Assert.True(string.IsNullOrEmpty(response.error), response.error);
                Assert.Equal("Line B", response.experienceName);
                Guid id = Guid.Parse(response.files[0].id);

                // The server lists the new layout beside the old one, and holds the zipped layout.
                Experience saved = Listed().Single(e => e.Id == id);
                Assert.Equal("Line B", saved.Name);
                Assert.Equal("FactoryLayout", saved.Type);
                Assert.Equal(2, Listed().Length);
                using (ZipFile zip = ZipFile.Read(Path.Combine(Data, "service", "experiences", id.ToString(), "Line B.tallafen")))
                {
                    Assert.True(zip.ContainsEntry(ProductionLayoutManager.XML_FILENAME_FACTORY_LAYOUT));
                }
            }
            finally
            {
                Close();
            }
        }

        [Fact]
        public void L5_SaveOverwritesTheLoadedExperience()
        {
            SaveExperienceManager saver = LoadDemoLayout(out CADFile plate);
            try
            {
                Experience loaded = ExperienceData.Experience;
                // A save that is not "save as new" keeps the loaded experience's id and name,
                // whatever name is offered: the server replaces it and lists no second layout.
                SaveExperienceResponse response = Save(saver, false, "Ignored");
                Assert.True(string.IsNullOrEmpty(response.error), response.error);
                Assert.Equal(loaded.Id, Guid.Parse(response.files[0].id));
                Experience listed = Assert.Single(Listed());
                Assert.Equal(loaded.Id, listed.Id);
                Assert.Equal(loaded.Name, listed.Name);
                Assert.True(listed.ModifiedDate > loaded.ModifiedDate);
            }
            finally
            {
                Close();
            }
        }
    }
}
