/*
 * Transform extension helpers: recursive name search, combined bounds of CADModel-layer renderers,
 * removing and deactivating children, counting active children, and resolving a model's unit
 * scale. The scale is resolved from the main assembly first, then from the nearest enclosing
 * layout model instance that has a CAD file, then from a millimetre fallback.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.CADLoad;
using Tallafen.ProductionLayout;

namespace XR.Utility
{
	public static class TransformExtensions
	{
		public static Transform FindTransformInDescendents(this Transform transform, string transformName)
		{
			// GetComponentInChildren<Transform> returns this transform itself, and enumerating it
			// visits direct children. The search is therefore depth-first in child order, and this
			// transform's own name is never checked.
			foreach (Transform child in transform.GetComponentInChildren<Transform>())
			{
				if (child.name == transformName)
				{
					return child;
				}
				Transform descendant = child.FindTransformInDescendents(transformName);
				if (descendant != null)
				{
					return descendant;
				}
			}
			return null;
		}

		public static Bounds RendererBounds(this Transform transform)
		{
			Bounds result = default(Bounds);
			bool isFirst = true;
			// If the layer name is unknown or no active renderer is on it, the default Bounds
			// (zero centre and size) is returned.
			int cadModelLayer = LayerMask.NameToLayer("CADModel");
			foreach (Renderer renderer in transform.GetComponentsInChildren<Renderer>())
			{
				if (renderer.gameObject.layer == cadModelLayer)
				{
					if (isFirst)
					{
						// The first bounds seeds the result, so the origin is not pulled into the
						// encapsulation.
						result = renderer.bounds;
						isFirst = false;
					}
					else
					{
						result.Encapsulate(renderer.bounds);
					}
				}
			}
			return result;
		}

		public static void RemoveContents(this Transform container)
		{
			List<GameObject> list = new List<GameObject>(container.childCount);
			for (int j = container.childCount - 1; j >= 0; j--)
			{
				Transform item = container.GetChild(j);
				item.gameObject.SetActive(false);
				// Children are deactivated and unparented right away, so childCount reads 0 at
				// once even though Destroy takes effect later in the frame.
				item.parent = null;
				list.Add(item.gameObject);
			}
			for (int i = list.Count - 1; i >= 0; i--)
			{
				Object.Destroy(list[i]);
			}
		}

		public static void DeactivateChildren(this Transform parent)
		{
			// Only direct children are affected.
			foreach (Transform item in parent)
			{
				item.gameObject.SetActive(false);
			}
		}

		public static int GetActiveChildCount(this Transform transform)
		{
			int count = 0;
			foreach (Transform item in transform)
			{
				// Uses activeSelf, so a child still counts when an ancestor is inactive.
				if (item.gameObject.activeSelf)
				{
					count++;
				}
			}
			return count;
		}

		public static float GetModelScale(this Transform modelChild)
		{
			// Check if main assembly
			if (AssemblyManager.Instance.Root.transform != null && modelChild.IsChildOf(AssemblyManager.Instance.Root.transform))
				return AssemblyManager.Instance.CadFile.UnitScale;

			// Check if layout model instances
			LayoutModelInstance instance = modelChild.GetComponentInParent<LayoutModelInstance>();
			if (instance != null)
			{
				if (instance.GetCADFile() != null)
					return instance.GetCADFile().UnitScale;

				while (instance != null && instance.transform.parent != null)
				{
					// Starting from the parent skips the current instance and finds the next
					// enclosing one, climbing until one has a CAD file.
					instance = instance.transform.parent.GetComponentInParent<LayoutModelInstance>();
					if (instance != null && instance.GetCADFile() != null)
						return instance.GetCADFile().UnitScale;
				}
			}


			return 0.001f; // millimeter is default fallback scale
		}
	}
}
