using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Caldedor.Utils;
using Caldedor.Data;

namespace Caldedor.Viewer.Scene
{
    /// <summary>
    /// Holds the id and name of a metadata field defined by a tag list.
    /// </summary>
    public class TagMetadataDefinition
    {

        // ------------------
        // NATIVE INTERFACE
        // ------------------

        // Get the id of the given tag metadata defintiton
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_metadata_definition_id(IntPtr metadataDefinition);

        // Get the name of the given tag metadata defintiton
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_metadata_definition_name(IntPtr metadataDefinition);

        public string id { get; private set; }

        public string name { get; private set; }

        public TagMetadataDefinition(IntPtr metadataDefinition)
        {
            // A null pointer from either call gives a null string.
            this.id = Marshal.PtrToStringAnsi(TagMetadataDefinition.Tag_metadata_definition_id(metadataDefinition));
            this.name = Marshal.PtrToStringAnsi(TagMetadataDefinition.Tag_metadata_definition_name(metadataDefinition));
        }
    }

    public partial class TagList
    {
        // ------------------
        // NATIVE INTERFACE
        // ------------------

        // Get the project id of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_project_id(IntPtr tagList);

        // Get the workzone id of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_workzone_id(IntPtr tagList);

        // Get the id of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_id(IntPtr tagList);

        //	Get the created at of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_created_at(IntPtr tagList);

        //	Get the created by of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_created_by(IntPtr tagList);

        //	Get the updated at of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_updated_at(IntPtr tagList);

        //	Get the updated by of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_updated_by(IntPtr tagList);

        //	Get the name of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_name(IntPtr tagList);

        //	Get the description of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_description(IntPtr tagList);

        //	Get the color of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_color(IntPtr tagList);

        //	Get the pending of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_pending(IntPtr tagList);

        //	Get the metadata definitions of the tags list
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_list_metadata_definitions(IntPtr tagList);

        //	Get the size of the metadata definitions
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern uint Tag_metadata_definitions_list_size(IntPtr metadataDefinitions);

        //	Get the metadata definition at the given index
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_metadata_definitions_list_at(IntPtr metadataDefinitions, uint index);


        // Get the id of the given tag metadata defintiton
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_metadata_definition_id(IntPtr metadataDefinition);

        // Get the name of the given tag metadata defintiton
        [DllImport("caldedor_sdk_c_api.dll")]
        private static extern IntPtr Tag_metadata_definition_name(IntPtr metadataDefinition);

        /// <summary>
        /// The fields up to name are required; description, color, pending and metadata definitions
        /// are Options.
        /// </summary>
        public string projectId { get; private set; }

        public string workzoneId { get; private set; }

        public string id { get; private set; }

        public Data.DateTime createdAt { get; private set; }

        public string createdBy { get; private set; }

        public Data.DateTime updatedAt { get; private set; }

        public string updatedBy { get; private set; }

        public string name { get; private set; }

        public Option<string> description { get; private set; }

        /// <summary>
        /// The color is an optional ColorByte, so a tag list without a color keeps an empty Option.
        /// </summary>
        public Option<ColorByte> color { get; private set; }

        public Option<bool> pending { get; private set; }

        /// <summary>
        /// The metadata definitions are an optional list, so an absent list differs from an empty
        /// one.
        /// </summary>
        public Option<List<TagMetadataDefinition>> metadataDefinitions { get; private set; }

        /// <summary>
        /// The required fields are read with direct string and date conversions, and the optional
        /// fields through the read helpers.
        /// </summary>
        public TagList(IntPtr tagList)
        {
            // Read the project id
            this.projectId = Marshal.PtrToStringAnsi(Tag_list_project_id(tagList));

            // Read the workzone id
            this.workzoneId = Marshal.PtrToStringAnsi(Tag_list_workzone_id(tagList));

            // Read the id
            this.id = Marshal.PtrToStringAnsi(Tag_list_id(tagList));

            // Read the created at
            this.createdAt = new Data.DateTime(Tag_list_created_at(tagList));

            // Read the created by
            this.createdBy = Marshal.PtrToStringAnsi(Tag_list_created_by(tagList));

            // Read the updated at
            this.updatedAt = new Data.DateTime(Tag_list_updated_at(tagList));

            // Read the updated by
            this.updatedBy = Marshal.PtrToStringAnsi(Tag_list_updated_by(tagList));

            // Read the name
            this.name = Marshal.PtrToStringAnsi(Tag_list_name(tagList));

            // Read the description
            this.description = this.readDescription(tagList);

            // Read the color
            this.color = this.readColor(tagList);

            // Read the pending
            this.pending = this.readPending(tagList);

            // Read the metadata definition
            this.metadataDefinitions = this.readMetadataDefinitions(tagList);
        }
    }
}
