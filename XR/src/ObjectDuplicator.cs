/*
 * Builds a copy of a GameObject's hierarchy out of new GameObjects, limited to transforms on the
 * CADModel or Default layers. A first pass records each eligible transform with its original
 * parent. A second pass creates the copies and maps each original to its copy. A third pass adds a
 * MeshFilter, a MeshRenderer and an optional MeshCollider for CADModel-layer objects that have a
 * renderer. No scripts or other components are copied.
 */
using UnityEngine;

public class ObjectDuplicator {
    public static GameObject DuplicateObject(GameObject obj, bool includeColliders, Material matOverride = null)
    {
        // Mapping of components to their parents
        System.Collections.Generic.Dictionary<Transform, Transform> allComponents = new System.Collections.Generic.Dictionary<Transform, Transform>();

        // Go down the hierarchy and add each object to a mapping of its parent
        Transform[] objComponents = obj.transform.GetComponentsInChildren<Transform>();
        foreach (Transform component in objComponents)
        {
            // Only add components that are on relevant layers
            if (component.gameObject.layer == LayerMask.NameToLayer("CADModel") ||
                component.gameObject.layer == LayerMask.NameToLayer("Default"))
            {
                // A transform on any other layer is left out, and so is every descendant of it,
                // because their parents never get a copy (see the warning below).
                allComponents.Add(component, component.parent);
            }
        }

        System.Collections.Generic.Dictionary<Transform, Transform> duplicates = new System.Collections.Generic.Dictionary<Transform, Transform>();
        GameObject rootDuplicate = null;

        // Create the duplicate hierarchy and add each new object to a mapping of
        // its duplicated parent counterpart
        foreach (var item in allComponents)
        {
            // Root-level component
            if (item.Key == obj.transform)
            {
                // Create root level duplicate
                rootDuplicate = new GameObject("Duplicate: " + item.Key.name);
                // The root copy sits under the original's parent, with world position and rotation
                // copied. Children take local values under their copied parent, so the whole copy
                // lands on top of the original.
                rootDuplicate.transform.parent = obj.transform.parent;
                rootDuplicate.transform.position = item.Key.position;
                rootDuplicate.transform.rotation = item.Key.rotation;
                rootDuplicate.transform.localScale = item.Key.localScale;

                duplicates.Add(item.Key, rootDuplicate.transform);
                continue;
            }

            GameObject duplicateObj = new GameObject(item.Key.name);
            Transform parent = item.Value;
            
            // A parent must already have a copy when its child is reached. If the root itself is
            // on an excluded layer, nothing matches, every other transform is skipped with a
            // warning, and the method returns null.
            if (duplicates.ContainsKey(parent))
            {
                duplicateObj.transform.SetParent(duplicates[parent]);
                duplicateObj.transform.localPosition = item.Key.localPosition;
                duplicateObj.transform.localRotation = item.Key.localRotation;

                duplicateObj.transform.localScale = item.Key.localScale;
                duplicates.Add(item.Key, duplicateObj.transform);
            }
            else
                Debug.LogWarning("ObjectDuplicator cannot find parent '" + parent.name + "' for '" + item.Key.name + "'");
        }

        MeshFilter meshFilter = null;
        // All that's left now is to add individual meshes and colliders for each 
        // newly duplicated component that actually needs one
        foreach (var item in duplicates)
        {
            Renderer originalRenderer = item.Key.GetComponent<Renderer>();
            // Only CADModel-layer renderers get a mesh; Default-layer copies stay as empty
            // transforms that keep the hierarchy intact.
            if (originalRenderer != null && originalRenderer.gameObject.layer == LayerMask.NameToLayer("CADModel"))
            {
                if (originalRenderer is MeshRenderer)
                {
                    MeshFilter originalMeshFilter = item.Key.GetComponent<MeshFilter>();
                    if (originalMeshFilter != null)
                    {
                        meshFilter = item.Value.gameObject.AddComponent<MeshFilter>();
                        meshFilter.mesh = originalMeshFilter.mesh;
                    }
                }
                else if (originalRenderer is SkinnedMeshRenderer)
                {
                    meshFilter = item.Value.gameObject.AddComponent<MeshFilter>();
                    meshFilter.mesh = (originalRenderer as SkinnedMeshRenderer).sharedMesh;
                    // The copy uses the unbaked shared mesh, and its local rotation is multiplied
                    // by the original parent's local rotation.
                    item.Value.localRotation *= item.Key.parent.localRotation;
                }

                if (meshFilter != null)
                {
                    MeshRenderer meshRenderer = item.Value.gameObject.AddComponent<MeshRenderer>();
                    // Only one material is kept: the override when given, otherwise the original's
                    // first material.
                    meshRenderer.materials = matOverride ? new Material[] { matOverride } : new Material[] { originalRenderer.materials[0] };

                    if (includeColliders)
                        item.Value.gameObject.AddComponent<MeshCollider>().sharedMesh = meshFilter.mesh;
                }
            }
        }

        return rootDuplicate;
    }
}
