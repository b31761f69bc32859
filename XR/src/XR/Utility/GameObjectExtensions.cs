/*
 * Unity GameObject helpers for gathering components in a hierarchy, setting layers across it, and
 * switching whole branches on or off. Each one walks transforms either down to children or up to
 * parents.
 */
using System.Collections.Generic;
using UnityEngine;

namespace XR.Utility
{
    public static class GameObjectExtensions
    {
        /// <summary>
        /// Gets all components in direct children but not children children
        /// </summary>
        public static T[] GetComponentsInDirectChildren<T>(this GameObject gameObject) where T : Component
        {
            var components = new List<T>();
            for (var nChild = 0; nChild < gameObject.transform.childCount; nChild++)
            {
                // Only the first T on each direct child is taken; children without one are
                // skipped.
                var component = gameObject.transform.GetChild(nChild).GetComponent<T>();
                if (component != null)
                {
                    components.Add(component);
                }
            }
            return components.ToArray();
        }

        public static void SetLayerRecursively(this GameObject gameobject, LayerMask layer, List<Transform> transformsToExclude = null)
        {
            if (transformsToExclude == null)
            {
                transformsToExclude = new List<Transform>();
            }

            // GetComponentsInChildren includes the object itself but skips inactive children by
            // default.
            foreach (var child in gameobject.GetComponentsInChildren<Transform>())
            {
                if (!transformsToExclude.Contains(child))
                {
                    child.gameObject.layer = layer;
                }
            }
        }

        /// <summary>
        /// Finds all components taken for a game object that have the layer name provided.
        /// </summary>
        /// <typeparam name="T">A component extending game object.</typeparam>
        /// <returns>An array of the desired type extending game object</returns>
        public static T[] GetComponentsInChildrenOnLayer<T>(this GameObject gameObject, string layerName) where T : Component
        {
            var components = new List<T>();
            
            foreach (var childComponent in gameObject.GetComponentsInChildren<T>())
            {
                // NameToLayer returns -1 for an unknown name, so nothing matches in that case.
                if (childComponent.gameObject.layer == LayerMask.NameToLayer(layerName))
                {
                    components.Add(childComponent);
                }
            }

            return components.ToArray();
        }

        /// <summary>
        /// Walks up, activating each node that is off itself, until it reaches one already active
        /// in the hierarchy. For an inactive root above an active child above this inactive object,
        /// both this object and the root get switched on.
        /// </summary>
        public static void EnsureActive(this GameObject gameObject)
        {
            var go = gameObject.transform;
            while (go != null && !go.gameObject.activeInHierarchy)
            {
                if (!go.gameObject.activeSelf)
                {
                    go.gameObject.SetActive(true);
                }
                go = go.parent;
            }
        }

        /// <summary>
        /// After switching this object off, walks up and switches off each parent whose children
        /// are all inactive, stopping at the first parent that still has an active child.
        /// </summary>
        public static void DeactivateParentHierarchy(this GameObject gameObject)
        {
            gameObject.SetActive(false);

            var trans = gameObject.transform.parent;
            while (trans != null)
            {
                // keep hierarchy alive if there are live siblings
                foreach (Transform child in trans)
                {
                    if (child.gameObject.activeSelf)
                    {
                        return;
                    }
                }

                trans.gameObject.SetActive(false);
                trans = trans.parent;
            }
        }

        /// <summary>
        /// Returns the existing component when there is one, so repeated calls add at most one.
        /// </summary>
        public static T AddComponentIfMissing<T>(this GameObject go) where T : Component
        {
            return go.GetComponent<T>() == null ? go.AddComponent<T>() : go.GetComponent<T>();
        }
    }
}
