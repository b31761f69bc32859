/*
 * Holds the references that tie an alternative model to its original component model, its CAD file
 * and its component instance. SetAlternativeProperties must be called before the getters are read.
 * It stores the three references, registers this model on the component instance, caches the
 * instance ID and fetches the triangle tracker from the same GameObject. IsCurrentlyVisible and
 * GroupedComponent are set from outside.
 */
using UnityEngine;
using XR.External;
using Tallafen.ProductionLayout;

namespace Solrelia.SwapComponent
{
    public class AlternativeComponentModel : MonoBehaviour
    {
        private OriginalComponentModel _originalComponentModel;
        private CADFile _cadFile;
        private ComponentInstance _componentInstance;
        private int _componentInstanceID;
        private ModelTriangleDefinitionTracker _modelTriangleTracker;

        public OriginalComponentModel OriginalComponentModel { get { return _originalComponentModel; } }
        public CADFile AlternativeModelCADFile { get { return _cadFile; } }
        public ComponentInstance ComponentInstance { get { return _componentInstance; } }
        public int ComponentInstanceID { get { return _componentInstanceID; } }
        public bool IsCurrentlyVisible { get; set; }
        public GroupedComponent GroupedComponent { get; set; }
        public ModelTriangleDefinitionTracker ModelTriangleDefinitionTracker { get { return _modelTriangleTracker; } }

        public void SetAlternativeProperties(OriginalComponentModel originalComponentModel, CADFile cadFile, ComponentInstance componentInstance)
        {
            _originalComponentModel = originalComponentModel;
            _cadFile = cadFile;
            _componentInstance = componentInstance;
            // componentInstance must be non-null, because it is dereferenced here and receives a
            // back-reference to this model.
            _componentInstance.SetAlternativeComponentModelReference(this);
            _componentInstanceID = _componentInstance.InstanceId;
            // Fetched from this GameObject; null when no such component is attached.
            _modelTriangleTracker = GetComponent<ModelTriangleDefinitionTracker>();
        }
    }
}
