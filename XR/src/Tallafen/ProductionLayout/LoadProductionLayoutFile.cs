using System.Collections.Generic;
using UnityEngine;
using System.Xml.Serialization;
using System.IO;
using Ionic.Zip;
using System;
using MeshLineRenderer;
using XR.External;
using XR.General;
using Solrelia.PathAnalysis;

namespace Tallafen.ProductionLayout
{
    /// <summary>
    /// Loads one experience package from a zip archive. Only the layout file decides success; path
    /// analysis and tool line files are optional.
    /// </summary>
    public class LoadProductionLayoutFile : IExperienceFileLoader
    {
        /// <summary>
        /// The Production Layout imported directly from the zip file
        /// </summary>
        public Layout ProductionLayout { get; private set; }
        /// <summary>
        /// The Path Analysis Definitions imported from the zip file.  *This is an optional field*
        /// </summary>
        public List<PathAnalysisDefinition> PathAnalysisDefinitions { get; private set; }
        /// <summary>
        /// The Tool Mesh Lines imported from the zip file. *This is an optional field*
        /// </summary>
        public ToolLines ToolMeshLines { get; private set; }
        
        /// <summary>
        /// Opens the zip file and extracts the layout data into the ProductionLayout classes
        /// </summary>
        /// <param name="zipFile">The full path to the zip file</param>
        /// <param name="error">Outputs an error in case any are found</param>
        /// <returns>Returns true or false if the import succeeded or failed</returns>
        public bool LoadFromZip(string zipFile, out string error)
        {
            // The error is overwritten by each later missing file, so a successful load can still
            // return the last optional-file message.
            error = string.Empty;

            // clear out the existing ProductionLayout
            ProductionLayout = null;
            // ToolMeshLines is cleared here too, so a package without tool lines leaves it null.
            ToolMeshLines = null;
            PathAnalysisDefinitions = null;

            try
            {
                // A missing archive logs a warning and leaves ProductionLayout null, so the method
                // returns false without throwing.
                if (!File.Exists(zipFile))
                {
                    error = "The experience package file could not be found!";
                    Debug.LogWarning("Failed to find package file " + zipFile);
                }
                else
                {
                    // Extract the ProductionLayout.xml file into a memory stream
                    XmlSerializer productionSerializer = new XmlSerializer(typeof(Layout));

                    // Design review packages keep their layout under a different file name inside
                    // the same archive layout.
                    string productionLayoutFile = ProductionLayoutManager.XML_FILENAME_FACTORY_LAYOUT;
                    if (ExperienceData.Experience.Type == "DesignReview")
                    {
                        productionLayoutFile = ProductionLayoutManager.XML_FILENAME_DESIGN_REVIEW;
                    }

                    // GetZipFile returns null when the entry is absent; the using block accepts a
                    // null stream.
                    using (Stream productionStream = ZipUtilities.GetZipFile(zipFile, productionLayoutFile))
                    {
                        if (productionStream != null)
                        {
                            // Hooray we got the layout file, assign it to our Production Layout
                            ProductionLayout = (Layout)productionSerializer.Deserialize(productionStream);
                        }
                        else
                        {
                            error = "The experience definition data could not be found!";
                            Debug.LogWarning("Failed to find or process " + productionLayoutFile + " in " + zipFile);
                        }
                    }

                    // Optional Path Analysis Definition import
                    XmlSerializer pathDefinitionSerializer = new XmlSerializer(typeof(PathAnalysisDefinition[]));
                    string pathDefinitionFile = PathAnalysisManager.XML_FILENAME;
                    // The path analysis file holds a root array of definitions, copied into a list
                    // so callers can add or remove entries.
                    using (Stream productionStream = ZipUtilities.GetZipFile(zipFile, pathDefinitionFile))
                    {
                        if (productionStream != null)
                        {
                            PathAnalysisDefinition[] defs = (PathAnalysisDefinition[])pathDefinitionSerializer.Deserialize(productionStream);
                            // An empty array yields an empty list, not null, so callers can tell
                            // "present but empty" from "absent".
                            PathAnalysisDefinitions = new List<PathAnalysisDefinition>(defs);
                        }
                        else
                        {
                            error = "The path analysis definition data could not be found!";
                            Debug.LogWarning("Failed to find or process " + pathDefinitionFile + " in " + zipFile);
                        }
                    }


                    // Optional Tool Mesh Lines import
                    XmlSerializer toolMeshLinesSerializer = new XmlSerializer(typeof(ToolLines));
                    string toolMeshLinesFile = DrawMeshLineManager.XML_FILENAME;
                    using (Stream productionStream = ZipUtilities.GetZipFile(zipFile, toolMeshLinesFile))
                    {
                        if (productionStream != null)
                        {
                            ToolMeshLines = (ToolLines)toolMeshLinesSerializer.Deserialize(productionStream);
                        }
                        else
                        {
                            error = "The tool lines data could not be found!";
                            Debug.LogWarning("Failed to find or process " + toolMeshLinesFile + " in " + zipFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including malformed XML in an optional file, discards a layout
                // that had already loaded.
                Debug.LogException(e);
                if (ExperienceData.Experience.Type == "DesignReview")
                {
                    error = "Failed to process the Design Review data:\n" + e.Message;
                }
                else
                {
                    error = "Failed to process the Factory Layouts data:\n" + e.Message;
                }
                // Forces a false return even when the layout itself deserialized before a later
                // step threw.
                ProductionLayout = null; // If we fail, set the ProductionLayout to null
            }
            
            // Check to see if the ProductionLayout has any data
            return ProductionLayout != null;
        }

        /// <summary>
        /// Loading several archives at once is not supported by this loader; it always reports
        /// failure with an empty error.
        /// </summary>
        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            error = "";
            return false;
        }
    }
}
