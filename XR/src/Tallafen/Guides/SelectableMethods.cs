/*
 * Sets whether a guides object must be selected by forwarding the flag to its concrete type.
 * Components, assembly nodes and groups each receive it, and any other object type is left
 * unchanged.
 */
using Tallafen.Guides.AssemblyGroups;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// Contains the menu options for objects that inherit from IGuideSelectable.
    /// </summary>
    public static class SelectableMethods
    {
        public static void SetSelectionRequirement(GuidesObject guidesObject, bool isRequired)
        {
            // The check only logs, and the switch still runs, so what happens is decided by
            // ObjectType alone.
            if (!(guidesObject is IGuideSelectable))
            {
                Debug.LogErrorFormat("You can't set a selection requirement on {0} as it is not a selectable object.", guidesObject.Name);
            }
            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.Component:
                    guidesObject.AsComponent.SetSelectionRequirement(isRequired);
                    return;
                case GuideObjectType.AssemblyNode:
                    guidesObject.AsAssemblyNode.SetSelectionRequirement(isRequired);
                    return;
                case GuideObjectType.AssemblyNodeGroup:
                    guidesObject.AsGroup.SetSelectionRequirement(isRequired);
                    return;
                default:
                    return;
            }
        }
    }
}
