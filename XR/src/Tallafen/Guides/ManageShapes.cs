/*
 * ShapesManager is a scene singleton that keeps a name-keyed library of shape prefabs, spawns
 * GuideShape instances under one container and fades shape, line and area materials when steps
 * change. Start builds the library from the serialized array, registers as a step monitor and
 * subscribes to successful guide reads. Each read runs a coroutine that sets thumbnails and then
 * spawns every saved shape instance one at a time. As a step monitor, loading a step starts the
 * fade-in coroutine, and unloading stops it and zeroes the shape and area material values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.Utility;

namespace Tallafen.Guides
{
    /// <summary>
    /// Used to manage the loading, unloading, adding of Shapes to the Shape Library, and placement of shapes in the UI.
    /// </summary>
    public class ShapesManager : MonoBehaviour, IStepMonitor
    {
        // Public Fields
        public Action<bool> OnFadeCoroutineChange;

        // Serialised Fields
        [SerializeField] private GuidesManager _guidesManager;
        [SerializeField] private GuideModelsManager _modelsManager;
        /// <summary>
        /// Every spawned shape is parented here, and UnloadAllShapes destroys all of its children.
        /// </summary>
        [SerializeField] private GameObject _shapeContainer;
        [Header("Shape Library")]
        [Tooltip("Add prefabs to the Shape Library to make them available as shapes.")]
        [SerializeField]
        private Shape[] _shapes;
        [Header("Materials")]
        [SerializeField] private List<Material> _shapeMaterials;
        /// <summary>
        /// AddMaterialToList appends to this list, so materials added at runtime join the area
        /// fade-in and the reset to zero.
        /// </summary>
        [SerializeField] private List<Material> _areaMaterials;
        /// <summary>
        /// Line materials are only faded in, and UnloadAStep does not reset them.
        /// </summary>
        [SerializeField] private List<Material> _lineMaterials;

        // Private Fields
        private ProductionLayout.ProductionLayoutManager _productionLayoutManager;
        /// <summary>
        /// Keyed by Shape.Name and filled once in Start; lookups by a name that is not in the
        /// library are skipped.
        /// </summary>
        private Dictionary<string, Shape> _shapeLibrary = new Dictionary<string, Shape>();
        private Coroutine _materialFadeRoutine;
        /// <summary>
        /// Works as a handshake: ManageShapeLoad sets it false before each load, the load sets it
        /// true, and the WaitUntil then lets the next load run.
        /// </summary>
        private bool _shapeLoaded = true;
        private bool _startingShapesLoaded;
        /// <summary>
        /// Lets UnloadAStep stop the fade only while it is still running.
        /// </summary>
        private bool _fadeCoroutineRunning;

        // Public Static Properties
        public static ShapesManager Instance { get; private set; }

        // Public Properties
        public Dictionary<string, Shape> ShapeLibrary => _shapeLibrary;

        public System.Collections.ObjectModel.ReadOnlyCollection<Material> ShapeMaterials
            => _shapeMaterials.AsReadOnly();

        public System.Collections.ObjectModel.ReadOnlyCollection<Material> AreaMaterials
            => _areaMaterials.AsReadOnly();

        public bool StartingShapesLoaded => _startingShapesLoaded;

        // Private Properties
        private GuideDataManager _dataManager
        {
            get { return _guidesManager.DataManager; }
        }

        /// <summary>
        /// Goes from 0 to 1 during each fade-in and ends at exactly 1.
        /// </summary>
        public float FadeProgress { get; private set; }

        // Public Methods

        public GuideShape LoadNewShape(Shape shapeToLoad)
        {
            // The prefab must carry a GuideShape component, because the component is fetched and
            // initialised straight away.
            GameObject shapeObject = Instantiate(shapeToLoad.Prefab, _shapeContainer.transform);
            GuideShape guideShape = shapeObject.GetComponent<GuideShape>();
            // New shapes are initialised from the library entry, while shapes loaded from data use
            // InitialiseFromData with an instance index instead.
            guideShape.InitialiseAsNew(shapeToLoad.Name, shapeToLoad);
            GuideModelsManager.Instance.AddToLoadedObjects(shapeObject.GetComponent<GuideShape>());
            _shapeLoaded = true;

            return guideShape;
        }

        public GuideShape LoadShapeFromData(Shape shapeToLoad, int instanceIndex)
        {
            GameObject shapeObject = Instantiate(shapeToLoad.Prefab, _shapeContainer.transform);
            GuideShape guideShape = shapeObject.GetComponent<GuideShape>();
            // instanceIndex is the position in the saved shape's ShapeInstances list, as passed by
            // ManageShapeLoad.
            guideShape.InitialiseFromData(shapeToLoad.Name, instanceIndex);
            GuideModelsManager.Instance.AddToLoadedObjects(shapeObject.GetComponent<GuideShape>());
            _shapeLoaded = true;

            return guideShape;
        }

        public void AddShapeToData(GuideShape shapeObject, Shape shapeClass)
        {
            _dataManager.CreateNewShapeData(shapeObject, shapeClass);
        }

        /// <summary>
        /// Destroys the Shape GameObjects loaded into the scene.
        /// </summary>
        public void UnloadAllShapes()
        {
            // Unity defers Destroy to the end of the frame, so the children can be enumerated
            // while they are queued for destruction; the library itself is left unchanged.
            foreach (Transform childShape in _shapeContainer.transform)
            {
                Destroy(childShape.gameObject);
            }
        }

        public void AddMaterialToList(Material mat)
        {
            _areaMaterials.Add(mat);
        }

        // Private Methods
        /// <summary>
        /// Manages the load of shape instances once the guide has been read.
        /// </summary>
        void LoadStartingShapes()
        {
            // Each guide read loads its own starting shapes. The flag is reset before the load
            // starts, so a load that ends at once still leaves it true.
            _startingShapesLoaded = false;
            StartCoroutine(ManageShapeLoad());
        }

        IEnumerator ManageShapeLoad()
        {
            // The first pass gives every saved shape with a library match its thumbnail sprite
            // before any instance spawns, and names with no match are skipped.
            for (int i = 0; i < _dataManager.Shapes.Count; i++)
            {
                string shapeName = _dataManager.Shapes[i].Name;
                if (ShapeLibrary.ContainsKey(shapeName))
                {
                    _dataManager.Shapes[i].SetThumbnail(ShapeLibrary[shapeName].Sprite);
                }
            }

            for (int i = 0; i < _dataManager.Shapes.Count; i++)
            {
                // The second pass spawns the instances, skipping shapes with a null or empty list.
                // For example, a saved Arrow with two instances loads indices 0 and 1, while a
                // shape whose name is not in the library loads nothing.
                if (_dataManager.Shapes[i].ShapeInstances != null && _dataManager.Shapes[i].ShapeInstances.Count > 0)
                {
                    for (int j = 0; j < _dataManager.Shapes[i].ShapeInstances.Count; j++)
                    {
                        if (ShapeLibrary.ContainsKey(_dataManager.Shapes[i].Name))
                        {
                            _shapeLoaded = false;
                            LoadShapeFromData(_shapeLibrary[_dataManager.Shapes[i].Name], j);
                            // Suspends until the load just started has set _shapeLoaded, so
                            // instances spawn strictly in order.
                            yield return new WaitUntil(() => _shapeLoaded == true);
                        }
                    }
                }
            }

            // Set only after every instance has been spawned, which is what StartingShapesLoaded
            // reports.
            _startingShapesLoaded = true;
        }

        IEnumerator FadeMaterialsIn()
        {
            OnFadeCoroutineChange?.Invoke(true);
            _fadeCoroutineRunning = true;

            float elapsedTime = 0f;
            // elapsedTime advances 1.5 times faster than real time, so reaching maxTime 2 takes
            // about 1.33 seconds; after 0.5 s, elapsedTime is 0.75 and the curve is sampled at
            // 0.375.
            float maxTime = 2f;
            // A do-while is used, so at least one frame of fading runs even if the loop would end
            // at once.
            do
            {
                elapsedTime += Time.deltaTime * 1.5f;
                // Mathf.Lerp clamps the curve output to [0, 1], so FadeProgress stays in range
                // even if the curve overshoots.
                FadeProgress = Mathf.Lerp(0f, 1f, AnimationCurves.Instance.Tallafen.Evaluate(elapsedTime / maxTime));

                foreach (Material shapeMat in _shapeMaterials)
                {
                    shapeMat.SetFloat("_Transparency", FadeProgress);
                }

                foreach (Material lineMat in _lineMaterials)
                {
                    // Lines fade up to half and areas to a third of the progress, so at full
                    // progress they reach 0.5 and about 0.333.
                    lineMat.SetFloat("_Transparency", FadeProgress / 2);
                }

                foreach (Material areaMat in _areaMaterials)
                {
                    areaMat.SetFloat("_Alpha", FadeProgress / 3);
                }

                yield return null;
            } while (elapsedTime < maxTime);
            // The final values are written exactly, because the last loop pass may stop short of
            // progress 1.
            FadeProgress = 1f;

            foreach (Material shapeMat in _shapeMaterials)
            {
                shapeMat.SetFloat("_Transparency", FadeProgress);
            }

            foreach (Material lineMat in _lineMaterials)
            {
                lineMat.SetFloat("_Transparency", FadeProgress / 2);
            }

            foreach (Material areaMat in _areaMaterials)
            {
                areaMat.SetFloat("_Alpha", FadeProgress / 3);
            }

            _fadeCoroutineRunning = false;
            OnFadeCoroutineChange?.Invoke(false);
        }

        void WriteDictionary()
        {
            foreach (Shape shape in _shapes)
            {
                // Dictionary.Add throws on a duplicate name, so every entry in _shapes needs a
                // distinct Name.
                _shapeLibrary.Add(shape.Name, shape);
            }
        }

        // Monobehaviour Methods
        private void Awake()
        {
            // The first instance keeps the singleton, and a later instance still runs but does not
            // replace it.
            if (Instance == null)
            {
                Instance = this;
            }

            _productionLayoutManager = ProductionLayout.ProductionLayoutManager.Instance;
        }

        private void Start()
        {
            // The library is built before the guide-read subscription, so it is complete before
            // LoadStartingShapes can use it.
            WriteDictionary();
            StepTracker.Instance.StartMonitoring(this);

            _guidesManager.OnGuideReadSuccessful += LoadStartingShapes;
        }

        private void OnDestroy()
        {
            StepTracker.Instance.StopMonitoring(this);

            _guidesManager.OnGuideReadSuccessful -= LoadStartingShapes;
        }
        
        public void LoadAStep(Guid stepId)
        {
            // Each step load starts a fresh fade and overwrites the stored handle with the new
            // routine.
            _materialFadeRoutine = StartCoroutine(FadeMaterialsIn());
        }

        public void UnloadAStep(Guid stepId)
        {
            if (_fadeCoroutineRunning)
            {
                StopCoroutine(_materialFadeRoutine);
            }
    
            // Shape and area materials are reset to 0 so the next step fades in from invisible.
            foreach (Material shapeMat in _shapeMaterials)
            {
                shapeMat.SetFloat("_Transparency", 0f);
            }

            foreach (Material areaMat in _areaMaterials)
            {
                areaMat.SetFloat("_Alpha", 0f);
            }
        }
    }

    /// <summary>
    /// Class used to make & read information for Shapes that are loaded into the shape library.
    /// </summary>
    [Serializable]
    public class Shape
    {
        /// <summary>
        /// Used as the library key and matched against saved shape names, so it must be unique.
        /// </summary>
        public string Name;
        public ShapeType Type;
        public GameObject Prefab;
        public Sprite Sprite;
    }
}
