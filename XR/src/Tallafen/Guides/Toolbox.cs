/*
 * Abstract base that holds the tool components, activator prefabs, direction-specific sprites and
 * activator materials, while subclasses set Instance and implement equipping and use. Activators
 * are instantiated under one container, either new from a spawner or from guide data, and each is
 * registered with GuideModelsManager. Start subscribes to GuidesManager: a successful guide read
 * creates one activator per tool instance in the data, and returning to title unequips the tool.
 * UnloadTools destroys the container's children, and EquipStateChanged fires after an unequip.
 */
using Tallafen.Guides.Tether;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// Controls the instantiation of the correct tools and activators based on given data in the Toolbox prefab
    /// </summary>
	public abstract class Toolbox : MonoBehaviour
    {
        [Header("Activator Container")]
        [SerializeField] private Transform _activatorContainer;

        // Tools - Required for tooltips
        [Header("Tools")]
        [SerializeField] protected FlatScrewdriver _flatScrewdriver;
        [SerializeField] protected CombiWrench _combiWrench;
        [SerializeField] protected PhillipsScrewdriver _phillipsScrewdriver;
        [SerializeField] protected Cloth _cloth;
        [SerializeField] protected Pliers _pliers;
        [SerializeField] protected PistolGun _pistolGun;
        [SerializeField] protected AdjustableWrench _adjustableWrench;

        [Header("Activator Prefabs")]
        [SerializeField] private GameObject _flatScrewdriverClockwise;
        [SerializeField] private GameObject _flatScrewdriverAnticlockwise;
        [SerializeField] private GameObject _phillipsScrewdriverClockwise;
        [SerializeField] private GameObject _phillipsScrewdriverAnticlockwise;
        [SerializeField] private GameObject _combiWrenchObject;
        [SerializeField] private GameObject _clothObject;
        [SerializeField] private GameObject _pliersActivator;
        [SerializeField] private GameObject _pistolGunActivator;
        [SerializeField] private GameObject _adjustableWrenchActivator;

        [Header("Sprites")]
        [SerializeField] private Sprite _flatScrewdriverClockwiseSprite;
        [SerializeField] private Sprite _flatScrewdriverAnticlockwiseSprite;
        [SerializeField] private Sprite _phillipsScrewdriverClockwiseSprite;
        [SerializeField] private Sprite _phillipsScrewdriverAnticlockwiseSprite;

        [Header("Materials")]
        [SerializeField] private Material _toolActivatorMat;
        [SerializeField] private Material _linkedToolActivatorMat;

        /// <summary>
        /// The base class never assigns this; subclasses have to.
        /// </summary>
        public static Toolbox Instance { get; protected set; }

        /// <summary>
        /// Set by subclasses and cleared by RemoveEquippedTool.
        /// </summary>
        public Tool EquippedTool { get; protected set; }

        public bool ToolEquipped => EquippedTool != null;

        public Transform ToolSlot { get; protected set; }

        public Material ToolActivatorMat => _toolActivatorMat;

        public Material LinkedToolActivatorMat => _linkedToolActivatorMat;

        /// <summary>
        /// Called to let the tool know that it should be dequipped.
        /// This is called on demand.
        /// </summary>
        public void RemoveEquippedTool()
        {
            if (EquippedTool != null)
            {
                // The tool is told to unequip before the reference is dropped.
                EquippedTool.SetEquippedState(false, false);
            }

            EquippedTool = null;

            // Fires even when nothing was equipped.
            EquipStateChanged?.Invoke();
        }

        /// <summary>
        /// Called by interacting with a ToolPartSpawner
        /// </summary>
        public ToolActivator CreateNewToolActivator(ActivatorType type)
        {
            // A new activator is initialised by type alone, unlike the data path, which also
            // passes an instance index.
            ToolActivator activator = Instantiate(GetToolActivatorPrefab(type), _activatorContainer).GetComponent<ToolActivator>();
            activator.InitialiseAsNew(type);

            // Registering with GuideModelsManager adds the activator to its loaded objects.
            GuideModelsManager.Instance.AddToLoadedObjects(activator);

            return activator;
        }

        /// <summary>
        /// Called when a new Guide is being presented
        /// </summary>
        public ToolActivator CreateToolActivatorFromData(ActivatorType type, int instanceIndex)
        {
            ToolActivator activator = Instantiate(GetToolActivatorPrefab(type), _activatorContainer).GetComponent<ToolActivator>();
            // instanceIndex is the position in the tool's Instances list, as passed by
            // CreateStartingActivators.
            activator.InitialiseFromData(type, instanceIndex);

            GuideModelsManager.Instance.AddToLoadedObjects(activator);

            return activator;
        }

        public GameObject GetToolActivatorPrefab(ActivatorType type)
        {
            // Unmapped types give null, which the create methods pass straight to Instantiate.
            switch (type)
            {
                case ActivatorType.FlatScrewdriverClockwise:
                    return _flatScrewdriverClockwise;
                case ActivatorType.FlatScrewdriverAntiClockwise:
                    return _flatScrewdriverAnticlockwise;
                case ActivatorType.Combiwrench:
                    return _combiWrenchObject;
                case ActivatorType.PhillipsScrewdriverClockwise:
                    return _phillipsScrewdriverClockwise;
                case ActivatorType.PhillipsScrewdriverAntiClockwise:
                    return _phillipsScrewdriverAnticlockwise;
                case ActivatorType.Cloth:
                    return _clothObject;
                case ActivatorType.Pliers:
                    return _pliersActivator;
                case ActivatorType.PistolGun:
                    return _pistolGunActivator;
                case ActivatorType.AdjustableWrench:
                    return _adjustableWrenchActivator;
                default:
                    return null;
            }
        }

        public Sprite ToolSprite(GuidesTool tool)
        {
            // Searches only direct children and returns the sprite of the first Tool whose
            // ToolType matches.
            foreach (Transform tr in transform)
            {
                if (tr.GetComponent<Tool>() && tr.GetComponent<Tool>().ToolType == tool)
                {
                    return tr.GetComponent<Tool>().ToolSprite;
                }
            }

            // When no child matches, it logs an error and returns null.
            Debug.LogError($"No sprite found for tool: {tool}");
            return null;
        }

        public Sprite ToolSprite(ActivatorType activator)
        {
            // Screwdrivers have clockwise and anticlockwise activators, so they use dedicated
            // sprites. The others defer to the child Tool lookup; for example,
            // ActivatorType.Pliers maps to GuidesTool.Pliers and then to the first child with that
            // type.
            switch (activator)
            {
                case ActivatorType.FlatScrewdriverClockwise:
                    return _flatScrewdriverClockwiseSprite;
                case ActivatorType.FlatScrewdriverAntiClockwise:
                    return _flatScrewdriverAnticlockwiseSprite;
                case ActivatorType.PhillipsScrewdriverClockwise:
                    return _phillipsScrewdriverClockwiseSprite;
                case ActivatorType.PhillipsScrewdriverAntiClockwise:
                    return _phillipsScrewdriverAnticlockwiseSprite;
                case ActivatorType.Cloth:
                    return ToolSprite(GuidesTool.Cloth);
                case ActivatorType.Combiwrench:
                    return ToolSprite(GuidesTool.Combiwrench);
                case ActivatorType.Pliers:
                    return ToolSprite(GuidesTool.Pliers);
                case ActivatorType.AdjustableWrench:
                    return ToolSprite(GuidesTool.AdjustableWrench);
                case ActivatorType.PistolGun:
                    return ToolSprite(GuidesTool.PistolGun);
                default:
                    return null;
            }
        }

        // Called when unloading a Guide
        public void UnloadTools()
        {
            // Destroy takes effect at the end of the frame, so the children stay under the
            // container until then.
            foreach (Transform tform in _activatorContainer)
            {
                Destroy(tform.gameObject);
            }
        }

        private void CreateStartingActivators()
        {
            // _guidesManager is set in Start, which also subscribes this method, so it only runs
            // after Start.
            GuideDataManager managerData = _guidesManager.DataManager;
            for (int i = 0; i < managerData.Tools.Count; i++)
            {
                for (int j = 0; j < managerData.Tools[i].Instances.Count; j++)
                {
                    // Each tool's Name must exactly match an ActivatorType member, or Enum.Parse
                    // throws. A tool "Pliers" with 3 instances yields three Pliers activators with
                    // indices 0, 1 and 2.
                    CreateToolActivatorFromData((ActivatorType)System.Enum.Parse(typeof(ActivatorType), managerData.Tools[i].Name), j);
                }
            }
        }

        protected virtual void Start()
        {
            _guidesManager = GuidesManager.Instance;
            // Activators made for one guide stay in the container until UnloadTools runs, and each
            // later successful read adds more.
            _guidesManager.OnGuideReadSuccessful += CreateStartingActivators;
            _guidesManager.OnReturnToTitle += RemoveEquippedTool;
        }

        protected virtual void OnDestroy()
        {
            // Removes the same handlers that Start added; this relies on Start having run so that
            // _guidesManager is set.
            _guidesManager.OnGuideReadSuccessful -= CreateStartingActivators;
            _guidesManager.OnReturnToTitle -= RemoveEquippedTool;
        }

        private GuidesManager _guidesManager;

        // Events
        public System.Action EquipStateChanged;

        // Interface methods
        public abstract void EquipTool(GuidesTool tool);
        public abstract void UseTool(GuidesTool tool, ToolActivator activator);

        /// <summary>
        /// Used during automatic playback and takes only the activator, leaving the subclass to
        /// work out which tool applies.
        /// </summary>
        public abstract void UseToolForAutoPlayback(ToolActivator activator);
    }
}
