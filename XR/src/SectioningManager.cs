/*
 * Swaps the materials of CAD model renderers for sectioning-capable copies and restores them
 * afterwards. Initialise walks every MeshRenderer under the given roots on the CADModel layer.
 * Renderers using the point cloud shader get a property block that turns _PerformSectioning on.
 * The others get per-slot replacement materials built from the serialized shader lookups, with
 * each renderer's original array kept. EndSectioning undoes both and empties every cache. Start
 * must have run first, because it builds the property blocks and the lookup table keyed by shader
 * instance ID.
 */
using System.Collections.Generic;
using Solrelia.Sectioning;
using UnityEngine;

public class SectioningManager : MonoBehaviour
{
    [SerializeField] private Shader _pointCloudShader;

    [Header("Sectioning Material Lookups")]
    [SerializeField]
    private List<SectioningMaterialLookup> _sectioningMaterialLookups = default;

    public bool IsSectioningOn { get; private set; }

    /// <summary>
    /// Instance ID of _pointCloudShader, set in Start; it is -1 before then.
    /// </summary>
    private int _pointCloudShaderInstance = -1;

    private readonly HashSet<MeshRenderer> _renderers = new HashSet<MeshRenderer>();
    private readonly HashSet<MeshRenderer> _pointCloudRenderers = new HashSet<MeshRenderer>();
    private readonly Dictionary<MeshRenderer, Material[]> _renderMaterials = new Dictionary<MeshRenderer, Material[]>();
    /// <summary>
    /// Maps each original material to its replacement, or to itself when none exists, so a material
    /// shared by many renderers is copied only once per session.
    /// </summary>
    private readonly Dictionary<Material, Material> _materialPairings = new Dictionary<Material, Material>();

    private Dictionary<int, SectioningMaterialLookup> _sectioningMaterialLookupsCollection =
      new Dictionary<int, SectioningMaterialLookup>();

    private const string BASE_COLOUR_PROPERTY_NAME = "_BaseColor";
    
    private const string ALPHA_CLIP_PROPERTY_NAME = "_AlphaClip";
    private const string ALPHA_TEST_PROPERTY_NAME = "_ALPHATEST_ON";
    private const string ALPHA_TO_MASK_PROPERTY_NAME = "_AlphaToMask";
    private const string ALPHA_CLIP_THRESHOLD_PROPERTY_NAME = "_Cutoff";
    private const float ALPHA_CLIP_THRESHOLD_VALUE = 0.005f;

    private const string PERFORM_SECTIONING_SHADER_STRING = "_PerformSectioning";
    private const string RENDER_FACE_SHADER_STRING = "_Cull";

    private bool _isDoubleSided;

    private MaterialPropertyBlock _sectioningMaterialPropertyBlock;
    private MaterialPropertyBlock _clearSectioningMaterialPropertyBlock;

    public void Initialise(Transform[] modelRoots)
    {
      // Restores any earlier session first, so the arrays recorded below are true originals rather
      // than earlier replacements.
      if (IsSectioningOn)
      {
        EndSectioning();
      }

      int cadModelLayer = LayerMask.NameToLayer("CADModel");
      _isDoubleSided = ApplicationManager.Instance.IsDoubleSided;

      foreach (Transform root in modelRoots)
      {
        foreach (MeshRenderer modelRenderer in root.GetComponentsInChildren<MeshRenderer>())
        {
          // Renderers off the CADModel layer or without materials are left untouched.
          if (modelRenderer.gameObject.layer == cadModelLayer &&
              modelRenderer.sharedMaterials.Length > 0)
          {
            ReplaceRendererMaterials(modelRenderer);
          }
        }
      }

      IsSectioningOn = true;
    }

    public void EndSectioning()
    {
      if (IsSectioningOn)
      {
        IsSectioningOn = false;

        foreach (MeshRenderer renderer in _renderers)
        {
          ResetRendererMaterials(renderer);
        }

        foreach (MeshRenderer renderer in _pointCloudRenderers)
        {
          renderer.SetPropertyBlock(_clearSectioningMaterialPropertyBlock);
        }
      }

      // Caches are cleared even when sectioning was off, so a new Initialise always starts from
      // empty collections.
      _renderers.Clear();
      _pointCloudRenderers.Clear();
      _renderMaterials.Clear();
      _materialPairings.Clear();
    }

    private void ReplaceRendererMaterials(MeshRenderer renderer)
    {
      Material[] materials = renderer.sharedMaterials;
      bool validMaterialCollection;
      bool pointCloudMaterialCollection;
      CheckRendererMaterials(ref materials, out validMaterialCollection, out pointCloudMaterialCollection);

      if (!validMaterialCollection)
      {
        return;
      }

      // A renderer with any non-outline slot on the point cloud shader gets only the property
      // block, and its materials stay as they are.
      if (pointCloudMaterialCollection)
      {
        renderer.SetPropertyBlock(_sectioningMaterialPropertyBlock);
        _pointCloudRenderers.Add(renderer);
      }
      else
      {
        Material[] _swapMaterials = renderer.sharedMaterials;
        // The array read before any swap is stored so ResetRendererMaterials can put it back. Add
        // throws if the same renderer is processed twice in one session.
        _renderMaterials.Add(renderer, materials);
        _renderers.Add(renderer);

        for (int i = 0; i < materials.Length; i++)
        {         
          // Outline materials keep their slots; every other slot takes the replacement for its
          // original, or keeps the original when no replacement exists.
          if (!materials[i].name.StartsWith("OutlineMask") && !materials[i].name.StartsWith("OutlineFill"))
          {
            if (_materialPairings.ContainsKey(materials[i]))
            {
              _swapMaterials[i] = _materialPairings[materials[i]];
            }
            else
            {
              // A null result means no lookup matched, so the original is paired with itself and
              // reused.
              Material sectioningMaterial = GetSectioningMaterialReplacement(ref materials[i]) ?? materials[i];
              _swapMaterials[i] = sectioningMaterial;
              _materialPairings.Add(materials[i], sectioningMaterial);
            }
          }
        }
        renderer.SetSharedMaterials(new List<Material>(_swapMaterials));        
      }
    }

    private void ResetRendererMaterials(MeshRenderer renderer)
    {
      // Works only for renderers recorded by ReplaceRendererMaterials; an unknown renderer throws
      // KeyNotFoundException.
      renderer.sharedMaterials = _renderMaterials[renderer];
    }

    private void CheckRendererMaterials(ref Material[] materials, out bool validMaterialCollection,
                                        out bool pointCloudMaterialCollection)
    { 
      // Valid means at least one slot is not an outline material. Point cloud means at least one
      // such slot uses the point cloud shader. Outline-only or empty arrays stay invalid and are
      // skipped.
      validMaterialCollection = false;
      pointCloudMaterialCollection = false;

      foreach (Material material in materials)
      {
        int shaderInstance = material.shader.GetInstanceID();

        if (!material.name.StartsWith("OutlineMask") && !material.name.StartsWith("OutlineFill"))
        {
          if (shaderInstance == _pointCloudShaderInstance)
          {
            pointCloudMaterialCollection = true;
          }

          validMaterialCollection = true;
        }
      }
    }

    private Material GetSectioningMaterialReplacement(ref Material materialToReplace)
    {
      Material sectioningMaterialReplacement = null;
      int shaderInstanceID = materialToReplace.shader.GetInstanceID();

      if (shaderInstanceID == _pointCloudShaderInstance)
      {
        // Point cloud materials are copied unchanged and then get the common sectioning settings
        // below.
        sectioningMaterialReplacement = Instantiate(materialToReplace);
      }
      else
      {
        SectioningMaterialLookup materialLookup = null;
        // Shaders with no lookup leave the result null, so the caller keeps the original material.
        _sectioningMaterialLookupsCollection.TryGetValue(shaderInstanceID, out materialLookup);

        if (materialLookup != null)
        {
          // Opaque only when the base colour alpha is exactly 1; an alpha of 0.99 picks the
          // transparent template.
          bool materialIsOpaque = materialToReplace.GetColor(BASE_COLOUR_PROPERTY_NAME).a == 1;

          sectioningMaterialReplacement = Instantiate(materialIsOpaque
            ? materialLookup.ReplacementOpaqueMaterial
            : materialLookup.ReplacementTransparentMaterial);

          // Properties that exist in both shaders are copied from the original onto the
          // instantiated template.
          sectioningMaterialReplacement.CopyMatchingPropertiesFromMaterial(materialToReplace);

          // For a model not marked double-sided, opaque replacements set _Cull to 0, which is
          // CullMode.Off, so back faces are drawn too.
          if (!_isDoubleSided & materialIsOpaque)
          {
            sectioningMaterialReplacement.SetInt(RENDER_FACE_SHADER_STRING, 0);
          }
        }
      }

      if (sectioningMaterialReplacement != null)
      {
        // Every replacement turns sectioning on and enables alpha clipping with a 0.005 cutoff,
        // along with the _ALPHATEST_ON keyword.
        sectioningMaterialReplacement.SetInt(PERFORM_SECTIONING_SHADER_STRING, 1);
        sectioningMaterialReplacement.SetInt(ALPHA_CLIP_PROPERTY_NAME, 1);
        sectioningMaterialReplacement.SetFloat(ALPHA_CLIP_THRESHOLD_PROPERTY_NAME, ALPHA_CLIP_THRESHOLD_VALUE);
        sectioningMaterialReplacement.EnableKeyword(ALPHA_TEST_PROPERTY_NAME);
      }

      return sectioningMaterialReplacement;
    }

    // Start is called before the first frame update
    private void Start()
    {
      // Get general point cloud shader instance
      _pointCloudShaderInstance = _pointCloudShader.GetInstanceID();

      // Instantiate variables
      _sectioningMaterialPropertyBlock = new MaterialPropertyBlock();
      _sectioningMaterialPropertyBlock.SetInt(PERFORM_SECTIONING_SHADER_STRING, 1);

      _clearSectioningMaterialPropertyBlock = new MaterialPropertyBlock();
      _clearSectioningMaterialPropertyBlock.SetInt(PERFORM_SECTIONING_SHADER_STRING, 0);

      // Connect original shaders with their sectioning material lookups
      if (_sectioningMaterialLookups != null)
      {
        foreach (SectioningMaterialLookup lookup in _sectioningMaterialLookups)
        {
          int originalShader = lookup.OriginalShader.GetInstanceID();
          // Add throws if two lookups name the same original shader.
          _sectioningMaterialLookupsCollection.Add(originalShader, lookup);
        }
      }
    }
}
