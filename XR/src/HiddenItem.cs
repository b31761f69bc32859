/*
 * Declares Hide and Show entry points beside mesh renderer, collider and quad-tree item fields.
 */
using UnityEngine;
using XR.QuadTree;

public class HiddenItem: MonoBehaviour
{
    MeshRenderer _renderer;
    Collider _collider;
    QuadTreeItem _quadTreeItem;

    public void Hide()
    {
    }
    public void Show()
    {
    }
}
