using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Caldedor.Utils;
using Caldedor.Data;

namespace Caldedor.Viewer.Scene
{
    public partial class CameraState
    {
        // Each optional value is a null pointer when absent, else a pointer to the value

        private static Option<Data.Translation> readTranslation(IntPtr translation)
        {
            // The value converts implicitly to a present Option, so a null pointer is the only way
            // to get an absent one.
            if (translation == IntPtr.Zero)
                return new Option<Data.Translation>();

            return new Data.Translation(translation);
        }

        private static Option<Data.Quaternion> readQuaternion(IntPtr quaternion)
        {
            if (quaternion == IntPtr.Zero)
                return new Option<Data.Quaternion>();

            return new Data.Quaternion(quaternion);
        }

        /// <summary>
        /// These forward to Tag's readers so that camera states and tags decode optional strings,
        /// doubles and bools the same way.
        /// </summary>
        private static Option<string> readString(IntPtr value)
        {
            return Tag.readString(value);
        }

        private static Option<double> readDouble(IntPtr value)
        {
            return Tag.readDouble(value);
        }

        private static Option<bool> readBool(IntPtr value)
        {
            return Tag.readBool(value);
        }
    }

    public partial class Tag
    {
        // Each optional value is a null pointer when absent, else a pointer to the value

        internal static Option<string> readString(IntPtr value)
        {
            if (value == IntPtr.Zero)
                return new Option<string>();

            // Reads bytes up to the first null byte.
            return Marshal.PtrToStringAnsi(value);
        }

        internal static Option<double> readDouble(IntPtr value)
        {
            if (value == IntPtr.Zero)
                return new Option<double>();

            // Copies the eight bytes at the pointer into a managed double.
            return Marshal.PtrToStructure<double>(value);
        }

        // A native bool is one byte
        internal static Option<bool> readBool(IntPtr value)
        {
            if (value == IntPtr.Zero)
                return new Option<bool>();

            // Any nonzero byte reads as true, not only 1.
            return Marshal.ReadByte(value) != 0;
        }

        private static Option<BoundingBoxDouble> readBoundingBox(IntPtr boundingBox)
        {
            if (boundingBox == IntPtr.Zero)
                return new Option<BoundingBoxDouble>();

            return new BoundingBoxDouble(boundingBox);
        }

        private static Option<OrientedBoundingBoxDouble> readOrientedBoundingBox(IntPtr orientedBoundingBox)
        {
            if (orientedBoundingBox == IntPtr.Zero)
                return new Option<OrientedBoundingBoxDouble>();

            return new OrientedBoundingBoxDouble(orientedBoundingBox);
        }

        // Read the model option: a list of double bounding boxes
        private static Option<List<BoundingBoxDouble>> readModel(IntPtr tag)
        {
            IntPtr model = Tag_model(tag);
            // A null list pointer means absent; a list of size 0 gives a present, empty list,
            // which callers can tell apart.
            if (model == IntPtr.Zero)
                return new Option<List<BoundingBoxDouble>>();

            uint size = Tag_model_list_size(model);
            // A size above int.MaxValue turns negative in the cast, and the List constructor then
            // throws ArgumentOutOfRangeException.
            var boxes = new List<BoundingBoxDouble>((int)size);
            for (var i = 0u; i < size; i += 1)
            {
                boxes.Add(new BoundingBoxDouble(Tag_model_list_at(model, i)));
            }

            return boxes;
        }

        private Option<CameraState> readCameraState(IntPtr tag)
        {
            IntPtr cameraState = Tag_camera_state(tag);
            if (cameraState == IntPtr.Zero)
                return new Option<CameraState>();

            return new CameraState(cameraState);
        }

        private static Option<List<string>> readScanUuids(IntPtr tag)
        {
            IntPtr scanUuids = Tag_scan_uuids(tag);
            if (scanUuids == IntPtr.Zero)
                return new Option<List<string>>();

            uint size = Tag_scan_uuids_list_size(scanUuids);
            var uuids = new List<string>((int)size);
            for (var i = 0u; i < size; i += 1)
            {
                // A null element pointer gives a null entry in the list, not an absent list.
                uuids.Add(Marshal.PtrToStringAnsi(Tag_scan_uuids_list_at(scanUuids, i)));
            }

            return uuids;
        }

        private static Option<List<TagCustomField>> readCustomFields(IntPtr tag)
        {
            IntPtr customFields = Tag_custom_fields(tag);
            if (customFields == IntPtr.Zero)
                return new Option<List<TagCustomField>>();

            uint size = Tag_custom_fields_list_size(customFields);
            var fields = new List<TagCustomField>((int)size);
            for (var i = 0u; i < size; i += 1)
            {
                fields.Add(new TagCustomField(Tag_custom_fields_list_at(customFields, i)));
            }

            return fields;
        }

        private static Option<List<TagMetadata>> readMetadata(IntPtr tag)
        {
            IntPtr metadata = Tag_metadata(tag);
            if (metadata == IntPtr.Zero)
                return new Option<List<TagMetadata>>();

            uint size = Tag_metadata_list_size(metadata);
            var entries = new List<TagMetadata>((int)size);
            for (var i = 0u; i < size; i += 1)
            {
                entries.Add(new TagMetadata(Tag_metadata_list_at(metadata, i)));
            }

            return entries;
        }
    }
}
