/*
 * Reads an "animation.xml" entry from one or more zip archives and deserialises it into
 * AnimationDefinition objects. Both loaders catch any failure, return its message in the error
 * string and report success through whether AnimationDefinition is non-null. The XML readers
 * ignore DTDs and have no resolver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using XR.External;
using XR.General;

namespace XR.Animation
{
    internal class LoadAnimationFile : IExperienceFileLoader
    {
        public AnimationDefinition               AnimationDefinition  { get; private set; }
        public List<AnimationDefinition> AnimationDefinitions { get; private set; }

        public bool LoadFromZip(string zipFile, out string error)
        {
            error = string.Empty;

            // The placeholder is replaced on success and set to null on failure, and the return
            // value depends on that.
            AnimationDefinition = new AnimationDefinition();

            try
            {
                var serializer = new XmlSerializer(typeof(AnimationDefinition));
                // Ignoring DTDs and using a null XmlResolver means no document type definitions
                // are processed and no external resources are fetched.
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (var stream = ZipUtilities.GetZipFile(zipFile, "animation.xml"))
                using (var reader = XmlReader.Create(stream, readerSettings))
                {
                    AnimationDefinition = (AnimationDefinition)serializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                error = "Failed to process the animation data:" +
                        "\n" + e.Message;
                AnimationDefinition = null;
            }

            return AnimationDefinition != null;
        }

        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            error = string.Empty;

            // In this method AnimationDefinition only marks success; the parsed results go into
            // AnimationDefinitions.
            AnimationDefinition = new AnimationDefinition();
            AnimationDefinitions = new List<AnimationDefinition>();

            try
            {
                var serializer = new XmlSerializer(typeof(AnimationDefinition));
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };

                // A failing archive ends the loop. With three zips and a failure in the second,
                // the list keeps one definition and the method returns false.
                for (int i = 0; i < zipFiles.Count; i++)
                {
                    using (var stream = ZipUtilities.GetZipFile(zipFiles[i], "animation.xml"))
                    using (var reader = XmlReader.Create(stream, readerSettings))
                    {
                        AnimationDefinitions.Add((AnimationDefinition) serializer.Deserialize(reader));
                    }
                }
            }
            catch (Exception e)
            {
                error = "Failed to process the animation data:" +
                        "\n" + e.Message;
                AnimationDefinition = null;
            }

            return AnimationDefinition != null;
        }
    }
}
