using TMPro;
using UnityEngine;
using XR.UI;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// This is used to provide a link to a Path video in the <see cref="PathAnalysisPanel"/>
    /// </summary>
    public class PathAnalysisVideoSelectionRow : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _videoNameText;

        [Header("Icon")]
        [SerializeField]
        private UnityEngine.UI.Image _iconImage;
        [SerializeField]
        private Sprite _headViewSprite;
        [SerializeField]
        private Sprite _externalViewSprite;

        private PathVideo _linkedPathVideo;
        private PathAnalysisOverviewInterface _linkedInterface;

        /// <summary>
        /// Sets this row up to display for the provided path video
        /// <para>The overallAnalysisPanel is used to switch the current display when this options button is pressed</para>
        /// </summary>
        public void SetLinkedInstance(PathVideo pathVideo, PathAnalysisOverviewInterface pathAnalysisOverviewInterace)
        {
            _linkedPathVideo = pathVideo;
            _linkedInterface = pathAnalysisOverviewInterace;

            //set the display text
            if (!string.IsNullOrEmpty(pathVideo.Name))
                _videoNameText.text = pathVideo.Name;

            //set the icon
            _iconImage.sprite = pathVideo.Type == PathAnalysisManager.PathVideoType.HeadView ? _headViewSprite : _externalViewSprite;
        }

        /// <summary>
        /// SetLinkedInstance must have been called first, or there is no interface to call.
        /// </summary>
        public void OnRowButtonPressed()
        {
            _linkedInterface.DisplayPathVideo(_linkedPathVideo);
        }
    }
}
