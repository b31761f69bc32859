/*
 * Wraps one scene tag together with its owning group. It exposes the tag's bounds, an indicator
 * object that is created on demand, and a list of display properties. The indicator is created the
 * first time the tag's visibility turns On; after that, visibility changes only show or hide it,
 * and Clear destroys it. The property list is built on the first GetProperties call and cached
 * through _processed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalriRa
{
    public class CaldedorTag : CaldedorTagData
    {
        private Caldedor.Viewer.Scene.Tag _tag;

        private CaldedorTagGroup _tagGroup;
        private CaldedorTagIndicator _tagIndicator;

        /// <summary>
        /// Colour comes from the group, so every tag in a group reports the same colour.
        /// </summary>
        public override Color TagGroupColor => _tagGroup.TagGroupColor;

        public CaldedorTag(Caldedor.Viewer.Scene.Tag tag, CaldedorTagGroup tagGroup)
        {
            _tag = tag;
            _tagGroup = tagGroup;
            _tagType = CaldedorTagType.Tag;
            // The ID is the tag's data id and the list ID is its tag list id.
            _id = _tag.dataId;
            _listID = _tag.tagListId;
        }

        public void GetBounds(out Vector3 min, out Vector3 max)
        {
            if (_tag.boundingBox.hasValue)
            {
                Caldedor.Data.BoundingBoxDouble bb = _tag.boundingBox.value;
                // Y and Z are swapped when converting to a Unity vector, and doubles are narrowed
                // to float. For example, xMin 1, yMin 2, zMin 3 gives min (1, 3, 2).
                min = new Vector3((float)bb.xMin, (float)bb.zMin, (float)bb.yMin);
                max = new Vector3((float)bb.xMax, (float)bb.zMax, (float)bb.yMax);
            }
            else
            {
                // Without a bounding box both corners are zero, which looks the same as a
                // zero-sized box at the origin.
                min = Vector3.zero;
                max = Vector3.zero;
            }
        }

        public Vector3 GetBoundsCentre()
        {
            if(_tag.boundingBox.hasValue)
            {
                Caldedor.Data.BoundingBoxDouble bb = _tag.boundingBox.value;
                // Midpoint per axis, using the same Y/Z swap; for example, xMin 0 and xMax 4 give
                // x = 2.
                return new Vector3((float)(bb.xMax + bb.xMin) / 2f, (float)(bb.zMax + bb.zMin) / 2f, (float)(bb.yMax + bb.yMin) / 2f);
            }
            else
            {
                return Vector3.zero;
            }
        }

        public void SetCaldedorTagIndicator(ref CaldedorTagIndicator tagIndicator)
        {
            _tagIndicator = tagIndicator;
            // Points the indicator back at this tag so its selection can reach OnTagSelected.
            _tagIndicator.SetCaldedorTag(this);
        }

        #region override methods

        public override ref List<System.Tuple<string, string>> GetProperties()
        {
            ProcessProperties();
            return ref base.GetProperties();
        }

        public override void ChangeVisibility(MixedToggleStateEnum visibilityState)
        {
            base.ChangeVisibility(visibilityState);
            // An indicator is created only on the first change to On. Off and Mixed hide an
            // existing indicator, so Mixed counts as hidden.
            if (_visibilityState == MixedToggleStateEnum.On && _tagIndicator == null)
            {
                _tagIndicator = CaldedorHelpers.CreateTagIndicator(this);
            }
            if(_tagIndicator != null)
            {
                _tagIndicator.SetVisibility(visibilityState == MixedToggleStateEnum.On);
            }
        }

        public override void Clear()
        {
            if (_tagIndicator != null)
            {
                _tagIndicator.Clear();
            }
            // Cleared so a later change to On creates a fresh indicator.
            _tagIndicator = null;
            base.Clear();
        }

        #endregion

        private void ProcessProperties()
        {
            if (_processed)
                return;

            _properties.Add(new System.Tuple<string, string>("ID", _id));

            // The System.DateTime constructor throws if any field is out of range, such as a month
            // of 0. ToString then uses the current culture's format.
            _properties.Add(new System.Tuple<string, string>("Created at", new System.DateTime(_tag.createdAt.year,
                _tag.createdAt.month, _tag.createdAt.day, _tag.createdAt.hours, _tag.createdAt.minutes, _tag.createdAt.seconds).ToString()));

            var caldedorUser = CaldedorHelpers.GetCaldedorUser(_tag.createdBy);
            if (caldedorUser != null)
                _properties.Add(new System.Tuple<string, string>("Created by", caldedorUser.FullName));

            // The "Updated" entries are added only when the update time differs from the creation
            // time.
            if(_tag.createdAt != _tag.updatedAt)
            {
                _properties.Add(new System.Tuple<string, string>("Updated at", new System.DateTime(_tag.updatedAt.year,
                    _tag.updatedAt.month, _tag.updatedAt.day, _tag.updatedAt.hours, _tag.updatedAt.minutes, _tag.updatedAt.seconds).ToString()));

                caldedorUser = CaldedorHelpers.GetCaldedorUser(_tag.updatedBy);
                if (caldedorUser != null)
                    _properties.Add(new System.Tuple<string, string>("Updated by", caldedorUser.FullName));
            }

            if (_tag.tagClass.hasValue) _properties.Add(new System.Tuple<string, string>("Tag Class", _tag.tagClass.value));
            if (_tag.functionalSystem.hasValue) _properties.Add(new System.Tuple<string, string>("Functional System", _tag.functionalSystem.value));
            if (_tag.description.hasValue) _properties.Add(new System.Tuple<string, string>("Description", _tag.description.value));
            if (_tag.url.hasValue) _properties.Add(new System.Tuple<string, string>("URL", _tag.url.value));
            if (_tag.unit.hasValue) _properties.Add(new System.Tuple<string, string>("Unit", _tag.unit.value.ToString()));
            if (_tag.confidence.hasValue) _properties.Add(new System.Tuple<string, string>("Confidence", _tag.confidence.value.ToString()));
            if (_tag.nature.hasValue) _properties.Add(new System.Tuple<string, string>("Nature", _tag.nature.value));

            if (_tag.customFields.hasValue)
            {
                foreach(var customField in _tag.customFields.value)
                {
                    _properties.Add(new System.Tuple<string, string>(customField.name, customField.value));
                }
            }

            if(_tag.metadata.hasValue)
            {
                foreach (var metaData in _tag.metadata.value)
                {
                    // GetMetadataDefinition returns an empty string for an id it doesn't know, so
                    // metadata without a definition in the group is left out.
                    string metaDataDefinition = _tagGroup.GetMetadataDefinition(metaData.id);

                    if(!string.IsNullOrEmpty(metaDataDefinition))
                        _properties.Add(new System.Tuple<string, string>(metaDataDefinition, metaData.value));
                }
            }

            _processed = true;
        }
    }
}
