/*
 * Toggles one material slot of this object's renderer between its original material and a
 * transparent one on each selection. Awake builds both material arrays once, and each toggle
 * assigns one whole array or the other.
 */
using UnityEngine;
using XR.General;

[RequireComponent(typeof(Collider))]
public class SceneObjectMaterialChange : MonoBehaviour, ISelectionHandler
{
    [SerializeField]
    private Material _transparentMaterial;
    [SerializeField]
    private int _materialToSwapIndex;
    private Material _originalMaterialToSwap;

    private Renderer _renderer;
    private Material[] _originalMaterials;
    private Material[] _swapMaterials;

    [SerializeField]
    private bool _isSwapped;

    void Awake()
    {
        _renderer = GetComponent<Renderer>();
        _originalMaterials = _renderer.materials;
        var totalMaterialLength = _originalMaterials.Length;
        _swapMaterials = new Material[ totalMaterialLength ];
        for (int i = 0; i < totalMaterialLength; i++)
        {
            _swapMaterials[i] = _originalMaterials[i];
        }
        // Only the slot at _materialToSwapIndex differs between the two arrays; an index outside
        // the renderer's material count throws here.
        _swapMaterials[_materialToSwapIndex] = _transparentMaterial;
    }

    private void SwapMaterial()
    {
        // Flipping first means a serialized _isSwapped of true makes the first selection show the
        // originals.
        _isSwapped = !_isSwapped;
        _renderer.materials = _isSwapped ? _swapMaterials : _originalMaterials;
    }

    public void OnSelect(IGazeRay gazeRay = null)
    {
        SwapMaterial();
    }
}
