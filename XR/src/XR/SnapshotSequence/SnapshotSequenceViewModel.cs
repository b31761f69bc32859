/*
 * Runs the panel that steps a loaded CAD assembly through a snapshot sequence. ShowView takes the
 * entries plus the assembly root and instance map from AssemblyManager and opens stage 0, the home
 * view; stage n shows _snapshots[n - 1]. Input comes from panel controls (On methods), Command
 * methods that report whether they acted, and the registered action listener (HandleAction
 * methods); local actions are passed on to the listener, while listener actions are not sent back.
 * Each stage is applied by the ShowSnapshot coroutine, serialised by _snapshotRequest and
 * _isLoadingSnapshot, and the materials it overrides are kept in _materialStore so
 * RestoreMaterials can put them back.
 */
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Solrelia.InteractionMenu;
using XR.General;
using XR.CADLoad;
using XR.Annotations;
using XR.FormattedText;
using XR.Utility;

namespace XR.SnapshotSequence
{
	public class SnapshotSequenceViewModel : BasePanelBehaviour, ISnapshotActionHandler, IMeshNodeLookup
	{
		#region Private Fields
		
		[Header("Graphics")]
		[SerializeField] private TMP_Text _title = null;
		[SerializeField] private TMP_Text _description = null;
		[SerializeField] private TMP_Text _stageTitle = null;
		[SerializeField] private Image _stageThumbnail = null;
		[SerializeField] private TMP_Text _stageDescription = null;

		[Header("Controls")]
		[SerializeField] private ButtonBehaviour _homeButton = null;
		[SerializeField] private ButtonBehaviour _backButton = null;
		[SerializeField] private ButtonBehaviour _nextButton = null;
		[SerializeField] private Toggle _annotationsToggle = null;
		[SerializeField] private ButtonBehaviour _showAllButton = null;
		[SerializeField] private Toggle _hideAllToggle = null;
		[SerializeField] private Slider _slider = null;

		[Header("References")]
		[SerializeField] private GameObject _inactivePanel = null;
		[SerializeField] private GameObject _detailsPanel = null;
		[SerializeField] private FormattedTextViewModel _textVM = null;
		[SerializeField] private Material _transparentMaterial = null;

		/// <summary>
		/// Generated stage materials keyed by the entry's material name. The first definition built
		/// for a name is reused for every later instance and stage with that name, whatever their
		/// colour values.
		/// </summary>
		private readonly Dictionary<string, Material> _snapshotMaterials = new Dictionary<string, Material>();
		/// <summary>
		/// Each renderer's material before its first override, recorded once and never removed, so
		/// RestoreMaterials always returns to that first material.
		/// </summary>
		private readonly Dictionary<Transform, Material> _materialStore = new Dictionary<Transform, Material>();

		private SnapshotEntry[] _snapshots;
		/// <summary>
		/// Keyed by instance name; snapshot names are passed through
		/// SnapshotData.PrepareNameForInstanceLookup before lookup.
		/// </summary>
		private Dictionary<string, MeshTree> _instances;
		private string _zipFileName;
		private Transform _root;
		/// <summary>
		/// 0 is the home view; 1 to _stageCount select _snapshots[_stage - 1].
		/// </summary>
		private int _stage = 0;
		private int _stageCount = 0;
		private ISnapshotActionListener _actionListener = null;
		private Toggle _showAllToggle = null;
		private bool _isShowingAnnotaions = false;
		private bool _isShowingAll = false;
		private bool _isHidingAll = false;
		private bool _hasInitialised = false;
		private int _defaultLayer = 0;
		/// <summary>
		/// Bumped by ShowHome and by every ShowSnapshot call. A ShowSnapshot run whose number is no
		/// longer current is either skipped or leaves the buttons alone.
		/// </summary>
		private int _snapshotRequest = 0;
		/// <summary>
		/// True while one ShowSnapshot run is applying a stage; later runs wait for it to clear.
		/// </summary>
		private bool _isLoadingSnapshot = false;

		#endregion

		#region Public Interface Methods

		/// <summary>
		/// The manipulation box is offered only when the panel is active and showing the home view.
		/// </summary>
		public void SetActiveState(bool isActive, bool isError = false)
		{
			_inactivePanel.SetActive(!isActive);
			SetManipBoxAvailability(isActive && _stage == 0);
		}
		
		public void HandleActionHome()
		{
			ShowHome();
		}

		/// <summary>
		/// Applies a stage picked by the listener without notifying it back. The stage must lie in
		/// 0 to _stageCount, because UpdateView indexes _snapshots[stage - 1] unchecked.
		/// </summary>
		public void HandleActionShowStage(int stage)
		{
			_stage = stage; 
			if (_stage == 0) {
				ShowHome();
			}
			else {
				UpdateView();
			}
		}

		/// <summary>
		/// State is applied before the toggle is set. A change callback that goes through
		/// AnnotationsToggle then finds the flag already equal and does not echo the action to the
		/// listener.
		/// </summary>
		public void HandleActionAnnotations(bool isOn)
		{
			ShowAnnotations(isOn);
			_annotationsToggle.isOn = isOn;
		}

		public void HandleActionShowAll(bool isOn)
		{
			ShowAll(isOn);
			_showAllToggle.isOn = isOn;
		}

		public void HandleActionHideAll(bool isOn)
		{
			HideAll(isOn);
			_hideAllToggle.isOn = isOn;
		}

		/// <summary>
		/// A null name returns false because Dictionary.TryGetValue throws on a null key.
		/// MeshInstances is only set once ShowView has run.
		/// </summary>
		public bool TryGetMeshNodeForInstance(string instanceName, out MeshNodeViewModel meshNode)
		{
			MeshTree meshTree;
			if (instanceName != null && MeshInstances.TryGetValue(instanceName, out meshTree)) {
				meshNode = meshTree.NodeVM;
				return true;
			}
			else {
				meshNode = null;
				return false;
			}
		}

		public Dictionary<string, MeshTree> MeshInstances
		{
			get {
				return _instances;
			}
		}

		/// <summary>
		/// Initialise runs its body only once, so calling it here as well as from Awake has no
		/// further effect.
		/// </summary>
		public void ShowView(string zipFileName, SnapshotData snapshots)
		{
			Initialise();

			_zipFileName = zipFileName;
			
			// setup
			_snapshots = snapshots.snapshots;
			_title.text = snapshots.title;
			_description.text = snapshots.description;

			// so we have a reference to apply changes
			AssemblyManager.Instance.Top();
			// The assembly's first child after Top becomes the root that stage poses, materials
			// and HideAll act on, so AssemblyManager must have at least one child.
			_root = AssemblyManager.Instance.GetChildren()[0];
			_instances = AssemblyManager.Instance.GetAllInstances();
			_stageCount = _snapshots.Length;
			// Slider positions 0 to _stageCount map one to one onto stages, with 0 being home.
			_slider.maxValue = _stageCount;
			_textVM.Initialise(zipFileName);

			// done
			ShowHome();
		}

		/// <summary>
		/// Each Command method returns false when it has nothing to do. With three stages,
		/// CommandNext fails only at stage 3; with no stages all three fail, since 0 &gt;= 0 blocks
		/// Next.
		/// </summary>
		public bool CommandHome()
		{
			if (_stage == 0 || _stageCount == 0) {
				return false;
			}
			ShowHome();
			if (_actionListener != null) {
				_actionListener.Home();
			}
			return true;
		}

		public bool CommandBack()
		{
			if (_stage == 0 || _stageCount == 0) {
				return false;
			}
			PreviousStage();
			return true;
		}

		public bool CommandNext()
		{
			if (_stage >= _stageCount) {
				return false;
			}
			NextStage();
			return true;
		}

		public void OnHome()
		{
			AudioFeedbackManager.Instance.Tap(_homeButton.transform.position);
			ShowHome();
			if (_actionListener != null) {
				_actionListener.Home();
			}
		}

		public void OnBack()
		{
			// previous stage
			PreviousStage();
		}

		public void OnNext()
		{
			// next stage
			NextStage();
		}

		/// <summary>
		/// The slider value is truncated to a stage number. The equality check ends the loop when
		/// code sets _slider.value itself, because ShowHome and UpdateView move it to the stage
		/// already stored.
		/// </summary>
		public void OnSliderValueChangedHandler(float value)
		{
			if (_stage != (int)value) {
				_stage = (int)value;
				if (_stage == 0) {
					ShowHome();
				}
				else {
					UpdateView();
				}
				if (_actionListener != null) {
					_actionListener.ShowStage(_stage);
				}
			}
		}

		public void OnAnnotationsToggle(bool isOn)
		{
			AnnotationsToggle(isOn);
		}

		/// <summary>
		/// The flag comparison drops repeat events, so the listener hears each change once.
		/// </summary>
		public void OnShowAllToggle(bool isOn)
		{
			if (_isShowingAll != isOn) {
				if (_actionListener != null) {
					_actionListener.ShowAll(isOn);
				}
				ShowAll(isOn);
			}
		}
		
		public void OnHideAllToggle(bool isOn)
		{
			if (_isHidingAll != isOn) {
				if (_actionListener != null) {
					_actionListener.HideAll(isOn);
				}
				HideAll(isOn);
			}
		}

		#endregion Public Interface Methods

		#region Private Methods

		/// <summary>
		/// Resets every control and flag to the home view and re-shows the whole assembly.
		/// </summary>
		private void ShowHome()
		{
			// deselect buttons
			_homeButton.Deselect();
			
			// set button states
			_homeButton.interactable = false;
			_backButton.interactable = false;
			_nextButton.interactable = true;
			_showAllButton.interactable = false;

			// set toggle states
			_isShowingAll = false;
			if (_showAllToggle.isOn) {
				_showAllToggle.isOn = false;
			}
			_hideAllToggle.isOn = false;
			_annotationsToggle.isOn = false;

			// update state variable
			_stage = 0;
			// Invalidates any ShowSnapshot run: a waiting run then skips itself, and a running one
			// finishes without re-enabling the stage buttons.
			_snapshotRequest++;

			// update slider
			_slider.value = 0;

			// update stage panel title and description
			_stageTitle.text = $"This snapshot sequence has {_stageCount} stages.";
			_stageThumbnail.sprite = null;
			_stageThumbnail.enabled = false;
			_stageDescription.text = "Press <b>Next</b> to start the sequence...";

			// hide details 
			_detailsPanel.SetActive(false);
			_textVM.Clear();

			// reset all mesh trees from the top, so the top-level instances are reset too
			AssemblyManager.Instance.Top();

			// manipulation box should be usable
			SetManipBoxAvailability(true);

			// show all 
			if (this.gameObject.activeInHierarchy) {
				// Unity cannot start a coroutine on an inactive object, so while the panel is
				// inactive the meshes and annotations are not reset here.
				StartCoroutine(ShowSnapshotHome());
			}
		}

		/// <summary>
		/// Going back from stage 1 lands on home, and the listener is then told stage 0.
		/// </summary>
		private void PreviousStage()
		{
			// deselect back button
			_backButton.Deselect();

			// previous stage
			if (_stage > 1) {
				_stage--;
				UpdateView();
			}
			else {
				ShowHome();
			}
			if (_actionListener != null) {
				_actionListener.Back(_stage);
			}
		}
		
		/// <summary>
		/// Callers must keep _stage below _stageCount. CommandNext checks this, and SetButtonStates
		/// disables the Next button at the last stage.
		/// </summary>
		private void NextStage()
		{
			// deselect next button
			_nextButton.Deselect();

			// next stage
			_stage++;
			UpdateView();

			// notify the action listener
			if (_actionListener != null) {
				_actionListener.Next(_stage);
			}

			// manipulation box should not be usable
			SetManipBoxAvailability(false);
		}

		private void AnnotationsToggle(bool isOn)
		{
			if (_isShowingAnnotaions != isOn) {
				if (_actionListener != null) {
					_actionListener.Annotations(isOn);
				}
				ShowAnnotations(isOn);
			}
		}

		/// <summary>
		/// Waits for every mesh to be re-shown before clearing annotations.
		/// </summary>
		private IEnumerator ShowSnapshotHome()
		{
			yield return StartCoroutine(ShowAll());

			if (AnnotationManager.Instance != null) {
				AnnotationManager.Instance.Clear();
			}
		}

		/// <summary>
		/// Puts the original materials back and waits a frame. It then activates the root's
		/// inactive ancestors, and after that all of its inactive descendants.
		/// </summary>
		private IEnumerator ShowAll()
		{
			RestoreMaterials(_root);

			yield return null;
			
			yield return StartCoroutine(ActivateParents(_root.gameObject));
			yield return StartCoroutine(ActivateChildren(_root));
		}

		/// <summary>
		/// Clearing first keeps annotations from piling up. On shows the annotations of every stage
		/// together; off falls back to only the current stage's, or none at home.
		/// </summary>
		private void ShowAnnotations(bool isOn)
		{
			_isShowingAnnotaions = isOn;

			AnnotationManager.Instance.Clear();

			if (isOn) {
				// show annotations of all stages
				foreach (var snapshot in _snapshots) {
					if (snapshot.GetAnnotations() != null) {
						AnnotationManager.Instance.Create(this, snapshot.GetAnnotations(),
							snapshot.camera);
					}
				}
			}
			else {

				if (_stage > 0) {
					var snapshot = _snapshots[_stage - 1];
					if (snapshot.GetAnnotations() != null) {
						AnnotationManager.Instance.Create(this, snapshot.GetAnnotations(), 
							snapshot.camera);
					}
				}
			}
		}

		/// <summary>
		/// Does nothing, not even recording the flag, while _showAllToggle is not interactable.
		/// Turning it off reloads the current stage through UpdateView, which needs _stage of at
		/// least 1.
		/// </summary>
		private void ShowAll(bool isOn)
		{
			if (_showAllToggle.interactable) {
				_isShowingAll = isOn;
				if (isOn) {
					StartCoroutine(ShowAll());
				}
				else {
					UpdateView();
				}
			}
		}

		/// <summary>
		/// Switches only the direct children of _root. If the annotations toggle is on, annotations
		/// are turned off through AnnotationsToggle so the listener is told.
		/// </summary>
		private void HideAll(bool isOn)
		{
			_isHidingAll = isOn;

			foreach (Transform child in _root) {
				child.gameObject.SetActive(!isOn);
			}

			if (_annotationsToggle.isOn) {
				AnnotationsToggle(false);
			}
		}

		/// <summary>
		/// Every stage button stays disabled until the ShowSnapshot run started here finishes and
		/// calls SetButtonStates. A run superseded by a newer request leaves the buttons for the
		/// newer run to enable.
		/// </summary>
		private void UpdateView()
		{
			// update button states
			_homeButton.interactable = false;
			_backButton.interactable = false;
			_nextButton.interactable = false;
			_showAllButton.interactable = false;
			_isShowingAll = false;

			// show all / hide all toggles 
			// updating isOn triggers the event callback, do this first before calling ShowSnapshot()
			if (_showAllToggle.isOn) {
				_showAllToggle.isOn = false;
			}
			_hideAllToggle.isOn = false;

			// annotations toggle
			// updating isOn triggers the event callback, do this first before calling ShowSnapshot()
			_annotationsToggle.isOn = false;

			// update slider 
			_slider.value = _stage;

			// show current stage
			StartCoroutine(ShowSnapshot(_snapshots[_stage - 1]));
		}

		/// <summary>
		/// Walks upward from the object, enabling each inactive level until the object is active in
		/// the hierarchy or the scene root is reached.
		/// </summary>
		private IEnumerator ActivateParents(GameObject parent)
		{
			System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
			stopwatch.Start();

			while (!parent.activeInHierarchy) {

				if (!parent.activeSelf) {
					parent.SetActive(true);
				}

				if (parent.transform.parent == null) {
					// probably a defect that has made this far
					break;
				}

				parent = parent.transform.parent.gameObject;

				// After more than 5 ms of work the walk resumes on the next frame, so long chains
				// spread over several frames.
				if (stopwatch.ElapsedMilliseconds > 5) {
					stopwatch.Stop();
					yield return null;
					stopwatch.Reset();
					stopwatch.Start();
				}
			}
		}

		/// <summary>
		/// Collects inactive descendants depth first, parent before child, and adds the starting
		/// object last, so it is switched on after everything beneath it.
		/// </summary>
		private IEnumerator ActivateChildren(Transform parent)
		{
			System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
			stopwatch.Start();

			List<GameObject> descendants = new List<GameObject>();
			GetInactiveDescendents(parent, descendants);
			if (!parent.gameObject.activeSelf) {
				descendants.Add(parent.gameObject);
			}

			// At least one object is activated per frame, because the 10 ms budget is checked only
			// after each SetActive.
			foreach (var descendant in descendants) {
				descendant.SetActive(true);

				if (stopwatch.ElapsedMilliseconds > 10) {
					stopwatch.Stop();
					yield return null;
					stopwatch.Reset();
					stopwatch.Start();
				}
			}
		}

		private void GetInactiveDescendents (Transform parent, List<GameObject> descendants)
		{
			foreach (Transform child in parent) {
				if (!child.gameObject.activeSelf) {
					descendants.Add (child.gameObject);
				}
				GetInactiveDescendents (child, descendants);
			}
		}
		
		/// <summary>
		/// Applies one entry: stage texts, details panel, instance poses and materials,
		/// transparency and annotations, with a frame between the heavy steps.
		/// </summary>
		private IEnumerator ShowSnapshot(SnapshotEntry entry)
		{
			// wait for an earlier stage load to finish, and skip this one if a newer one replaced it
			int request = ++_snapshotRequest;
			while (_isLoadingSnapshot) {
				yield return null;
			}
			// If two runs queue behind a busy one, as with requests 5 and 6, only 6 proceeds once
			// the flag clears.
			if (request != _snapshotRequest) {
				yield break;
			}
			_isLoadingSnapshot = true;
			// apply texts
			_stageTitle.text = $"Stage {_stage}/{_stageCount}: {entry.name}";
			// An entry with no image name gets no sprite, and the thumbnail is hidden whenever no
			// sprite results.
			_stageThumbnail.sprite = entry.image != null ? ZipUtilities.ImageToSprite(_zipFileName, entry.image) : null;
			_stageThumbnail.enabled = _stageThumbnail.sprite != null;
			_stageDescription.text = entry.description;

			// apply formatted text and images
			List<TextPart> parts = new List<TextPart>();
			if (entry.GetAnnotations() != null) {
				for (int i = 0; i < entry.GetAnnotations().Length; i++) {
					// Only annotations with an empty anchor position go into the details panel,
					// each as a header; anchored ones are left to AnnotationManager.
					if (string.IsNullOrEmpty(entry.GetAnnotations()[i].GetAnchorPositionValue())) {
						parts.Add(new TextPartHeaderOne { Text = entry.GetAnnotations()[i].Text });
					}
				}
			}
			if (entry.embedded_image != null) {
				parts.Add(new TextPartImage { FileName = entry.embedded_image, Height = 200 });
			}
			if (parts.Count > 0) {
				_textVM.RenderText(parts);
				_detailsPanel.SetActive(true);
			}
			else {
				// if there is no detail, hide the text panel
				_detailsPanel.SetActive(false);
			}

            // hide the meshes so the operations are quicker
            foreach (var instance in _instances.Values) {
                // Every assembly instance is hidden first, and only the instances listed in the
                // entry are shown again below.
                instance.Mesh.SetActive(false);
            }

            // time for everything to update
            yield return null;

            // perform activation
            Coroutine previousCheckParent = null;
            Coroutine previousCheckChildren = null;
            
            // reset all mesh trees' translation from the top, so the top-level instances are reset too
            AssemblyManager.Instance.Top();
            
            // apply translations & rotations to root
            var originalOrientation = _root.rotation;
            // With the root at the origin and at identity rotation, the orientation and
            // translation values below apply in the root's own frame. The root's pose is put back
            // afterwards.
            _root.rotation = Quaternion.identity;
            var originalPosition = _root.position;
            _root.position = Vector3.zero;
            
            // create orientation that can be used for prototyping
            var originRotation = new GameObject("[OriginRotation]").transform;
            // A helper pivot at the root's origin, used to rotate a mesh about that point.
            originRotation.SetParent(_root);
            originRotation.localPosition = Vector3.zero;
            originRotation.localScale = Vector3.one;

            // apply snapshot instances
            foreach (var instance in entry.instances) {
	            
	            // replace forbidden characters
	            var instanceName = SnapshotData.PrepareNameForInstanceLookup(instance.name);

                if (_instances.ContainsKey(instanceName)) {
	                // instance meshes
                    var gameObj = _instances[instanceName].Mesh;
                    
                    if (instance.material != null) {
						SetStageMaterials(gameObj.transform, instance);
                    }
                    else {
	                    RestoreMaterials(gameObj.transform);
                    }

					// make visible
					if (previousCheckParent != null) {
						// Waits for the previous instance's activation to finish, so at most one
						// ActivateParents and one ActivateChildren run at a time.
						yield return previousCheckParent;
					}
					previousCheckParent = StartCoroutine(ActivateParents(gameObj));
					if (previousCheckChildren != null) {
						yield return previousCheckChildren;
					}
					previousCheckChildren = StartCoroutine(ActivateChildren(gameObj.transform));

					// do prototyping
					if (!string.IsNullOrEmpty(instance.orientation)) {
						// set the temp pivot parent to identity
						originRotation.localRotation = Quaternion.identity;

						// temporarily set the mesh object's parent
						var parent = gameObj.transform.parent;
						// Reparenting with the world position kept lets the helper's rotation
						// carry the mesh around the pivot. Since root and helper start at
						// identity, setting the helper to Orientation rotates the mesh by exactly
						// that, and moving the mesh back keeps its new world pose.
						gameObj.transform.SetParent(originRotation, true);
						
						// rotate to snapshot pivot
						originRotation.rotation = instance.Orientation;
						gameObj.transform.SetParent(parent, true);
					}
					// The translation is added to the position left by Top. The millimetre value
					// is also scaled by the mesh's lossy x scale, so a 100 mm translation at scale
					// 1 moves it 0.1 units.
					if (!string.IsNullOrEmpty(instance.translation)) {
						// convert millimeters to meters 
						gameObj.transform.position += instance.Translation / 1000 * gameObj.transform.lossyScale.x;
					}
                }
            }
            
            // destroy orientation helper
            Destroy(originRotation.gameObject);

            // restore transform state for the root
            _root.rotation = originalOrientation;
            _root.position = originalPosition;
            
            // wait for everything to be made visible before hiding them
            yield return null;

            // make transparent instances so
            if (entry.transparentInstances != null) {
	            // Transparent instances are listed separately and handled only after all instances
	            // are shown.
	            foreach (var instance in entry.transparentInstances) {
		            var instanceName = SnapshotData.PrepareNameForInstanceLookup(instance.name);
		            if (_instances.ContainsKey(instanceName)) {
						// apply transparency
						if (ApplicationManager.Instance.IsSnapshotTransparencyOff) {
							// With snapshot transparency switched off, these instances' children
							// are deactivated instead of turned transparent.
							_instances[instanceName].Mesh.transform.DeactivateChildren();
						}
						else {
							SetMaterials(_instances[instanceName].Mesh.transform, _transparentMaterial);
						}
		            }
	            }
            }

            // time for materials to be applied
            yield return null;
            
			// apply annotations 
			AnnotationManager.Instance.Clear();
			if (entry.GetAnnotations() != null) {
				AnnotationManager.Instance.Create(this, entry.GetAnnotations(), entry.camera);
			}

            // restore button states
			_isLoadingSnapshot = false;
			// The flag is cleared before the check so that waiting runs can proceed; only the
			// newest request re-enables the buttons.
			if (request == _snapshotRequest) {
				SetButtonStates();
			}
		}

		/// <summary>
		/// Next stays disabled at the last stage, which is what keeps OnNext from passing
		/// _stageCount.
		/// </summary>
		private void SetButtonStates()
		{
			// set button states
			_homeButton.interactable = true;
			_backButton.interactable = true;
			_nextButton.interactable = _stage < _stageCount;
			_showAllButton.interactable = true;
		}
		
		/// <summary>
		/// Overrides the material across the whole subtree, storing each renderer's first original.
		/// In transition mode, objects on the Default layer are left unchanged, though their
		/// children are still visited.
		/// </summary>
		private void SetMaterials(Transform instance, Material material)
		{
			if (!ApplicationManager.Instance.IsTransitionMode || instance.gameObject.layer != _defaultLayer) {
				var meshRenderer = instance.GetComponent<MeshRenderer>();
				if (meshRenderer != null) {
					if (meshRenderer.material != material) {
						// store the previous material 
						if (!_materialStore.ContainsKey(instance)) {
							_materialStore.Add(instance, meshRenderer.material);
						}

						// assign the new material
						meshRenderer.material = material;
					}
				}
			}

			foreach (Transform child in instance) {
				SetMaterials(child, material);
			}
		}

		/// <summary>
		/// Builds or reuses the material described by the instance and applies it down the subtree.
		/// </summary>
		private void SetStageMaterials(Transform instance, SnapshotInstance snapshotInstance)
		{
			Material material = null;

			var meshRenderer = instance.GetComponent<MeshRenderer>();
			if (meshRenderer != null) {

				// A renderer outside the CADModel layer ends the call here, so its children are
				// not visited either. A transform without a renderer is passed through to its
				// children.
				if (instance.gameObject.layer != LayerMask.NameToLayer("CADModel")) {
					return;
				}
				// store the previous material, which RestoreMaterials puts back
				_materialStore.TryAdd(instance, meshRenderer.material);

				// create a material from the supplied material properties

				if (_snapshotMaterials.ContainsKey(snapshotInstance.material)) {
					// A name hit reuses the cached material and skips every property below.
					material = _snapshotMaterials[snapshotInstance.material];
				}
				else {
					material = new Material(Shader.Find("Standard (Specular setup)"));
					material.name = snapshotInstance.material;

					// In the mtl specification:
					//   Ka = ambient
					//   Kd = diffuse
					//   Ks = specular
					//   Ke = emissive
					//   Tf = transmission
					//   d = factor (alpha)

					if (snapshotInstance.Ks != null) {
						// Each colour string needs at least three space-separated numbers in
						// invariant format. Fewer values or doubled spaces make the index or the
						// parse throw.
						var specCols = snapshotInstance.Ks.Split(' ');
						var specColor = new Color(float.Parse(specCols[0], CultureInfo.InvariantCulture), float.Parse(specCols[1], CultureInfo.InvariantCulture), float.Parse(specCols[2], CultureInfo.InvariantCulture));
						
						// Scaling the Color scales alpha too: Ks 1 1 1 with Ns 500 gives 0.5 on
						// all four channels.
						specColor *= (snapshotInstance.Ns / 1000);
						material.SetColor("_SpecColor", specColor);
					}

					if (snapshotInstance.Kd != null) {
						var diffCols = snapshotInstance.Kd.Split(' ');
						var diffColor = new Color(float.Parse(diffCols[0], CultureInfo.InvariantCulture), float.Parse(diffCols[1], CultureInfo.InvariantCulture), float.Parse(diffCols[2], CultureInfo.InvariantCulture), snapshotInstance.d);
						// if there is a diffuse color but there is no  specular color
						if (snapshotInstance.Ks == null) {
							// Diffuse without specular makes an opaque block colour. Alpha is
							// forced to 1, the material is cached and applied down the subtree,
							// and glossiness and transparency are skipped.
							Debug.Log("Assuming Block Colour ");
							diffColor.a = 1f;
							material.SetColor("_Color", diffColor);
							// add to cache
							_snapshotMaterials.Add(material.name, material);
							meshRenderer.material = material;
							// call the same function on all the children.
							foreach (Transform child in instance) {
								SetStageMaterials(child, snapshotInstance);
							}
							return;
						}

						material.SetColor("_Color", diffColor);
					}
					else {
						// Without Kd, nothing is cached or applied and children are not visited,
						// though the original material is already recorded.
						Debug.LogWarning("Incorrectly defined material found, ignoring this material override");
						return;
					}
					if (snapshotInstance.Ka != null) {
						var ambCols = snapshotInstance.Ka.Split(' ');
						var ambColor = new Color(float.Parse(ambCols[0], CultureInfo.InvariantCulture), float.Parse(ambCols[1], CultureInfo.InvariantCulture), float.Parse(ambCols[2], CultureInfo.InvariantCulture), snapshotInstance.d);
					}

					// Ps / 100 goes into the first of these properties that the shader has; Ps 50
					// gives 0.5.
					if (material.HasFloat("_Glossiness")) {
						material.SetFloat("_Glossiness", snapshotInstance.Ps / 100);
					}
					else if (material.HasFloat("_Shininess")) {
						material.SetFloat("_Shininess", snapshotInstance.Ps / 100);
					}
					else if (material.HasFloat("_Metallic")) {
						material.SetFloat("_Metallic", snapshotInstance.Ps / 100);
					}

					// See Unity's StandardShaderUI.cs for rendering modes.
					if (snapshotInstance.d < 1f) {
						// Transparent
						material.SetFloat("_Mode", 3.0f);
						// With d below 1, the material switches to alpha blending with depth
						// writes off in queue 3000. The diffuse alpha taken from d then takes
						// effect.
						material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
						material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
						material.SetInt("_ZWrite", 0);
						material.DisableKeyword("_ALPHATEST_ON");
						material.EnableKeyword("_ALPHABLEND_ON");
						material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
						material.renderQueue = 3000;
					}

					// add to cache
					_snapshotMaterials.Add(material.name, material);
				}

				meshRenderer.material = material;
			}

			foreach (Transform child in instance) {
				SetStageMaterials(child, snapshotInstance);
			}
		}

		/// <summary>
		/// Walks the whole subtree and puts back only materials recorded in _materialStore;
		/// untouched renderers keep theirs.
		/// </summary>
		private void RestoreMaterials(Transform instance)
		{
			var meshRenderer = instance.GetComponent<MeshRenderer>();
			if (meshRenderer != null) {
				if (_materialStore.TryGetValue(instance, out var material)) {
					if (meshRenderer.material != material) {
						meshRenderer.material = material;
					}
				}
			}

			foreach (Transform child in instance) {
				RestoreMaterials(child);
			}
		}

		private void SetManipBoxAvailability(bool available)
		{
			if (available) {
				MenuRowNavigation.Instance.EnableManipulationBoxToggle();
			}
			else {
				MenuRowNavigation.Instance.DisableManipulationBoxToggle();
			}
		}

		/// <summary>
		/// Runs once: sets up the panel, finds the Toggle on the show-all button and caches the
		/// Default layer index used by SetMaterials.
		/// </summary>
		private void Initialise()
		{
			if (!_hasInitialised) {
				InitialisePanel();

				// show panel GameObject
				SetPanelIsShowing(true);

				if (_showAllToggle == null) {
					_showAllToggle = _showAllButton.GetComponent<Toggle>();
				}
				_defaultLayer = LayerMask.NameToLayer("Default");

				// done
				_hasInitialised = true;
			}
		}

		#endregion Private Methods

		#region MonoBehaviour Functions

		private void Awake()
		{
			Initialise();
		}

		private void Start()
		{
			// register self as the action handler
			_actionListener = ApplicationManager.Instance.SnapshotActionListener;
			// Registers as the listener's handler only if ApplicationManager supplies a listener;
			// otherwise no actions are relayed.
			if (_actionListener != null) {
				_actionListener.SetActionHandler(this);
			}
		}

		private void OnDisable()
		{
			// coroutines stop when the object is disabled, so no stage load is running
			_isLoadingSnapshot = false;
		}

		/// <summary>
		/// Clears this panel as the listener's handler before base destruction. It also re-enables
		/// the manipulation box that NextStage may have disabled.
		/// </summary>
		public override void DestroyPanel()
		{
			// unregister self as the action handler
			if (_actionListener != null) {
				_actionListener.SetActionHandler(null);
			}

			// ensure manipulation box is enabled
			SetManipBoxAvailability(true);

			// destroy self 
			base.DestroyPanel();
		}
		#endregion MonoBehaviour Functions
	}
}
