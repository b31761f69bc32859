using System;
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;
using Solrelia.Waypoints;
using Tests.Root;
using UnityEngine;
using Xunit;

namespace Tests.SolreliaJobs
{
    /// <summary>P13: the waypoints experience's definition as the waypoints loader reads it from its package and from a collaborator's XML.</summary>
    public class WaypointsFileTests : RootScene, IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "waypoints-" + Guid.NewGuid().ToString("N"));

        public WaypointsFileTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public new void Dispose()
        {
            try { Directory.Delete(_folder, true); } catch (IOException) { }
            base.Dispose();
        }

        [Fact]
        public void P13_WaypointsDefinition()
        {
            var loader = new LoadWaypointsFile();
            var definition = new WaypointsDefinition();
            definition.Waypoints.Add(new Waypoint("Entrance", "Main door", WaypointType.FeetPosition, new Vector3(1f, 0f, -2f), 90f));
            definition.Waypoints.Add(new Waypoint("Cell 2", "Welding", WaypointType.ViewPosition, new Vector3(10f, 0f, 4f), 180f));

            // The host sends its definition to the others as XML.
            string xml = loader.GetXMLStringFromDefinition(definition);
            // The XML declares UTF-16, so the package file is written so.
            File.WriteAllText(Path.Combine(_folder, "WaypointsDefinition.xml"), xml, System.Text.Encoding.Unicode);
            string package = Path.Combine(_folder, "waypoints.zip");
            using (var zip = new ZipFile())
            {
                zip.AddFile(Path.Combine(_folder, "WaypointsDefinition.xml"), "");
                zip.Save(package);
            }

            // The experience package: one definition per zip, the manager uses the first.
            Assert.True(loader.LoadFromZips(new List<string> { package }, out string error), error);
            WaypointsDefinition loaded = Assert.Single(loader.WaypointsDefinitions);
            loaded.Initialise();
            Assert.Equal(2, loaded.Waypoints.Count);
            Assert.Equal("Cell 2", loaded.Waypoints[1].Name);
            Assert.Equal(new Vector3(10f, 0f, 4f), loaded.Waypoints[1].WaypointPosition);
            Assert.Equal(180f, loaded.Waypoints[1].ViewRotation);

            // The baseline kept for a reset is a copy: editing the working definition leaves it alone.
            var baseline = new WaypointsDefinition(loaded);
            loaded.Waypoints[0].Name = "Renamed";
            loaded.Waypoints.RemoveAt(1);
            Assert.Equal("Entrance", baseline.Waypoints[0].Name);
            Assert.Equal(2, baseline.Waypoints.Count);

            WaypointsDefinition received = loader.GetDefinitionFromXMLString(xml);
            Assert.Equal("Main door", received.Waypoints[0].Description);
        }

        [Fact]
        public void P13_BrokenWaypointsData()
        {
            var loader = new LoadWaypointsFile();
            Assert.Null(loader.GetDefinitionFromXMLString("<WaypointsDefinition><Waypoints>"));
            Assert.Equal("", loader.GetXMLStringFromDefinition(null));
            Assert.False(loader.LoadFromZip(Path.Combine(_folder, "missing.zip"), out string error));
            Assert.StartsWith("Failed to process the Waypoints data:", error);
            Assert.Null(loader.WaypointsDefinition);
        }
    }
}
