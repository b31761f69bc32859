/*
 * Static Unity helpers: time formatting, unique name generation, material and layer changes over
 * hierarchies, loading image files as sprites, delayed main-thread callbacks, and bounds of
 * renderers on one layer. Hierarchy helpers recurse through every descendant.
 * GetSpriteFromImageFile reports failures by logging and returning null rather than throwing.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using XR.CADLoad;
using System.Threading.Tasks;
using System;

namespace XR.Utility
{
	public static class UnityHelpers
	{
		/// <summary>Parse time in seconds into text format acceptable for the display</summary>
		/// <param name="timeInSeconds">of type double stores whole number for seconds including the milliseconds as a fraction</param>
		/// <returns>text in the format of 1:22.520 where a string can be parsed as time</returns>
		public static string GetTimeDisplayString(double timeInSeconds)
		{
			return GetTimeDisplayString(System.TimeSpan.FromSeconds(timeInSeconds));
		}

		/// <summary>Parse time span into text format acceptable for the display</summary>
		/// <param name="timeSpan">of type timespan to display as text</param>
		/// <returns>text in the format of 1:22.520 where a string can be parsed as time</returns>
		public static string GetTimeDisplayString(System.TimeSpan timeSpan)
		{
			// Shows only the minutes component, so hours are dropped: 3725.5 s gives "2:05.500".
			return timeSpan.ToString(@"m\:ss\.fff");
		}

		public static string GetNextAvailableName(string nameTemplate, List<string> currentNames)
		{
			// Starts at count + 1. For "Part" with ["Part 1","Part 2"], it tries "Part 3" first
			// and keeps counting up while the name is taken.
			int n = currentNames.Count + 1;
			string result;
			do
			{
				result = string.Format("{0} {1}", nameTemplate, n++);
			}
			while (currentNames.Contains(result));
			return result;
		}

		public static void SwapMaterials(this GameObject gameObject, Material swapMaterial, LayerMask layerMask)
		{
			foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>())
			{
				if (layerMask.ContainsLayer(renderer.gameObject.layer))
				{
					// The array read from materials is changed and assigned back. Every slot gets
					// the same material.
					Material[] materials = renderer.materials;
					for (int j = 0; j < materials.Length; j++)
					{
						materials[j] = swapMaterial;
					}
					renderer.materials = materials;
				}
			}
		}

		public static void SetLayerRecursively(GameObject obj, int layerToSet, LayerMask layersToLeaveUnchanged)
		{
			// Descendants are still visited when this object's layer is left unchanged.
			if (!layersToLeaveUnchanged.ContainsLayer(obj.layer))
			{
				obj.layer = layerToSet;
			}
			foreach (Transform item in obj.transform)
			{
				if (item != null)
				{
					SetLayerRecursively(item.gameObject, layerToSet, layersToLeaveUnchanged);
				}
			}
		}

		public static void SetObjectsToLayer(List<GameObject> objects, int layerMaskValue)
		{
			foreach (GameObject @object in objects)
			{
				@object.layer = layerMaskValue;
			}
		}

		public static Sprite GetSpriteFromImageFile(string fullPathToImage)
		{
			Sprite result = null;
			
			// Returns null for a missing file, an extension other than ".png", ".jpg" or ".jpeg"
			// (case-sensitive), an image that LoadImage rejects, or any exception.
			if (File.Exists(fullPathToImage) == false)
			{
				Debug.LogError("No file at the provided path: " + fullPathToImage);
				return null;
			}

			try
			{
				string extension = Path.GetExtension(fullPathToImage);
				if (extension == ".png" || extension == ".jpg" || extension == ".jpeg")
				{
					byte[] fileData = null;

					using (Stream fileStream = new FileStream(fullPathToImage, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						if (fileStream != null)
						{
							fileData = new byte[fileStream.Length];
							// Reads the whole file into a buffer sized to the stream length.
							fileStream.Read(fileData, 0, fileData.Length);
						}
					}

					if (fileData != null)
					{
						// The 1x1 texture is resized by LoadImage to the image's size. The sprite
						// pivot is the bottom-left corner.
						Texture2D texture = new Texture2D(1, 1);

						if (texture.LoadImage(fileData))
						{
							result = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
						}
					}
				}
			}
			catch
			{
				Debug.LogError("Error in creating image from file at path: " + fullPathToImage);
			}

			return result;
		}

		public static async void DelayAsync(Action method, float seconds)
		{
			// The delay is truncated to whole milliseconds. As an async void, the call cannot be
			// awaited by the caller.
			await Task.Delay((int)(seconds * 1000));
			// Resumes on the main thread before invoking, so the callback can use Unity APIs.
			await Awaitable.MainThreadAsync();
			method();
		}

		public static Bounds GetCADModelAABB(Transform transform, Bounds bounds, ref bool initialBounds)
		{
			Renderer component;
			if ((component = transform.GetComponent<Renderer>()) != null)
			{
				// A renderer on any other layer returns immediately, so its descendants are
				// skipped. Objects without a renderer still recurse.
				if (transform.gameObject.layer != 9)
					return bounds;

				// The caller passes true, so the first matching renderer seeds the bounds and
				// later ones are encapsulated.
				if (initialBounds)
				{
					bounds = new Bounds(component.bounds.center, component.bounds.size);
					initialBounds = false;
				}
				else
					bounds.Encapsulate(component.bounds);
			}

			for (int i = 0; i < transform.childCount; i++)
			{
				bounds = GetCADModelAABB(transform.GetChild(i), bounds, ref initialBounds);
			}
			return bounds;
		}
	}
}
