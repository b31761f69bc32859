/*
 * Serves the poseable models set up in the inspector as CADFile entries. Each request wraps a
 * definition's name, prefab and thumbnail in a new CADFile marked as a posed model. Awake sets the
 * static Instance, so the last instance to wake is the one reachable through it.
 */
using CADFile = XR.External.CADFile;
using UnityEngine;

namespace Tallafen.ProductionLayout
{
    public class PoseableModelManager : MonoBehaviour
    {
        [Header("Posed Models (All Baked Into App)")]
        [SerializeField] private PoseableModelDefinition[] _poseableModelDefinitions;

        public static PoseableModelManager Instance { get; private set; }

        public CADFile[] GetPoseableModels()
        {
            if (_poseableModelDefinitions.Length > 0)
            {
                CADFile[] availablePoseableCADFiles = new CADFile[_poseableModelDefinitions.Length];
                for (int i = 0; i < _poseableModelDefinitions.Length; i++)
                {
                    availablePoseableCADFiles[i] = GetPoseableCADFileFromDefinition(_poseableModelDefinitions[i]);
                }

                return availablePoseableCADFiles;   
            }
            
            // Returns null rather than an empty array when no definitions are set.
            return null;
        }

        public CADFile GetPoseableModelByName(string name)
        {
            for (int i = 0; i < _poseableModelDefinitions.Length; i++)
            {
                // The match is exact and case-sensitive; the first matching definition wins, and
                // null means there is no match.
                if (_poseableModelDefinitions[i].Name == name)
                {
                    return GetPoseableCADFileFromDefinition(_poseableModelDefinitions[i]);
                }
            }
                
            return null;
        }

        private CADFile GetPoseableCADFileFromDefinition(PoseableModelDefinition definition)
        {
            return new CADFile()
            {
                Name = definition.Name,
                IsPosedModel = true,
                PosedModelObject = definition.PosedModelPrefab,
                ImageSprite = definition.Thumbnail
            };
        }

        void Awake()
        {
            Instance = this;
        }
    }
}
