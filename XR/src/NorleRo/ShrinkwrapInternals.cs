/*
 * Filled from XML with a root object name and a list of name/parent entries. InitializeReferences
 * finds the root in the scene, walks its hierarchy and caches the first object matching each
 * entry; ToggleInternalObjectsVisibility then activates or deactivates every cached object. The
 * toggle acts only on objects already cached, so it does nothing before InitializeReferences has
 * run.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.External;
using XR.General;

namespace NorleRo
{
    public class ShrinkwrapInternals
    {
        [XmlAttribute("Root")]
        public string                               RootName;

        [XmlElement("InternalObject")]
        public List<ShrinkwrapInternalObject>       ArrayOfInternalObject;

        /// <summary>
        /// Keyed by the entry objects themselves, so a repeated InitializeReferences skips entries
        /// already matched and retries only the unmatched ones.
        /// </summary>
        private Dictionary<ShrinkwrapInternalObject, GameObject> DictionaryOfInternals = new Dictionary<ShrinkwrapInternalObject, GameObject>();

        public void InitializeReferences()
        {
            GameObject rootGO = GameObject.Find(RootName);
            List<GameObject> childGOs = GetChildGOs(rootGO.transform);

            foreach (var shrinkwrapInternalObject in ArrayOfInternalObject)
            {
                if (!DictionaryOfInternals.ContainsKey(shrinkwrapInternalObject))
                {
                    foreach (var childGO in childGOs)
                    {
                        // An object counts only when both its own name and its parent's name
                        // match; the first match in list order wins.
                        if (childGO.name == shrinkwrapInternalObject.Name && childGO.transform.parent.name == shrinkwrapInternalObject.Parent)
                        {
                            DictionaryOfInternals.Add(shrinkwrapInternalObject, childGO);
                            break;
                        }
                    }
                }
            }
        }

        public void ToggleInternalObjectsVisibility(bool visibility)
        {
            foreach (var internalObjectKeyValuePair in DictionaryOfInternals)
            {
                internalObjectKeyValuePair.Value.SetActive(visibility);
            }
        }

        private List<GameObject> GetChildGOs(Transform parent)
        {
            List<GameObject> childGOs = new List<GameObject>();

            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                childGOs.AddRange(GetChildGOs(child));
            }

            // Children are added before their parent, so the list is in post-order with the root
            // last.
            childGOs.Add(parent.gameObject);
            return childGOs;
        }
    }

}
