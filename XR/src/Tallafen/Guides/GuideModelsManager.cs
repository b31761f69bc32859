/*
 * Loads every model a guide lists into the scene, one request at a time, and keeps track of what
 * was placed. LoadGuideModels walks each model's components, then its assemblies, then its
 * animated models. For each one it clears _modelLoaded, starts a load through
 * ProductionLayoutManager and polls until a callback (ComponentLoaded, AssemblyLoaded,
 * AnimatedModelLoaded or OnLoadError) sets the flag true, so that shared flag is the only
 * handshake between a request and its result. Point clouds are then started through
 * PointCloudManager without waiting, and OnPointCloudLoadConfirmed attaches their component once
 * reading reaches Waiting. Placed objects go under _modelHolder and into _loadedObjects until
 * UnloadAllModels clears both.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Solrelia.PointClouds;
using Tallafen.ProductionLayout;
using UnityEngine.Networking;
using XR.CADLoad;
using XR.External;
using XR.General;
using Object = UnityEngine.Object;
using Tallafen.Guides.UI;

namespace Tallafen.Guides
{
	/// <summary>
	/// Manages model references within the scene.
	/// Loads the guide's components, assemblies, animated models and point clouds and keeps track of the loaded objects.
	/// </summary>
	public class GuideModelsManager : MonoBehaviour
	{
		/// <summary>
		/// Polling interval in milliseconds used by every wait loop in this class.
		/// </summary>
		private const int THREAD_DELAY = 100;

		[SerializeField]
		private GuidesManager _guidesManager;

		[SerializeField]
		private Transform _modelHolder;

		/// <summary>
		/// Cached in Start; every model load request goes through it.
		/// </summary>
		ProductionLayoutManager _productionLayoutManager;
		/// <summary>
		/// Menu position saved by HideInteractionMenu(true) and written back by
		/// HideInteractionMenu(false).
		/// </summary>
		Vector3 _oldMenuPos;
		/// <summary>
		/// Completion flag shared by all loads: it is cleared before a request, set true by a
		/// loaded callback or OnLoadError, and polled by the waiting loops. Because there is only
		/// one flag, only one load can be tracked at a time.
		/// </summary>
		bool _modelLoaded;
		/// <summary>
		/// True once LoadGuideModels has finished all its loops; UnloadAllModels resets it.
		/// </summary>
		bool _startingModelsLoaded;

		List<GuidesObject> _loadedObjects = new List<GuidesObject>();

		/// <summary>
		/// Counter passed with each load request. It starts at 1000 and every IncreaseModelCount
		/// adds one, so each request carries a larger value than the one before.
		/// </summary>
		private int _modelCount = 1000;

		public List<GuidesObject> VisibleAnimationModels = new List<GuidesObject>();
		public static GuideModelsManager Instance { get; private set; }
		public bool StartingModelsLoaded => _startingModelsLoaded;
		public bool ModelLoaded => _modelLoaded;
		public int ModelCount => _modelCount;
		/// <summary>
		/// Read-only view over the live list, so callers see later additions and removals but must
		/// use AddToLoadedObjects or ObjectDeleted to change it.
		/// </summary>
		public ReadOnlyCollection<GuidesObject> LoadedObjects => _loadedObjects.AsReadOnly();
		private GuideDataManager DataManager => _guidesManager.DataManager;

		/// <summary>
		/// Awaited by GuidesManager after the guide data is built. It returns only after every
		/// component, assembly and animated model request has completed or failed, while point
		/// clouds may still be reading.
		/// </summary>
		public async Task LoadGuideModels()
		{
			//Wait till guide panel enabled
			while (!GuidesUI.GuideStartPanel.enabled)
			{
				await Task.Delay(THREAD_DELAY);
			}

			GuidesUI.GuideStartPanel.ShowLoadingProgressPanel("Loading guide...");

			//load images
			for (int s = 0; s < DataManager.Models.Count; s++)
			{
				// Models without a CAD file get no sprite here; their later load shows an error
				// panel instead.
				if (DataManager.Models[s].CADFile != null)
				{
					DataManager.SetSprite(DataManager.Models[s], DataManager.Models[s].CADFile.ImageSprite);
				}
			}


			// Loads happen in list order: for each model, all its components, then its assemblies,
			// then its animated models.
			for (int j = 0; j < DataManager.Models.Count; j++)
			{
				if (DataManager.Models[j].Components != null && DataManager.Models[j].Components.Count > 0)
				{
					int i = 0;

					while (i < DataManager.Models[j].Components.Count)
					{
						_modelLoaded = false;
						GuideStartPanel.Instance.UpdateProgressPanel($"Loading component: '{DataManager.Models[j].Name}'");
						IncreaseModelCount();
						// LoadModel is async void and can't be awaited, so the loop waits on
						// _modelLoaded instead. LoadModel adds one to the counter again, so with a
						// fresh counter the first component is requested with 1002 (1000, then
						// 1001 here, then 1002 inside LoadModel).
						LoadModel(j, i, true);

						while (!_modelLoaded)
						{
							await Task.Delay(THREAD_DELAY);
						}

						i++;
					}
				}

				if (DataManager.Models[j].Assemblies != null && DataManager.Models[j].Assemblies.Count > 0)
				{
					int i = 0;

					while (i < DataManager.Models[j].Assemblies.Count)
					{
						_modelLoaded = false;
						GuideStartPanel.Instance.UpdateProgressPanel($"Loading assembly: '{DataManager.Models[j].Name}'");
						IncreaseModelCount();
						LoadModel(j, i, false);

						while (!_modelLoaded)
						{
							await Task.Delay(THREAD_DELAY);
						}

						i++;
					}
				}

				if (DataManager.Models[j].AnimatedModels != null && DataManager.Models[j].AnimatedModels.Count > 0)
				{
					int i = 0;

					while (i < DataManager.Models[j].AnimatedModels.Count)
					{
						_modelLoaded = false;
						GuideStartPanel.Instance.UpdateProgressPanel($"Loading animated model: '{DataManager.Models[j].Name}'");
						IncreaseModelCount();
						LoadAnimatedModel(j, i);

						while (!_modelLoaded)
						{
							await Task.Delay(THREAD_DELAY);
						}

						i++;
					}
				}
			}

			//Load any Point Clouds
			for (int l = 0; l < DataManager.PointClouds.Count; l++)
			{
				// Each call only starts a read and returns, so _startingModelsLoaded can become
				// true while point clouds are still reading.
				LoadPointCloudFromData(l);
			}

			GuideStartPanel.Instance.HideProgressPanel();

			_startingModelsLoaded = true;
		}


		/// <summary>
		/// Requests one model and waits for its callback. The pair {model index, instance index}
		/// travels with the request and comes back to the loaded callback, where an instance index
		/// of -1 selects InitialiseAsNew and any other value selects InitialiseFromData. The loops
		/// in LoadGuideModels pass 0 or more.
		/// </summary>
		public async void LoadModel(int modelsArrayIndex, int instanceArrayIndex, bool asComponent)
		{
			// Without a CAD file nothing is requested, and _modelLoaded is set only when the error
			// panel calls OnLoadError, so LoadGuideModels keeps waiting until then.
			if (DataManager.Models[modelsArrayIndex].CADFile == null)
			{
				GuideStartPanel.Instance.ShowErrorPanel("Error:", $"Failed to find model '{DataManager.Models[modelsArrayIndex].Name}' \nwith Id {DataManager.Models[modelsArrayIndex].Id} \non the server. The model will not be loaded.", OnLoadError);
				return;
			}

			GuidesUI.MediaPanel.ShowProgressPanel(DataManager.Models[modelsArrayIndex].CADFile.Name);

			_modelLoaded = false;
			IncreaseModelCount();

			int[] identifierArray = new int[2] { modelsArrayIndex, instanceArrayIndex };


			_productionLayoutManager.LoadModel(DataManager.Models[modelsArrayIndex].CADFile, _modelCount,
				asComponent, true, null, null, identifierArray);

			// Polls the same flag as the caller, so both loops end together once the callback
			// fires.
			while (!_modelLoaded)
			{
				await Task.Delay(THREAD_DELAY);
			}

			MediaPanel.Instance.HideProgressPanel();
		}



		public void LoadPointCloudFromData(int index)
		{
			GuideStartPanel.Instance.UpdateProgressPanel($"Loading Point Cloud: '{DataManager.PointClouds[index].Name}'");
			// Cleared here, but nothing in this method waits on it; OnPointCloudLoadConfirmed sets
			// it true when the cloud's component is created.
			_modelLoaded = false;

			string fileName = DataManager.PointClouds[index].Name;
			string pointCloudsFolder = Managers.Get<FileCacheManager>().CachePath;
			// The cached file is looked up by the point cloud's name inside the FileCacheManager
			// cache folder.
			PointCloudManager.Instance.PointCloudReadManager.PTSPath = Path.Combine(pointCloudsFolder, fileName);

			//Pass in the Point Cloud file that we are reading data from here.
			PointCloudManager.Instance.PointCloudReadManager.PTSFileContainer = PointCloudManager.Instance.GetPointCloudFile(DataManager.PointClouds[index].Id);

			PointCloudManager.Instance.PointCloudReadManager.SetReadOneLineInEveryX(DataManager.PointClouds[index].ReadOneLineInEvery);
			PointCloudManager.Instance.PointCloudReadManager.StartRead(false);
		}


		/// <summary>
		/// Waits until the read manager's LoadingState is Waiting, then adds a PointCloudObject to
		/// the anchor and signals completion through _modelLoaded.
		/// </summary>
		public async void OnPointCloudLoadConfirmed(bool isNew, GameObject anchor, CADFile pointCloud, uint readOneLineInEveryX)
		{
			_modelLoaded = false;
			IncreaseModelCount();

			while (PointCloudManager.Instance.PointCloudReadManager.LoadingState != PointCloudReadManager.LoadState.Waiting)
			{
				await Task.Delay(THREAD_DELAY);
			}

			//Create PointCloud component
			var pointCloudComponent = anchor.AddComponent<PointCloudObject>();
			pointCloudComponent.Initialise(isNew, pointCloud.Name, pointCloud.Id, readOneLineInEveryX);

			_modelLoaded = true;
		}


		public async void LoadAnimatedModel(int modelsArrayIndex, int animatedModelsIndex)
		{
			if (DataManager.Models[modelsArrayIndex].CADFile == null)
			{
				GuideStartPanel.Instance.ShowErrorPanel("Error:", $"Failed to find model '{DataManager.Models[modelsArrayIndex].Name}' \nwith Id {DataManager.Models[modelsArrayIndex].Id} \non the server. The model will not be loaded.", OnLoadError);
				return;
			}

			MediaPanel.Instance.ShowProgressPanel(DataManager.GetModelCAD(modelsArrayIndex).Name);

			_modelLoaded = false;
			IncreaseModelCount();

			int[] identifierArray = new int[2] { modelsArrayIndex, animatedModelsIndex };

			// As in LoadModel, CADFile was checked for null above.
			List<Guid> animations = new List<Guid>();
			// Only experiences whose Type is exactly "Animation" are passed on; with no
			// experiences the list is sent empty rather than null.
			if (DataManager.Models[modelsArrayIndex].CADFile.Experiences != null)
			{
				for (int e = 0; e < DataManager.Models[modelsArrayIndex].CADFile.Experiences.Length; e++)
				{
					if (DataManager.Models[modelsArrayIndex].CADFile.Experiences[e].Type == "Animation")
					{
						animations.Add(DataManager.Models[modelsArrayIndex].CADFile.Experiences[e].Id);
					}
				}
			}

			// Animated models are always requested with asComponent true, and their animation ids
			// go in the argument where LoadModel passes null.
			_productionLayoutManager.LoadModel(DataManager.Models[modelsArrayIndex].CADFile, _modelCount, true, 
				true, null, animations, identifierArray);

			while (!_modelLoaded)
			{
				await Task.Delay(THREAD_DELAY);
			}

			MediaPanel.Instance.HideProgressPanel();
		}


		/// <summary>
		/// Callback for a loaded component. It wraps the model in a GuidesComponent under
		/// _modelHolder, initialises it as new or from saved data depending on identifiers[1], adds
		/// a label button and lists it before setting _modelLoaded.
		/// </summary>
		public async void ComponentLoaded(GameObject model, CADFile CAD, int[] identifiers, bool cadPosition)
		{
			GuidesComponent comp = model.AddComponent<GuidesComponent>();
			comp.transform.SetParent(_modelHolder);
			comp.transform.localPosition = Vector3.zero;

			comp.transform.SetParent(comp.transform);
			comp.transform.localPosition = Vector3.zero;

			// An instance index of -1 marks a freshly placed model. InitialiseAsNew receives the
			// CAD name and model index; InitialiseFromData receives the model and instance
			// indexes.
			if (identifiers[1] == -1)
			{
				await comp.InitialiseAsNew(CAD.Name, identifiers[0], cadPosition);
			}
			else
			{
				await comp.InitialiseFromData(identifiers[0], identifiers[1]);
			}

			HideInteractionMenu(false);
			IncreaseModelCount();
			LabelsPanel.Instance.CreateModelButton(comp);

			_loadedObjects.Add(comp);
			// Set last, so the waiting loops move on only after the object is initialised and
			// listed.
			_modelLoaded = true;
		}


		/// <summary>
		/// With cadPosition set, the top object goes straight under _modelHolder and carries the
		/// GuideAssembly itself. Otherwise it is placed at the origin of a new parent named after
		/// the CAD file, and that parent holds the GuideAssembly.
		/// </summary>
		public async Task AssemblyLoaded(CADAssembly assembly, GameObject top, CADFile CAD, int[] identifiers, bool cadPosition)
		{
			GuideAssembly assemblyParent;

			if (cadPosition)
			{
				// SetParent without a second argument keeps the world position, so the CAD
				// placement is preserved.
				top.transform.SetParent(_modelHolder);
				top.AddComponent<GuideAssembly>();
				assemblyParent = top.GetComponent<GuideAssembly>();
			}
			else
			{
				GameObject parentObject = new GameObject(CAD.Name, typeof(GuideAssembly));
				parentObject.transform.SetParent(_modelHolder);

				top.transform.parent = parentObject.transform;
				top.transform.localPosition = Vector3.zero;
				assemblyParent = parentObject.GetComponent<GuideAssembly>();
			}

			// Listed before its set-up, so an assembly deleted there (its saved data no longer
			// compatible) also leaves the list.
			_loadedObjects.Add(assemblyParent);
			if (identifiers[1] == -1)
			{
				await assemblyParent.InitialiseAsNew(assembly, identifiers[0], cadPosition);
			}
			else
			{
				await assemblyParent.InitialiseFromData(assembly, identifiers[0], identifiers[1]);
			}

			HideInteractionMenu(false);
			IncreaseModelCount();

			_modelLoaded = true;
		}


		/// <summary>
		/// Always wraps top in a new parent holding the AnimatedModel, with top at the parent's
		/// origin; a new model is initialised with cadPosition false.
		/// </summary>
		public async Task AnimatedModelLoaded(GameObject top, CADFile CAD, int[] identifiers)
		{
			GameObject parentObject = new GameObject(CAD.Name, typeof(AnimatedModel));
			parentObject.transform.SetParent(_modelHolder);

			top.transform.parent = parentObject.transform;
			top.transform.localPosition = Vector3.zero;
			AnimatedModel model = parentObject.GetComponent<AnimatedModel>();

			if (identifiers[1] == -1)
			{
				await model.InitialiseAsNew(CAD.Name, identifiers[0], false);
			}
			else
			{
				await model.InitialiseFromData(identifiers[0], identifiers[1]);
			}
			
			HideInteractionMenu(false);
			IncreaseModelCount();
			LabelsPanel.Instance.CreateModelButton(model);

			_loadedObjects.Add(model);
			_modelLoaded = true;
		}


		/// <summary>
		/// Pauses every animation, removes this model's animation and its preview row if one
		/// exists, and, if the model was visible, drops it from VisibleAnimationModels and redraws
		/// the current step.
		/// </summary>
		public void AnimationModelDeleted(AnimatedModel modelDeleted)
		{
			//Stop all animations
            GuidesUI.AnimInterfacePanel.PauseAll();

			//Delete animations from the (built-in) Animation component
			modelDeleted.AnimExperienceManager.AnimationVM.RemoveAnimation();

			//Delete animation row button
            if (GuidesUI.AnimInterfacePanel.GetPreviewRowForAnimTallafen(modelDeleted.AnimExperienceManager) != null)
            {
            	GuidesUI.AnimInterfacePanel.RemoveAnimationExperienceManager(modelDeleted.AnimExperienceManager);
            }

            if (VisibleAnimationModels.Contains(modelDeleted))
            {
            	VisibleAnimationModels.Remove(modelDeleted);
            	GuidesUI.StepPanel.WriteCurrentStep(StepTracker.Instance.CurrentStep);
            }
		}

		public void IncreaseModelCount()
		{
			_modelCount++;
		}


		public void AddToLoadedObjects(GuidesObject obj)
		{
			_loadedObjects.Add(obj);
		}

		/// <summary>
		/// Removes the object from the tracking list; an object that isn't in the list is ignored.
		/// </summary>
		public void ObjectDeleted(GuidesObject obj)
		{
			if (_loadedObjects.Contains(obj))
			{
				_loadedObjects.Remove(obj);
			}
		}

		/// <summary>
		/// Destroys every child of _modelHolder, clears both lists and resets StartingModelsLoaded.
		/// Unity's Destroy takes effect at the end of the frame, which is why GuidesManager waits a
		/// frame before reloading.
		/// </summary>
		public void UnloadAllModels()
		{
			foreach (Transform child in _modelHolder)
			{
				Destroy(child.gameObject);
			}

			_loadedObjects.Clear();
			VisibleAnimationModels.Clear();

			_startingModelsLoaded = false;
		}


		/// <summary>
		/// Builds a sprite from encoded image bytes. The 2x2 texture is only a starting size, since
		/// LoadImage resizes it to the decoded image; the rect covers the whole texture, with the
		/// pivot at the bottom-left corner.
		/// </summary>
		public Sprite ImageSprite(byte[] image)
		{
			Texture2D texture = new Texture2D(2, 2);
			texture.LoadImage(image);

			Rect imageRect = new Rect(0, 0, texture.width, texture.height);
			return Sprite.Create(texture, imageRect, Vector2.zero);
		}


		/// <summary>
		/// Passing true saves the menu's position and moves the menu to y = -50; passing false puts
		/// it back at the saved position and deactivates the menu.
		/// </summary>
		private void HideInteractionMenu(bool hide)
		{
			if (hide)
			{
				_oldMenuPos = InteractionMenuManager.Instance.gameObject.transform.position;
				InteractionMenuManager.Instance.gameObject.transform.position = new Vector3(0, -50, 0);
			}
			else
			{
				InteractionMenuManager.Instance.gameObject.transform.position = _oldMenuPos;
				InteractionMenuManager.Instance.SetInteractionMenuActiveState(false);
			}
		}


		/// <summary>
		/// Error-panel callback: marks the failed load as done so the waiting loops continue and
		/// the model is skipped.
		/// </summary>
		private void OnLoadError()
		{
			_modelLoaded = true;
		}



		/// <summary>
		/// The first instance becomes Instance; later ones don't replace it.
		/// </summary>
		void Awake()
		{
			if (Instance == null)
			{
				Instance = this;
			}
		}


		void Start()
		{
			_productionLayoutManager = ProductionLayoutManager.Instance;
		}
	}

}
