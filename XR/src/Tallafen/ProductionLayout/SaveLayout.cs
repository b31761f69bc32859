/*
 * Serialises a layout, an optional list of path analysis definitions and optional tool lines to
 * indented UTF-8 XML, each in its own memory stream. It packs them into an in-memory zip archive
 * and returns the archive's bytes. isDesignReview picks which filename the layout entry gets. The
 * zip entries are written only after every stream has been filled and rewound, and all streams
 * stay open until the archive has been saved.
 */
using Tallafen.Guides.Ghosts;
using Solrelia.ModelManipulation;
using Solrelia.PathAnalysis;
using System;
using System.Collections.Generic;
using System.Xml;
using Ionic.Zip;
using MeshLineRenderer;
using System.IO;
using System.Xml.Serialization;
using DalvoNia;
using UnityEngine;
using Tallafen.ProductionLayout;
using TMPro;
using XR.External;
using Solrelia.PathAnalysis.UI;
using XR.General;
using XR.Utility;
using UnityEngine.EventSystems;
namespace Tallafen.ProductionLayout
{
    public class SaveLayout
    {
        public byte[] SaveToZipBytes(Layout layoutData, bool isDesignReview, List<PathAnalysisDefinition> pathAnalysisData, ToolLines lineData = null)
        {
            byte[] zipFileContentBytes = null;

            string layoutXMLFilename = isDesignReview ? ProductionLayoutManager.XML_FILENAME_DESIGN_REVIEW : ProductionLayoutManager.XML_FILENAME_FACTORY_LAYOUT;
            string pathAnalysisXMLFilename = PathAnalysisManager.XML_FILENAME;
            string meshLinesXMLFilename = DrawMeshLineManager.XML_FILENAME;

            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to an empty namespace stops XmlSerializer from adding the
            // xsi and xsd namespace declarations to the root element.
            namespaces.Add("", "");

            // Serialise layout data to memory streams
            using (MemoryStream contentMemoryStream = new MemoryStream())
            using (MemoryStream pathAnalysisMemoryStream = new MemoryStream())
            using (MemoryStream meshLinesMemoryStream = new MemoryStream())
            {
                var settings = new XmlWriterSettings() { Encoding = System.Text.Encoding.UTF8, Indent = true };
                using (XmlWriter writer = XmlWriter.Create(contentMemoryStream, settings))
                {
                    var serialiser = new XmlSerializer(typeof(Layout));
                    serialiser.Serialize(writer, layoutData, namespaces);
                }

                // Rewinds the stream so the zip entry reads the XML from the start rather than
                // from its end.
                contentMemoryStream.Position = 0;

                if (pathAnalysisData != null)
                {
                    using (XmlWriter writer = XmlWriter.Create(pathAnalysisMemoryStream, settings))
                    {
                        // Uses the runtime type of the list, so the serializer matches whatever
                        // type is actually passed in.
                        var serialiser = new XmlSerializer(pathAnalysisData.GetType());
                        serialiser.Serialize(writer, pathAnalysisData, namespaces);
                    }

                    pathAnalysisMemoryStream.Position = 0;
                }

                if (lineData != null)
                {
                    using (XmlWriter writer = XmlWriter.Create(meshLinesMemoryStream, settings))
                    {
                        var serialiser = new XmlSerializer(lineData.GetType());
                        serialiser.Serialize(writer, lineData, namespaces);
                    }

                    meshLinesMemoryStream.Position = 0;
                }

                // DotNetZip reads stream-backed entries when Save is called, so the content
                // streams must still be open and rewound at this point.
                using (MemoryStream zipBytes = new MemoryStream())
                {
                    using (var zip = new ZipFile())
                    {
                        var contentEntry = zip.AddEntry(layoutXMLFilename, contentMemoryStream);
                        contentEntry.ModifiedTime = DateTime.Now;

                        // A null path analysis list or null tool lines leave their entries out of
                        // the archive, rather than adding an empty file.
                        if (pathAnalysisData != null)
                        {
                            var pathAnalysisEntry = zip.AddEntry(pathAnalysisXMLFilename, pathAnalysisMemoryStream);
                            pathAnalysisEntry.ModifiedTime = DateTime.Now;
                        }

                        if (lineData != null)
                        {
                            var meshLinesEntry = zip.AddEntry(meshLinesXMLFilename, meshLinesMemoryStream);
                            meshLinesEntry.ModifiedTime = DateTime.Now;
                        }

                        zip.Save(zipBytes);
                    }

                    zipFileContentBytes = zipBytes.ToArray();
                }
            }

            return zipFileContentBytes;
        }
    }
}
