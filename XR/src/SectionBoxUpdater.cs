/*
 * Pushes a box-shaped clipping volume to shaders through global properties and the CLIP_BOX
 * keyword, which is on while the component is enabled. UpdateSectioning reads six side transforms
 * in pairs and centres the visible box between them. It then publishes the box's world centre,
 * three unit axes taken from the paired side origins, and the world distance between each pair of
 * sides. It must be called again whenever a side moves.
 */
using UnityEngine;

public class SectionBoxUpdater : MonoBehaviour
{
    [SerializeField] private Transform _sectioningBox = default;
    /// <summary>
    /// Sides are paired as 0/1, 2/3 and 4/5, so both arrays need six entries.
    /// </summary>
    [SerializeField] private Transform[] _sectioningBoxSides = new Transform[6];
    [SerializeField] private Transform[] _sectioningBoxSideOrigins = new Transform[6];

    private Transform _manipulationBoxRoot = default;

    private const string SECTION_CENTRE = "_SectionCentre";
    private const string SECTION_DIR_X = "_SectionDirX";
    private const string SECTION_DIR_Y = "_SectionDirY";
    private const string SECTION_DIR_Z = "_SectionDirZ";
    private const string SECTION_SCALE = "_SectionScale";

    private bool _state;

    public void SetSectioningState(bool state)
    {
        _state = state;
    }

    public void SetManipulationBoxRoot(Transform manipulationBoxRoot)
    {
        _manipulationBoxRoot = manipulationBoxRoot;
    }

    public void UpdateSectioning()
    {
        // Centre
        float xPos = (_sectioningBoxSides[0].localPosition.x + _sectioningBoxSides[1].localPosition.x) * 0.5f;
        float yPos = (_sectioningBoxSides[2].localPosition.z + _sectioningBoxSides[3].localPosition.z) * 0.5f;
        float zPos = (_sectioningBoxSides[4].localPosition.y + _sectioningBoxSides[5].localPosition.y) * 0.5f;
        _sectioningBox.localPosition = new Vector3(xPos, zPos, yPos);
        // Shaders receive the world-space centre, not the local one set above.
        Shader.SetGlobalVector(SECTION_CENTRE, _sectioningBox.position);

        // Axis
        var xNormalizedDiff = (_sectioningBoxSideOrigins[0].position - _sectioningBoxSideOrigins[1].position)
            .normalized;
        float xDist = Vector3.Distance(_sectioningBoxSides[0].position, _sectioningBoxSides[1].position);
        Shader.SetGlobalVector(SECTION_DIR_X, xNormalizedDiff);

        var yNormalizedDiff = (_sectioningBoxSideOrigins[2].position - _sectioningBoxSideOrigins[3].position)
            .normalized;
        float yDist = Vector3.Distance(_sectioningBoxSides[2].position, _sectioningBoxSides[3].position);
        // Pair 2/3 drives _SectionDirZ and pair 4/5 drives _SectionDirY, matching the axis order
        // used for the centre.
        Shader.SetGlobalVector(SECTION_DIR_Z, yNormalizedDiff);

        var zNormalizedDiff = (_sectioningBoxSideOrigins[4].position - _sectioningBoxSideOrigins[5].position)
            .normalized;
        float zDist = Vector3.Distance(_sectioningBoxSides[4].position, _sectioningBoxSides[5].position);
        Shader.SetGlobalVector(SECTION_DIR_Y, zNormalizedDiff);

        // Scale uses the same mapping as the centre: pair 0/1 is x, pair 4/5 is y and pair 2/3 is
        // z.
        Shader.SetGlobalVector(SECTION_SCALE, new Vector3(xDist, zDist, yDist));

        // World distances are divided by this object's x scale so the box's local scale reproduces
        // them. For example, a 2 m gap under a 0.5 scale gives a local size of 4.
        float scale = transform.lossyScale.x;
        _sectioningBox.localScale = new Vector3(xDist / scale, zDist / scale, yDist / scale);
    }

    private void OnEnable()
    {
        Shader.EnableKeyword("CLIP_BOX");
    }

    private void OnDisable()
    {
        Shader.DisableKeyword("CLIP_BOX");
    }

    // Start is called before the first frame update
    private void Start()
    {
        Shader.EnableKeyword("CLIP_BOX");
    }
}
