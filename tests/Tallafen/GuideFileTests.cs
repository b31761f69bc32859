using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ionic.Zip;
using Tallafen.Guides;
using Tallafen.Guides.Comments;
using Tallafen.Guides.GuideData;
using Tallafen.Guides.XML;
using Tests.Root;
using UnityEngine;
using XR.External;
using Xunit;

namespace Tests.TallafenJobs
{
    /// <summary>
    /// G1's error paths and defaults: a missing or broken guide package, and a guide with no tasks
    /// (GuideSceneTests opens and saves guides from their start classes).
    /// </summary>
    public class GuideFileTests : RootScene, IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "guides-" + Guid.NewGuid().ToString("N"));

        public GuideFileTests()
        {
            Directory.CreateDirectory(_folder);
            // Start-up has made the web client; comments are signed by its user, here nobody signed in.
            if (WebClientManager.Instance == null) WebClientManager.Create("http://127.0.0.1:5000/");
            Create<GuidesManager>("Guides", "_objectsToKeep", new List<GameObject>());
        }

        public new void Dispose()
        {
            try { Directory.Delete(_folder, true); } catch (IOException) { }
            base.Dispose();
        }

        /// <summary>A guide as the server's empty package gives it: every list present, no version yet.</summary>
        internal static GuideXML NewGuide(string name, params GuideXML.Task[] tasks)
        {
            return new GuideXML
            {
                Name = name, Tasks = tasks, Models = new GuideXML.Model[0],
                PointClouds = new List<GuideXML.PointCloud>(), Media = new List<GuideXML.MediaItem>(),
                Shapes = new List<GuideXML.Shape>(), Tools = new List<GuideXML.Tool>(),
                Comments = new List<GuideXML.Comment>(), PlaybackPositions = new List<GuideXML.PlaybackPosition>()
            };
        }

        /// <summary>An author's guide: one task of two steps, the second critical, a comment on the first.</summary>
        internal static GuideDataManager AuthorGuide()
        {
            var task = new GuideXML.Task("Fit the pump") { TaskID = Guid.NewGuid() };
            task.Steps = new[] { new GuideXML.Step(task.TaskID, "Place the housing"), new GuideXML.Step(task.TaskID, "Tighten the bolts") };
            var data = new GuideDataManager(NewGuide("Pump", task));
            data.SetPassRate(70);
            data.SetStepCritical(data.Steps[1], true);
            data.AddComment(data.Steps[0], GuideCommentType.Text, "Check the seal first");
            return data;
        }

        [Fact]
        public void G1_MissingOrBrokenPackage()
        {
            var file = new LoadGuideFile();
            Assert.False(file.LoadFromZip(Path.Combine(_folder, "none.zip"), out string error));
            Assert.Equal("The experience package file could not be found!", error);

            // A zip without guide.xml.
            string path = Path.Combine(_folder, "other.zip");
            using (var zip = new ZipFile())
            {
                zip.AddEntry("readme.txt", "nothing");
                zip.Save(path);
            }
            var loader = new GuideFileLoader(file, path);
            loader.LoadInBackground();
            Assert.True(SpinWait.SpinUntil(() => loader.IsComplete, 10000));
            Assert.True(loader.IsError);
            Assert.Equal("The experience definition data could not be found!", loader.Error);
            Assert.Null(file.GuideXML);
        }

        [Fact]
        public void G1_PassRateAndEmptyGuideDefaults()
        {
            // No tasks and a pass rate of 0 in the file: one task with one step, and a pass rate of 80.
            var data = new GuideDataManager(NewGuide("Empty"));
            Assert.Single(data.Tasks);
            Assert.Single(data.Steps);
            Assert.Equal(80, data.PassRate);
        }
    }
}
