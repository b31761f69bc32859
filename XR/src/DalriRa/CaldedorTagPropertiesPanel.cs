using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;

namespace DalriRa
{
    /// <summary>
    /// Panel for one tag or tag group. SetCaldedorTag must run before RepositionPanel, since both
    /// read the stored tag data.
    /// </summary>
    public class CaldedorTagPropertiesPanel : MonoBehaviour
    {
        [Header("Header")]
        [SerializeField]
        private TextMeshProUGUI _tagNameText;
        [SerializeField]
        private Image _tagTypeImage;
        [SerializeField]
        private Sprite _tagGroupIcon;
        [SerializeField]
        private Sprite _tagIcon;
        
        [Header("Properties Display")]
        [SerializeField]
        private CaldedorTagPropertyRow _tagPropertyPrefab;
        [SerializeField]
        private Transform _propertiesUIContent;
        
        [Header("Draggable Annotation Handler")]
        [SerializeField]
        private DraggableAnnotationHandler _draggableAnnotationHandler;
        [SerializeField]
        private MeshRenderer _lineRenderer;

        private CaldedorTagData _caldedorTagData;


        /// <summary>
        /// Fills the header and rows and places the panel. For a Tag, tagHolderTransform becomes
        /// the parent of the line start, so the line follows the tag's holder.
        /// </summary>
        public void SetCaldedorTag(CaldedorTagData caldedorTagData, Transform tagHolderTransform)
        {
            _caldedorTagData = caldedorTagData;
            // Only TagGroup gets the group icon; every other type gets the tag icon.
            _tagTypeImage.sprite = _caldedorTagData.TagType == CaldedorTagType.TagGroup ? _tagGroupIcon : _tagIcon;

            Color tagGroupColor = _caldedorTagData.TagGroupColor;
            _tagTypeImage.color = tagGroupColor;
            
            //  Preserve line renderer's alpha.
            _lineRenderer.material.color = new Color(tagGroupColor.r, tagGroupColor.g, tagGroupColor.b, _lineRenderer.material.color.a);

            // Types other than TagGroup and Tag leave the line as it is.
            switch (_caldedorTagData.TagType)
            {
                case CaldedorTagType.TagGroup:
                {
                    // A tag group has no single point to draw from, so its line is hidden.
                    _lineRenderer.enabled = false;
                    break;
                }
                case CaldedorTagType.Tag:
                {
                    Transform lineStart = _draggableAnnotationHandler.AnnotationLineStart;
                    lineStart.parent = tagHolderTransform;
                    // The cast assumes a Tag-typed entry is a CaldedorTag. Any other object gives
                    // null here and throws.
                    lineStart.localPosition = (_caldedorTagData as CaldedorTag).GetBoundsCentre();
                    break;
                }
            }
            
            ShowTagProperties();
            // firstShow is true only here, so the line-start correction in ShowPropertiesPanel
            // applies only to the first placement.
            ShowPropertiesPanel(_caldedorTagData.TagType, true);
        }


        /// <summary>
        /// Places the panel one unit in front of the camera again, with no line-start correction.
        /// </summary>
        public void RepositionPanel()
        {
            ShowPropertiesPanel(_caldedorTagData.TagType);
        }


        public void ClosePanelButtonPressed()
        {
            // Destroys the whole panel object, including its property rows.
            Destroy(gameObject);
        }


        /// <summary>
        /// Rows are only ever added here. Calling it twice on one panel would give duplicate rows.
        /// </summary>
        private void ShowTagProperties()
        {
            _tagNameText.text = _caldedorTagData.ID;

            //  Not including name
            List<Tuple<string,string>> tagProperties = _caldedorTagData.GetProperties();
            // Starts at 1 because entry 0 is taken to be the name, which is already in the header.
            // An empty or one-item list makes no rows.
            for (int i = 1; i < tagProperties.Count; i++)
            {
                CaldedorTagPropertyRow propertyRow = Instantiate(_tagPropertyPrefab, _propertiesUIContent);
                propertyRow.SetTagDetails(tagProperties[i].Item1, tagProperties[i].Item2);
            }
        }
        
        // Position the Tag properties Panel in front of the camera visually (for best possible viewing / interaction) and drag from the tag the line that renders
        // from the tag to the properties panel.
        private void ShowPropertiesPanel(CaldedorTagType caldedorTagType, bool firstShow = false )
        {
            // Needs a camera tagged MainCamera. Without one, Camera.main is null and the next line
            // throws.
            Camera camera = Camera.main;
                
            //  Every time the panel is re-opened, its original position needs to be automatically updated so its still easily interactable.
            Transform cameraTransform = camera.transform;
            // One unit along the view direction, for example 1 m straight ahead of the head.
            Vector3 desiredPanelPosition = cameraTransform.position + cameraTransform.forward;

            //  offsetDir determined after new panel MoveOffset has been calculated, otherwise its always observed as pointing at the previous panel position.
            Vector3 offsetDir = Vector3.zero;
            if (firstShow && caldedorTagType == CaldedorTagType.Tag)
            {
                offsetDir = (desiredPanelPosition - _draggableAnnotationHandler.AnnotationLineStart.position) - _draggableAnnotationHandler.transform.position;
            }
            else
            {
                offsetDir = desiredPanelPosition - _draggableAnnotationHandler.transform.position;
            }

            // The handler is moved by an offset, not to an absolute position, so offsetDir must be
            // the difference from where it is now.
            _draggableAnnotationHandler.MoveOffset(offsetDir, true);
        }
    }
}
