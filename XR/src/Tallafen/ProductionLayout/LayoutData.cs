/*
 * Holds shared layout types. LayoutData is a scene singleton that maps library names to sprites
 * and falls back to a default sprite and colour. LayoutModelInstance is the base class for placed
 * models. It finds a descendant transform from a name path by first climbing to the named root and
 * then descending child by child, and it returns the CAD file of either known subtype. The
 * teleport classes describe XML with repeated area and point elements whose coordinates are kept
 * as attribute strings.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;
using XR.External;

namespace Tallafen.ProductionLayout
{
    public class LayoutData : MonoBehaviour
    {
        [Serializable]
        public struct LibrarySprite
        {
            public string libName;
            public Sprite libSprite;
        }

        [SerializeField] private LibrarySprite[] librarySprites;

        [SerializeField] private Sprite fallbackSprite;

        [SerializeField] private Color fallbackColour = Color.white;


        /// <summary>
        /// Assigned in Awake, so it stays null until an instance has awoken, and a later instance
        /// replaces an earlier one.
        /// </summary>
        public static LayoutData Instance { get; private set; }

        /// <summary>
        /// The first entry with a matching name wins and is tinted white; an unmatched name gets
        /// the fallback sprite and fallback colour.
        /// </summary>
        public Sprite GetSpriteForLibaray(string libName, out Color colour)
        {
            colour = Color.white;

            foreach (var entry in librarySprites)
            {
                if (entry.libName == libName)
                {
                    return entry.libSprite;
                }
            }

            colour = fallbackColour;
            return fallbackSprite;
        }

        private void Awake()
        {
            Instance = this;
        }
    }


    public abstract class LayoutModelInstance : MonoBehaviour
    {
        public int InstanceId;

        public Transform GetMeshByName(string[] meshPath)
        {
            // get the root gameObject
            Transform transform = base.transform;
            // Starts at this object itself and climbs the ancestors until one is named like the
            // first path element.
            while (transform != null && transform.name != meshPath[0])
            {
                transform = transform.parent;
            }

            // The check after the loop separates "found the root" from "ran off the top of the
            // hierarchy".
            if (transform == null || transform.name != meshPath[0])
            {
                return null;
            }

            for (int i = 1; i < meshPath.Length; ++i)
            {
                bool found = false;
                // Children are scanned from last to first, so when siblings share a name, the last
                // matching sibling is the one taken.
                for (int j = transform.childCount - 1; !found && j >= 0; --j)
                {
                    if (transform.GetChild(j).name == meshPath[i])
                    {
                        transform = transform.GetChild(j);
                        found = true;
                    }
                }
                if (!found)
                {
                    return null;
                }
            }
            return transform;
        }

        /// <summary>
        /// Any other subtype gives null.
        /// </summary>
        public CADFile GetCADFile()
        {
            if (this is ComponentInstance)
            {
                return (this as ComponentInstance).CADFile;
            }

            if (this is SceneryAssembly)
            {
                return (this as SceneryAssembly).CadFile;
            }

            return null;
        }
    }

    public class LayoutTeleport
    {
        [XmlElement("area")] public LayoutTeleportArea[] area;

        [XmlElement("point")] public LayoutTeleportPoint[] point;
    }

    public class LayoutTeleportArea
    {
        [XmlAttribute] public string cornerA;
        [XmlAttribute] public string cornerB;
    }

    public class LayoutTeleportPoint
    {
        [XmlAttribute] public string Position;
    }
}
