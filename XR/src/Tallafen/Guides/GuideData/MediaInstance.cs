using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary> This class stores information on individual MediaInstances</summary>
        public class MediaInstance
        {
            #region Public Getter Properties

            /// <summary> The media this instance is attached to. </summary>
            public Media Media
            {
                get
                {
                    return _media;
                }
            }

            /// <summary> The linked media item. </summary>
            public GuidesMediaItem LinkedMedia
            {
                get { return _linkedMediaItem; }
            }

            /// <summary> Returns the _stepDataCollection member as a List<StepData> object.</summary>
            public List<StepData> StepDataOutputForSaving
            {
                get
                {
                    var output = new List<StepData>();
                    foreach (var element in _stepDataCollection)
                    {
                        output.Add(element);
                    }
                    return output;
                }
            }

            #endregion

            #region Private Variables

            private Media _media;
            private GuidesMediaItem _linkedMediaItem;
            /// <summary> A list of StepData. This lists steps and their attributes that work with the attachment.</summary>
            private StepDataCollection _stepDataCollection = new StepDataCollection();
            #endregion

            #region Constructors

            /// <summary>  
            /// 
            /// This constructor loads data from a GuideXML Mediainstance component.
            /// The data is loaded into a Data.MediaInstance strurecture.
            /// 
            /// </summary>
            /// <param name="media"></param>
            /// <param name="mediaXML"></param>
            /// <param name="version"></param>
            public MediaInstance(Media media, XML.GuideXML.MediaInstance mediaXML, GuideVersion version)
            {
                _media = media;
                foreach (var position in mediaXML.Positions)
                {
                    // Positions without a step ID are dropped, so they won't be written back when
                    // the guide is saved.
                    if (position.StepId == Guid.Empty)
                    {
                        Debug.LogError("Empty StepID! Skipping step...");
                    }
                    else
                    {
                        // If the version is "0", visibility is forced to true and the stored flag
                        // is ignored.
                        _stepDataCollection.Add(new StepData(position, version));
                    }
                }
            }
            /// <summary>  
            /// 
            /// This constructor loads data from a GuidesMediaItem.
            /// The data is loaded into a Data.MediaInstance strurecture.
            /// 
            /// </summary>
            /// <param name="media"></param>
            /// <param name="mediaObject"></param>
            public MediaInstance(Media media, GuidesMediaItem mediaObject)
            {
                // A media instance created from the scene has no step data until GetStepData or a
                // save fills it.
                _media = media;
                _linkedMediaItem = mediaObject;
            }

            #endregion

            #region Public Methods

            /// <summary> Given a step ID, returns the step data that matches that ID.</summary>
            /// <param name="stepId"> Identifier for the step. </param>
            /// <returns> The step data. </returns>
            public StepData GetStepData(Guid stepId)
            {
                if (!_stepDataCollection.Contains(stepId))
                {
                    // The new entry is hidden and at the origin, and it stays in the saved output.
                    _stepDataCollection.Add(new StepData(stepId));
                }
                return _stepDataCollection[stepId];
            }

            #endregion

            #region Public Setting Methods
            /// <summary>    Sets a link to the MediaItem in the scene for this media instance.</summary>
            /// <param name="mediaItem"></param> A valid MediaItem in the scene.
            public void SetLinkedMedia(GuidesMediaItem mediaItem)
            {
                _linkedMediaItem = mediaItem;
            }
            #endregion
        }
    }
}
