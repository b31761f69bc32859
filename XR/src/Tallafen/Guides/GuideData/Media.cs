using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using UnityEngine;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        /// <summary> Information describing the media attachment.</summary>
        public class Media
        {
            #region Public Properties
            /// <summary> Unique Id. </summary>
            public Guid Id
            {
                get { return _id; }
            }
            private Guid _id;

            /// <summary> Name of the image. </summary>
            public string Name
            {
                get { return _name; }
            }
            private string _name;

            /// <summary> The image sprite. </summary>
            public Sprite ImageSprite
            {
                get
                {
                    // Reading this only logs an error when an image has no sprite. It still
                    // returns null, and callers have to handle that.
                    if (IsImage && _imageSprite == null)
                    {
                        Debug.LogError("No Image Sprite has been established for MediaItem with Name = " + Name);
                    }
                    return _imageSprite;
                }
                set { _imageSprite = value; }
            }
            private Sprite _imageSprite;

            /// <summary> Query if this object is image. </summary>
            /// <returns> True if image, false if not. </returns>
            public bool IsImage
            {
                get
                {
                    bool isImage = false;
                    // The type is judged only by the file name's extension, ignoring case. A name
                    // with no listed extension is neither an image nor a video, and a null Name
                    // throws.
                    List<string> imageExtensions = new List<string>() { ".png", ".jpg", ".jpeg", ".tga", ".gif", ".bmp", ".iff", ".pict", ".psd", ".tiff" };

                    foreach (string s in imageExtensions)
                    {
                        if (Name.EndsWith(s, StringComparison.OrdinalIgnoreCase))
                        {
                            isImage = true;
                            break;
                        }
                    }
                    return isImage;
                }
            }
            /// <summary> Query if this object is video. </summary>
            /// <returns> True if video, false if not. </returns>
            public bool IsVideo
            {
                get
                {
                    bool isVideo = false;
                    List<string> videoExtensions = new List<string>() { ".dv", ".m4v", ".mov", ".mp4", ".mpg", ".mpeg", ".ogv", ".vp8", ".webm" };

                    // Stops at the first extension that matches. For example, "Clip.MP4" matches
                    // ".mp4", because case is ignored.
                    for (int i = 0; i < videoExtensions.Count && !isVideo; i++)
                    {
                        if (Name.EndsWith(videoExtensions[i], StringComparison.OrdinalIgnoreCase))
                        {
                            isVideo = true;
                        }
                    }
                    return isVideo;
                }
            }

            /// <summary>
            /// Starts true. Nothing here sets it to false; that has to happen elsewhere.
            /// </summary>
            public bool FoundOnServer
            {
                get { return _foundOnServer; }
                set { _foundOnServer = value; }
            }
            private bool _foundOnServer = true;

            /// <summary> A list of media instances that are attached to this media. </summary>
            public ReadOnlyCollection<MediaInstance> Instances
            {
                get
                {
                    return _instances.AsReadOnly();
                }
            }

            /// <summary> A list instances. </summary>
            private List<MediaInstance> _instances = new List<MediaInstance>();
            #endregion
            /// <summary> XML Constructor</summary>
            /// <param name="media"> The media. </param>
            /// <param name="version"> The guide version. </param>
            public Media(XML.GuideXML.MediaItem media, GuideVersion version)
            {
                // The XML Id is used as-is, even if it is empty.
                _id = media.Id;
                _name = media.Name;
                foreach (var instance in media.MediaInstances)
                {
                    // The guide version is passed on to decide how old files store media
                    // visibility.
                    _instances.Add(new MediaInstance(this, instance, version));
                }
            }

            /// <summary> Creates a new Media Instance from this Media given a MediaItem. </summary>
            /// <param name="media"> The media. </param>
            /// <returns> The new media instance. </returns>
            public MediaInstance CreateMediaInstance(GuidesMediaItem media)
            {
                _instances.Add(new MediaInstance(this, media));
                return _instances[_instances.Count - 1];
            }

            /// <summary> Removes the given media instance. </summary>
            /// <param name="mediaInstance"> The media instance. </param>
            public void RemoveMediaInstance(MediaInstance mediaInstance)
            {
                // Removing an instance that is not in the list does nothing and logs nothing.
                if (_instances.Contains(mediaInstance))
                {
                    _instances.Remove(mediaInstance);
                }
            }
        }
    }
}
