using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Caldedor.Utils;
using Caldedor.Data;

namespace Caldedor.Viewer.Scene
{
    public partial class CameraState
    {

        // ------------------
        // NATIVE INTERFACE
        // ------------------

        // Get the position of the camera state
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Camera_state_position(IntPtr cameraState);

        // Get the target of the camera state
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Camera_state_target(IntPtr cameraState);

        // Get the rotation of the camera state
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Camera_state_rotation(IntPtr cameraState);

        // Get the view direction of the camera state
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Camera_state_view_direction(IntPtr cameraState);

        // Get the rotation quaternion of the camera state
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Camera_state_rotation_quaternion(IntPtr cameraState);

        // Get the fov of the camera state
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Camera_state_fov(IntPtr cameraState);
        
        // Get the overview scale of the camera state
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Camera_state_overview_scale(IntPtr cameraState);

        // Get the ortho of the camera state
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Camera_state_ortho(IntPtr cameraState);

        // Get the camera type of the camera state
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Camera_state_camera_type(IntPtr cameraState);

        /// <summary>
        /// Each field is an Option, so a value missing on the native side is kept apart from a
        /// default value such as zero or false.
        /// </summary>
        public Option<Data.Translation> position { get; private set; }
        
        public Option<Data.Translation> target { get; private set; }

        public Option<Data.Translation> rotation { get; private set; }

        public Option<string> viewDirection { get; private set; }

        public Option<Data.Quaternion> rotationQuaternion { get; private set; }

        public Option<double> fov { get; private set; }

        public Option<double> overviewScale { get; private set; }

        public Option<bool> ortho { get; private set; }

        public Option<string> cameraType { get; private set; }

        /// <summary>
        /// Each native call returns a pointer to an optional value, which the read helpers turn
        /// into an Option.
        /// </summary>
        public CameraState(IntPtr cameraState)
        {
            this.position = readTranslation(CameraState.Camera_state_position(cameraState));
            this.target = readTranslation(CameraState.Camera_state_target(cameraState));
            this.rotation = readTranslation(CameraState.Camera_state_rotation(cameraState));
            this.viewDirection = readString(CameraState.Camera_state_view_direction(cameraState));
            this.rotationQuaternion = readQuaternion(CameraState.Camera_state_rotation_quaternion(cameraState));
            this.fov = readDouble(CameraState.Camera_state_fov(cameraState));
            this.overviewScale = readDouble(CameraState.Camera_state_overview_scale(cameraState));
            this.ortho = readBool(CameraState.Camera_state_ortho(cameraState));
            this.cameraType = readString(CameraState.Camera_state_camera_type(cameraState));
        }
    }

    /// <summary>
    /// Copies the name and value of one custom field of a tag.
    /// </summary>
    public class TagCustomField
    {
        // ------------------
        // NATIVE INTERFACE
        // ------------------

        // Get the name of the tag custom field
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_custom_field_name(IntPtr customField);

        // 	Get the value of the tag custom field
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_custom_field_value(IntPtr customField);

        public string name { get; private set; }

        public string value { get; private set; }

        public TagCustomField(IntPtr customField)
        {
            // A null pointer from either call gives a null string.
            this.name = Marshal.PtrToStringAnsi(TagCustomField.Tag_custom_field_name(customField));
            this.value = Marshal.PtrToStringAnsi(TagCustomField.Tag_custom_field_value(customField));
        }
    }

    /// <summary>
    /// Holds one metadata entry of a tag as an id and value pair of strings.
    /// </summary>
    public class TagMetadata
    {

        // ------------------
        // NATIVE INTERFACE
        // ------------------

        // Get the id of the given tag metadata
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_metadata_id(IntPtr metadata);

        //	Get the value of the given tag metadata
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_metadata_value(IntPtr metadata);

        public string id { get; private set; }

        public string value { get; private set; }

        public TagMetadata(IntPtr metadata)
        {
            // A null pointer from either call gives a null string.
            this.id = Marshal.PtrToStringAnsi(TagMetadata.Tag_metadata_id(metadata));
            this.value = Marshal.PtrToStringAnsi(TagMetadata.Tag_metadata_value(metadata));
        }
    }

    public partial class Tag
    {
        // ------------------
        // NATIVE INTERFACE
        // ------------------

        // Get the id of the given tag
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_id(IntPtr tag);

        // Get the tag list id of the given tag
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_tag_list_id(IntPtr tag);

        // Get the created at of the given tag
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_created_at(IntPtr tag);

        // Get the created by of the given tag
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_created_by(IntPtr tag);

        // Get the updated at of the given tag
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_updated_at(IntPtr tag);

        // Get the updated by of the given tag
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_updated_by(IntPtr tag);

        // Get the data id of the given tag
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_data_id(IntPtr tag);

        // 	Get the sub id of the given tag
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_sub_id(IntPtr tag);

        // Get the name option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_name(IntPtr tag);

        // Get the bounding box option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_bounding_box(IntPtr tag);

        // Get the oriented bounding box option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_oriented_bounding_box(IntPtr tag);

        // Get the model option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_model(IntPtr tag);

        // Get the size of the model option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Tag_model_list_size(IntPtr model);

        // Get the element at the given index of the model
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_model_list_at(IntPtr model, uint index);

        // Get the class option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_class(IntPtr tag);

        // Get the camera state option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_camera_state(IntPtr tag);

        // Get the unit option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_unit(IntPtr tag);

        // Get the functional system option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_functional_system(IntPtr tag);

        // Get the description option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_description(IntPtr tag);

        // Get the url option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_url(IntPtr tag);

        // Get the confidence option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_confidence(IntPtr tag);

        // Get the scan uuids option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_scan_uuids(IntPtr tag);

        // Get the size of the scan uuids list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Tag_scan_uuids_list_size(IntPtr scanUuids);

        // Get the element at the given index of the scan uuids list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_scan_uuids_list_at(IntPtr scanUuids, uint index);


        // Get the needs validation option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_needs_validation(IntPtr tag);

        // Get the nature option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_nature(IntPtr tag);

        // Get the custom fields option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_custom_fields(IntPtr tag);

        // Get the size of the custom fields list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Tag_custom_fields_list_size(IntPtr customFields);

        // Get the element at the given index of the custom fields list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_custom_fields_list_at(IntPtr customFields, uint index);

        // Get the name of the tag custom field
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_custom_field_name(IntPtr customField);

        //	Get the value of the tag custom field
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_custom_field_value(IntPtr customField);

        // Get the metadata option
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_metadata(IntPtr tag);

        // Get the size of the metadata list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Tag_metadata_list_size(IntPtr metadata);

        // Get the element at the given index of the metadata list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_metadata_list_at(IntPtr metadata, uint index);

        // Get the id of the given tag metadata
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_metadata_id(IntPtr metadata);

        // Get the value of the given tag metadata
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_metadata_value(IntPtr metadata);

        // Get the size of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Tags_list_size(IntPtr tags);

        // Get the tag at the given index
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tags_list_at(IntPtr tags, uint index);

        /// <summary>
        /// The required fields are plain strings or dates; optional fields from subId onward are
        /// Options.
        /// </summary>
        public string id { get; private set; }

        public string tagListId { get; private set; }

        public Data.DateTime createdAt { get; private set; }

        public string createdBy { get; private set; }

        public Data.DateTime updatedAt { get; private set; }

        public string updatedBy { get; private set; }

        public string dataId { get; private set; }

        public Option<string> subId { get; private set; }

        public Option<string> name { get; private set; }

        public Option<BoundingBoxDouble> boundingBox { get; private set; }

        public Option<OrientedBoundingBoxDouble> orientedBoundingBox { get; private set; }

        /// <summary>
        /// The model is an optional list of axis-aligned boxes, separate from the single
        /// boundingBox.
        /// </summary>
        public Option<List<BoundingBoxDouble>> model { get; private set; }

        public Option<string> tagClass { get; private set; }

        /// <summary>
        /// When present, this is a full CameraState built from the native state.
        /// </summary>
        public Option<CameraState> cameraState { get; private set; }

        public Option<double> unit { get; private set; }

        public Option<string> functionalSystem { get; private set; }

        public Option<string> description { get; private set; }

        public Option<string> url { get; private set; }

        public Option<double> confidence { get; private set; }

        public Option<List<string>> scanUuids { get; private set; }

        public Option<bool> needsValidation { get; private set; }

        public Option<string> nature { get; private set; }

        public Option<List<TagCustomField>> customFields { get; private set; }

        public Option<List<TagMetadata>> metadata { get; private set; }

        /// <summary>
        /// The required fields are read straight from their pointers, while each optional field
        /// goes through a helper that returns an Option.
        /// </summary>
        public Tag(IntPtr tag)
        {
            // Read the id
            this.id = Marshal.PtrToStringAnsi(Tag_id(tag));

            // Read the tag list id
            this.tagListId = Marshal.PtrToStringAnsi(Tag_tag_list_id(tag));

            // Read the created at
            this.createdAt = new Data.DateTime(Tag_created_at(tag));

            // Read the created by
            this.createdBy = Marshal.PtrToStringAnsi(Tag_created_by(tag));

            // Read the updated at
            this.updatedAt = new Data.DateTime(Tag_updated_at(tag));

            // Read the updated by
            this.updatedBy = Marshal.PtrToStringAnsi(Tag_updated_by(tag));

            // Read the data id
            this.dataId = Marshal.PtrToStringAnsi(Tag_data_id(tag));

            // Read the sub id
            this.subId = Tag.readString(Tag_sub_id(tag));

            // Read the name
            this.name = Tag.readString(Tag_name(tag));

            // Read the bounding box
            this.boundingBox = Tag.readBoundingBox(Tag_bounding_box(tag));

            // Read the oriented bounding box
            this.orientedBoundingBox = Tag.readOrientedBoundingBox(Tag_oriented_bounding_box(tag));

            // Read the model
            this.model = Tag.readModel(tag);

            // Read the class
            this.tagClass = Tag.readString(Tag_class(tag));

            // Read the camera state
            this.cameraState = this.readCameraState(tag);

            // Read the unit
            this.unit = Tag.readDouble(Tag_unit(tag));            

            // Read the functional system
            this.functionalSystem = Tag.readString(Tag_functional_system(tag));

            // Read the description
            this.description = Tag.readString(Tag_description(tag));

            // Read the url
            this.url = Tag.readString(Tag_url(tag));

            // Read the confidence
            this.confidence = Tag.readDouble(Tag_confidence(tag));

            // Read the scan uuids
            this.scanUuids = Tag.readScanUuids(tag);

            // Read the needs validation
            this.needsValidation = Tag.readBool(Tag_needs_validation(tag));

            // Read the nature
            this.nature = Tag.readString(Tag_nature(tag));

            // Read the custom fields
            this.customFields = Tag.readCustomFields(tag);

            // Read the metadata
            this.metadata = Tag.readMetadata(tag);
        }
    }
}
