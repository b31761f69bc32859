/*
 * Wraps a tag list as the visibility parent of its tags. Visibility set on the group is pushed
 * down to each tag. Each tag's own change is reported back through
 * OnChildTagVisibilityStateChanged, which recomputes the group as On, Off or Mixed. Hiding the
 * workzone forces the group and its tags Off and marks them disabled. SetTags must be given a
 * non-null list before tags take part; Clear unsubscribes from the tags and drops them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalriRa
{
    public class CaldedorTagGroup : CaldedorTagData
    {
        private Caldedor.Viewer.Scene.TagList _tagList;

        private List<CaldedorTag> _tags;
        /// <summary>
        /// Taken from the list in SetTags and not updated if that list changes later.
        /// </summary>
        private int _tagsCount;

        private string _workzoneID = string.Empty;
        public string Name => _tagList.name;
        public string Description => _tagList.description.hasValue ? _tagList.description.value : null;
        private Color _tagGroupColor = Color.white;
        private bool _hasColor = false;

        /// <summary>
        /// Tracks the workzone's visibility, separate from the group's own On/Off/Mixed state.
        /// </summary>
        private bool _visibility;

        public System.Action<bool> OnWorkzoneVisibilityStateChanged;

        public List<CaldedorTag> Tags => _tags;
        public int TagsCount => _tagsCount;
        public bool ContainsTags => _tagsCount > 0;

        public string WorkzoneID => _workzoneID;

        public override Color TagGroupColor => _tagGroupColor;
        public bool Visibility => _visibility;

        public CaldedorTagGroup(Caldedor.Viewer.Scene.TagList tagList) 
        {
            _tagList = tagList;
            _tagType = CaldedorTagType.TagGroup;

            // The group's ID is its name; the list's own id goes into _listID.
            _id = _tagList.name;
            _listID = _tagList.id;
            _workzoneID = _tagList.workzoneId;

            _hasColor = _tagList.color.hasValue;
            if (_hasColor)
            {
                // Channels from 0–255 are scaled to 0–1, and alpha stays 1 from white. For
                // example, red 255, green 128, blue 0 gives about (1, 0.502, 0).
                _tagGroupColor.r = _tagList.color.value.red / 255f;
                _tagGroupColor.g = _tagList.color.value.green / 255f;
                _tagGroupColor.b = _tagList.color.value.blue / 255f;
                // Pure black is treated as no colour: the group falls back to white and its Color
                // property shows an empty value.
                if(_tagGroupColor.r == 0 && _tagGroupColor.g == 0 && _tagGroupColor.b == 0)
                {
                    _tagGroupColor.r = 1;
                    _tagGroupColor.g = 1;
                    _tagGroupColor.b = 1;
                    _hasColor = false;
                }
            }
        }

        public void SetTags(List<CaldedorTag> tags)
        {
            _tags = tags;
            // A null list throws here.
            _tagsCount = _tags.Count;

            foreach(var tag in _tags)
            {
                // Every tag reports its visibility changes back to the group so the group's mixed
                // state stays current.
                tag.OnVisibilityStateChanged += OnChildTagVisibilityStateChanged;
            }
        }

        public string GetMetadataDefinition(string metaDataID)
        {
            // Linear search that returns the first matching name, or an empty string when no
            // definitions exist or none match.
            if(_tagList.metadataDefinitions.hasValue)
            {
                foreach (var metaDataDef in _tagList.metadataDefinitions.value)
                {
                    if (metaDataDef.id == metaDataID)
                        return metaDataDef.name;
                }
            }
            return string.Empty;
        }

        public void WorkzoneVisibilityStateChanged(MixedToggleStateEnum workzoneVisiblityState)
        {
            // Only On counts as visible; Off and Mixed both hide the group.
            _visibility = workzoneVisiblityState == MixedToggleStateEnum.On;
            OnWorkzoneVisibilityStateChanged?.Invoke(_visibility);
            if(!_visibility)
            {
                // Turning the group Off also turns every tag Off before the group and each tag are
                // marked disabled.
                ChangeVisibility(MixedToggleStateEnum.Off);
                WorkzoneDisabled();

                if (ContainsTags)
                {
                    foreach (var tag in _tags)
                        tag.WorkzoneDisabled();
                }
            }
        }

        #region override methods

        public override ref List<System.Tuple<string, string>> GetProperties()
        {
            ProcessProperties();
            return ref base.GetProperties();
        }

        public override void ChangeVisibility(MixedToggleStateEnum visibilityState)
        {
            // The group's state is set before the tags'. A child report that matches this new
            // state therefore hits the early return in OnChildTagVisibilityStateChanged.
            base.ChangeVisibility(visibilityState);

            if(_tags != null)            
            {
                foreach (var tag in _tags)
                {
                    tag.ChangeVisibility(visibilityState);
                }
            }
        }

        public override void Clear()
        {
            // A group whose list had no tags (NotFound) never got a tag list.
            foreach (var caldedorTag in _tags ?? new List<CaldedorTag>())
            {
                caldedorTag.OnVisibilityStateChanged -= OnChildTagVisibilityStateChanged;
                caldedorTag.Clear();
            }
            _tags?.Clear();
            _tags = null;

            base.Clear();
        }
        #endregion

        private void ProcessProperties()
        {
            if (_processed)
                return;

            _properties.Add(new System.Tuple<string, string>("Name", Name));

            _properties.Add(new System.Tuple<string, string>("Created at", new System.DateTime(_tagList.createdAt.year, 
                _tagList.createdAt.month, _tagList.createdAt.day, _tagList.createdAt.hours, _tagList.createdAt.minutes, _tagList.createdAt.seconds).ToString()));

            var caldedorUser = CaldedorHelpers.GetCaldedorUser(_tagList.createdBy);
            if(caldedorUser != null)
                _properties.Add(new System.Tuple<string, string>("Created by", caldedorUser.FullName));

            if (_tagList.createdAt != _tagList.updatedAt)
            {
                _properties.Add(new System.Tuple<string, string>("Updated at", new System.DateTime(_tagList.updatedAt.year,
                 _tagList.updatedAt.month, _tagList.updatedAt.day, _tagList.updatedAt.hours, _tagList.updatedAt.minutes, _tagList.updatedAt.seconds).ToString()));

                caldedorUser = CaldedorHelpers.GetCaldedorUser(_tagList.updatedBy);
                if (caldedorUser != null)
                    _properties.Add(new System.Tuple<string, string>("Updated by", caldedorUser.FullName));
            }

            // Empty when the group has no colour, otherwise a hex string such as "#FF8000".
            _properties.Add(new System.Tuple<string, string>("Color", _hasColor ? "#" + ColorUtility.ToHtmlStringRGB(_tagGroupColor) : ""));

            if (_tagList.description.hasValue) _properties.Add(new System.Tuple<string, string>("Description", _tagList.description.value));

            _properties.Add(new System.Tuple<string, string>("Tags Count", _tagsCount.ToString()));
            
            _processed = true;
        }

        #region private methods

        private void OnChildTagVisibilityStateChanged(MixedToggleStateEnum visibilityState)
        {
            // A report equal to the group's current state can't change the result, so the scan is
            // skipped.
            if (visibilityState == _visibilityState)
                return;

            bool allVisible = true;
            bool allNotVisible = true;

            // Mixed children clear neither flag. For example, tags On, On, Off give Mixed; all On
            // gives On; all Mixed, or no tags at all, also give On.
            foreach (var tag in _tags)
            {
                switch(tag.VisibilityState)
                {
                    case MixedToggleStateEnum.Off:
                        allVisible = false;
                        break;
                    case MixedToggleStateEnum.Mixed:
                        break;
                    case MixedToggleStateEnum.On:
                        allNotVisible = false;
                        break;
                }     
            }

            if (allVisible)
            {
                // base.ChangeVisibility updates only the group, so the new state is not pushed
                // back down to the tags, which would start a loop.
                base.ChangeVisibility(MixedToggleStateEnum.On);
            }
            else if (allNotVisible)
            {
                base.ChangeVisibility(MixedToggleStateEnum.Off);
            }
            else
            {
                base.ChangeVisibility(MixedToggleStateEnum.Mixed);
            }
        }

        #endregion
    }
}
