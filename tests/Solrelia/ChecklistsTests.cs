using System;
using System.IO;
using Ionic.Zip;
using Solrelia.Checklists;
using Tests.Root;
using UnityEngine;
using XR.General;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>P9: checklists stay behind their licence; a template package is read by the checklist loader and its edits are tracked.</summary>
    public class ChecklistsTests : RootScene, IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "checklists-" + Guid.NewGuid().ToString("N"));

        public ChecklistsTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public new void Dispose()
        {
            try { Directory.Delete(_folder, true); } catch (IOException) { }
            base.Dispose();
        }

        [Fact]
        public void P9_ChecklistsBehindLicence()
        {
            // The licence service grants nothing: the checklists feature is not licensed.
            var licensing = new GameObject("Licensing").AddComponent<LicensingManager>();
            Assert.Same(licensing, BaseLicensingManager.Instance);
            Assert.False(licensing.ChecklistsLicense);

            // Behind the check: a template package as the server gives it.
            string package = Path.Combine(_folder, "template.zip");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("ChecklistTemplate.xml",
                    "<ChecklistTemplate><Name>Safety walk</Name><Summary>Before start</Summary><Description>Daily</Description>" +
                    "<Steps><Step><Summary>Guards closed</Summary><StepStatus>Undefined</StepStatus></Step>" +
                    "<Step><Summary>E-stop tested</Summary><StepStatus>Undefined</StepStatus></Step></Steps></ChecklistTemplate>");
                zip.Save(package);
            }
            var loader = new LoadChecklistFile();
            Assert.True(loader.LoadFromZip(package, out string error), error);
            Checklist checklist = loader.ChecklistDefinition;
            checklist.InitialiseAsHost("Safety walk");
            Assert.Equal(2, checklist.Steps.Count);
            Assert.Equal("Step 2 / 2", checklist.Steps[1].GetStepNumberText());
            Assert.False(checklist.GetChecklistModifiedStatus());

            // A status or pin change marks the checklist modified; summary edits do not.
            checklist.Steps[1].Summary = "E-stop and reset tested";
            Assert.False(checklist.GetChecklistModifiedStatus());
            checklist.Steps[0].StepStatus = StepStatus.Green;
            Assert.True(checklist.GetChecklistModifiedStatus());

            // An instance package carries Checklist.xml, which the template package lacks.
            loader.IsInstanceLoad = true;
            Assert.False(loader.LoadFromZip(package, out error));
            Assert.StartsWith("Failed to process the checklist data:", error);
            Assert.Null(loader.ChecklistDefinition);
        }
    }
}
