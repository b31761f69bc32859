/*
 * Keeps a scene-wide registry of AlignableObject components and switches their plane collision on
 * and off as a group. The last instance to run Awake becomes the static Instance. Each
 * EnableAlignment call turns plane collision on for every registered object except the ones being
 * aligned, and DisableAlignment turns it off for all of them. The active flag pairs these calls,
 * so a second enable is ignored until a disable runs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

namespace Solrelia.Alignment
{
    public class AlignmentSnappingManager : MonoBehaviour
    {
        [SerializeField] private GameObject SnappingPlane;
        public static AlignmentSnappingManager Instance => instance;
        private Transform RightHand;

        private static AlignmentSnappingManager instance;
        List<AlignableObject> alignableObjects = new();
        private bool active;
        private void Awake()
        {
            instance = this;
        }
        public GameObject GetSnappingPlane()
        {
            return SnappingPlane;
        }
        public void AddAlignableObject(AlignableObject alignableObject)
        {
            alignableObjects.Add(alignableObject);
        }
        /// <summary>
        /// Duplicates can be added, and each call here removes only the first matching entry.
        /// </summary>
        public void RemoveAlignableObject(AlignableObject alignableObject)
        {
            // Find the object to remove
            for (int i = 0; i < alignableObjects.Count; i++)
            {
                if (alignableObjects[i] == alignableObject)
                {
                    // remove the alignable object when found
                    alignableObjects.RemoveAt(i);
                    break;
                }
            }
        }
        public void EnableAlignment(GameObject AligningObject)
        {
            // While alignment is active, later calls are ignored. The objects excluded by the
            // first call stay excluded until DisableAlignment runs.
            if (active)
                return;
            active = true;

            for (int i = 0; i < alignableObjects.Count; i++)
            {
                //enable object if its not the main object
                if (alignableObjects[i].gameObject != AligningObject)
                {
                    alignableObjects[i].EnablePlaneCollision();
                }
            }

        }
        public void EnableAlignment(List<GameObject> AligningObjects)
        {
            if (active)
                return;
            active = true;
            
            for (int i = 0; i < alignableObjects.Count; i++)
            {
                // Find the object in the list
                bool found = false;
                for (int j = 0; j < AligningObjects.Count; j++)
                {
                    // This compares the parent of each alignable, not the alignable's own
                    // GameObject, so the list entries should be model roots. Every registered
                    // object must have a parent for this lookup.
                    if (alignableObjects[i].transform.parent.gameObject == AligningObjects[j]) // if the parent model is in the list
                    {
                        found = true;
                        break;
                    }
                }

                //enable object if its not the main object
                if (!found)
                {
                    alignableObjects[i].EnablePlaneCollision();
                }
            }

        }
        public void DisableAlignment()
        {
            if (!active)
                return;
            for (int i = 0; i < alignableObjects.Count; i++)
            {
                alignableObjects[i].DisablePlaneCollision();
            }
            active = false;
        }
        public Transform GetRightHand()
        {
            // Unity's bool conversion treats a destroyed Transform as false, so callers get a real
            // null instead of a destroyed reference.
            if (RightHand)
            {
                return RightHand;
            }
            else
            {
                return null;
            }
        }
    }
}
