/*
 * Describes a scene file on disk and the companion files that share its extensionless path: a
 * same-named image becomes the thumbnail sprite and a same-named metadata XML file becomes
 * MetaData. The constructor fixes the paths and reads the scene file's size. FindLinkedThumbnail
 * and GetLinkedMetaData must be called afterwards to fill ImageSprite and MetaData, which stay
 * null until then. GetDisplayName and HasImage read what those calls set.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace XR.External
{
	[Serializable]
	public class SceneDefinition
	{
		public string			Name;
	}

	[Serializable]
	public class WorldSceneDefinition : SceneDefinition
	{
		public const string		WORLD_SCENE_FILE_EXTENSION = ".tsScene";
		public const string		WORLD_SCENE_METADATA_FILE_EXTENSION = ".tsSceneData";

		public string			ContainingFolderPath;

		public long				FileSize;
		public WorldSceneFileLocation LocationType;
		public WorldSceneMetaData MetaData;
		public Sprite			ImageSprite;

		/// <summary>
		/// Folder plus name without extension; every companion file path is built by appending an
		/// extension to it.
		/// </summary>
		string					ScenePathNoExtension;

        public string SceneFilePath => ScenePathNoExtension + WORLD_SCENE_FILE_EXTENSION;


        /// <summary>
        /// The extension of fileName is dropped, so "Plant.xyz" in folder "Scenes" still gives a
        /// SceneFilePath of "Plant.tsScene" inside "Scenes". That file must already exist, because
        /// reading its length throws otherwise.
        /// </summary>
        public WorldSceneDefinition(string containingFolderPath, string fileName, WorldSceneFileLocation locationType)
		{
			Name = Path.GetFileNameWithoutExtension(fileName);
			ContainingFolderPath = containingFolderPath;
			ScenePathNoExtension = Path.Combine(ContainingFolderPath, Name);
			LocationType = locationType;

			FileSize = new FileInfo(SceneFilePath).Length;
		}

		public bool HasImage => ImageSprite != null;

        public void FindLinkedThumbnail()
		{
			// Checked in the order png, jpg, jpeg, and the first file found wins; finding none
			// clears any sprite set earlier.
			if (File.Exists(ScenePathNoExtension + ".png"))
			{
				ImageSprite = UnityHelpers.GetSpriteFromImageFile(ScenePathNoExtension + ".png");
			}
			else if (File.Exists(ScenePathNoExtension + ".jpg"))
			{
				ImageSprite = UnityHelpers.GetSpriteFromImageFile(ScenePathNoExtension + ".jpg");
			}
			else if (File.Exists(ScenePathNoExtension + ".jpeg"))
			{
				ImageSprite = UnityHelpers.GetSpriteFromImageFile(ScenePathNoExtension + ".jpeg");
			}
			else
			{
				ImageSprite = null;
			}
		}

		public string GetDisplayName()
		{
			// A missing metadata object or an empty display name falls back to the file name.
			if (MetaData != null && !string.IsNullOrEmpty(MetaData.DisplayName))
			{
				return MetaData.DisplayName;
			}

			return Name;
		}

		public void GetLinkedMetaData()
		{
			string sceneMetaDataPath = ScenePathNoExtension + WORLD_SCENE_METADATA_FILE_EXTENSION;

			// With no metadata file present, MetaData keeps whatever value it had before.
			if (File.Exists(sceneMetaDataPath))
			{
				// Create a serializer for the meta data file
				var serializer = new XmlSerializer(typeof(WorldSceneMetaData));

				// Open the XML file containing the information, wrapped in a progress stream
				using (var progressStream = new ProgressStream(new FileStream(sceneMetaDataPath, FileMode.Open, FileAccess.Read, FileShare.Read), new FileInfo(sceneMetaDataPath).Length))
				using (var xmlReader = XmlReader.Create(progressStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
				{
					// Get the meta data from the serialized XML file
					MetaData = (WorldSceneMetaData)serializer.Deserialize(xmlReader);
                    MetaData.Initialise();
				}
			}
		}

		public string GetLocationTypeString()
		{
			switch (LocationType)
			{
				case WorldSceneFileLocation.BuildAdjacent:
					return "App Data Folder";

				case WorldSceneFileLocation.EnvVar:
					return "Environment Variable Folder";

				case WorldSceneFileLocation.PlatformSpecific:
					return "Platform Specific Folder";

				case WorldSceneFileLocation.XRCommon:
					return "XR Common Folder";

				// Any location value not listed above gets a generic label instead of an error.
				default:
					return "Unknown Location";
			}
		}
	}
}
