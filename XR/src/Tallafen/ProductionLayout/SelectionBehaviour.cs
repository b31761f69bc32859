using System.Collections;
using Solrelia.Minimap;
using UnityEngine;
using XR;
using XR.CADLoad;
using XR.General;
using static Tallafen.ProductionLayout.BaseComponentManager;

#if TS_XR
#endif

namespace Tallafen.ProductionLayout
{
    public class SelectionBehaviour : MonoBehaviour
    {
        [SerializeField]
        private Material highlightMaterial;

        private bool _canSelectScenery;

        private ComponentManager _compManager;

        private GazeManagerDesktop _gazeManager;
        private GestureManagerDesktop _gestureManager;

        private bool _hasEvents;
        private bool _isSelecting;

        private System.Action _selectAction;

        private Material _highlightMaterialInstance = null;

        public Material CurrentHighlightMaterial
        {
            get { return _highlightMaterialInstance; }
        }

        public void DisableSelection()
        {
            StopSelecting();
            
            if (_hasEvents)
            {
                _gestureManager.PointerTriggerPressed -= _selectAction;
                _hasEvents = false;
            }
        }

        public void EnableSelection(System.Action selectAction, Color colour, bool canSelectScenery)
        {
            EnsureHighlightMaterialInstance();
            
            if (_hasEvents && selectAction != _selectAction)
            {
                _gestureManager.PointerTriggerPressed -= _selectAction;
                _gestureManager.PointerTriggerPressed += selectAction;
                _selectAction = selectAction;
            }

            _canSelectScenery = canSelectScenery;
            _highlightMaterialInstance.SetColor("_Color", colour);
            _isSelecting = true;

            if (!_hasEvents)
            {
                _gestureManager.PointerTriggerPressed += selectAction;
                _selectAction = selectAction;
                _hasEvents = true;
                StartCoroutine(MonitorHover());
            }
        }

        public void SetActiveState(bool isActive)
        {
            if (!isActive)
            {
                if (_isSelecting)
                {
                    StopSelecting();
                }
            }
        }

        private IEnumerator MonitorHover()
        {
            GameObject focusedObject = null;
            GameObject previousFocusedObject = null;
            ComponentInstance instance = null;
            LayoutComponent layoutData = null;
            
            EnsureHighlightMaterialInstance();

            do
            {
                if (!_isSelecting)
                {
                    if (instance != null && layoutData != null && layoutData.Type == LayoutComponent.ComponentType.Movable)
                    {
                        instance.HideBoundingBox();
                    }
                    instance = null;
                    previousFocusedObject = null;
                    yield return new WaitUntil(() => _isSelecting || !_hasEvents);
                }

                if (_isSelecting && _hasEvents)
                {
                    focusedObject = _gazeManager.FocusedObject;

                    if (_gazeManager.IsOnUI)
                    {
                        focusedObject = null;
                    }

                    if (focusedObject != previousFocusedObject)
                    {
                        if (instance != null && layoutData != null)
                        {
                            if (layoutData.Type == LayoutComponent.ComponentType.Movable)
                            {
                                instance.HideBoundingBox();
                            }
                        }
                        
                        if (focusedObject != null)
                        {
                            SceneryAssembly sceneryAssembly = focusedObject.GetComponentInParent<SceneryAssembly>();

                            if (sceneryAssembly != null)
                            {
                                if (_canSelectScenery)
                                {
                                    if (sceneryAssembly.CadFile != AssemblyManager.Instance.CadFile)
                                    {
                                        instance = ComponentInstance.EnsureComponentInstance(focusedObject, sceneryAssembly.transform);
                                    }
                                    else
                                    {
                                        instance = null;
                                    }
                                }
                                else
                                {
                                    instance = null;
                                    ApplicationManager.Instance.PointerTooltip.ShowTooltip("Scenery cannot be selected.");
                                }
                            }
                            else
                            {
                                instance = focusedObject.GetComponentInParent<ComponentInstance>();
                            }
                            
                            if (instance != null)
                            {
                                layoutData = _compManager.GetLayoutData(instance.gameObject);
                                if (layoutData != null)
                                {
                                    if (layoutData.Type == LayoutComponent.ComponentType.Movable)
                                    {
                                        instance.ShowBoundingBox(_highlightMaterialInstance);
                                    }
                                    else
                                    {
                                        ApplicationManager.Instance.PointerTooltip.ShowTooltip(instance.CADFile.Name + " - " + layoutData.Type.ToString());
                                    }
                                }
                                else
                                {
                                    ApplicationManager.Instance.PointerTooltip.HideTooltip();
                                }
                            }
                        }
                        else
                        {
                            instance = null;
                        }

                        previousFocusedObject = focusedObject;
                    }
                }
                yield return null;
            } while (_hasEvents);

            if (instance != null && layoutData != null && layoutData.Type == LayoutComponent.ComponentType.Movable)
            {
                instance.HideBoundingBox();
            }
        }

        private void StopSelecting()
        {
            if (_isSelecting)
            {
                _isSelecting = false;
            }
        }

        private void EnsureHighlightMaterialInstance()
        {
            if (_highlightMaterialInstance == null)
            {
                _highlightMaterialInstance = Instantiate(highlightMaterial);
            }
        }
        
        private void OnDestroy()
        {
            if (_hasEvents)
            {
                _gestureManager.PointerTriggerPressed -= _selectAction;
            }
        }

        private void Start()
        {
            _gazeManager = BaseGazeManager.Instance;
            _gestureManager = BaseGestureManager.Instance;
            _compManager = BaseComponentManager.Instance;
            
            EnsureHighlightMaterialInstance();
        }
    }
}
