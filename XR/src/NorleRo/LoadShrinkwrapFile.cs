using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using XR.External;
using XR.General;

namespace NorleRo
{
    /// <summary>
    /// An implementation of IExperienceFileLoader to load and deserialise an Shrinkwrap data file.
    /// </summary>
    public class LoadShrinkwrapFile : IExperienceFileLoader
    {
        /// <summary>
        /// The shrinkwrap definition if it's been loaded (otherwise null);
        /// </summary>
        public ShrinkwrapDefinition ShrinkwrapDefinition { get; private set; }


        /// <inheritdoc />
        public bool LoadFromZip (string zipFile, out string error)
        {
            error = string.Empty;

            // Replaced by the deserialised result on success, or set to null on any failure, so
            // the return value reflects the outcome.
            ShrinkwrapDefinition = new ShrinkwrapDefinition(); 
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ShrinkwrapDefinition));

                // Read the xml data file out of the zip file directly to avoid unzipping to a temp folder first.
                using (Stream xmlStream = ZipUtilities.GetZipFile(zipFile, "shrinkwrap.xml"))
                using (XmlReader xmlReader = XmlReader.Create(xmlStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    ShrinkwrapDefinition = (ShrinkwrapDefinition)serializer.Deserialize(xmlReader);
                } 
            }
            catch (System.Exception e)
            {
                error = "Failed to process the animation data:\n" + e.Message;
                ShrinkwrapDefinition = null;
            }

            // True only when deserialisation finished without throwing.
            return ShrinkwrapDefinition != null;
        }

        /// <inheritdoc />
        public bool LoadFromZips(List<string> zipFiles, out string error)
        {
            // Loading from several archives is not supported and always reports failure.
            error = "";
            return false;
        }
    }

}
