using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Caldedor.Utils;
using Caldedor.Data;

namespace Caldedor.Viewer.Scene
{
    public partial class TagList
    {
        // Read the description option: a null pointer when absent
        private Option<string> readDescription(IntPtr tagList)
        {
            IntPtr description = Tag_list_description(tagList);
            if (description == IntPtr.Zero)
                return new Option<string>();

            return Marshal.PtrToStringAnsi(description);
        }

        // Read the color option: a null pointer or a native byte colour
        private Option<ColorByte> readColor(IntPtr tagList)
        {
            IntPtr color = Tag_list_color(tagList);
            if (color == IntPtr.Zero)
                return new Option<ColorByte>();

            return new ColorByte(color);
        }

        // Read the pending option: a null pointer or a pointer to a one-byte bool
        private Option<bool> readPending(IntPtr tagList)
        {
            IntPtr pending = Tag_list_pending(tagList);
            if (pending == IntPtr.Zero)
                return new Option<bool>();

            return Marshal.ReadByte(pending) != 0;
        }

        // Read the metadata definitions option: a null pointer or a list
        private Option<List<TagMetadataDefinition>> readMetadataDefinitions(IntPtr tagList)
        {
            IntPtr definitions = Tag_list_metadata_definitions(tagList);
            if (definitions == IntPtr.Zero)
                return new Option<List<TagMetadataDefinition>>();

            uint size = Tag_metadata_definitions_list_size(definitions);
            var list = new List<TagMetadataDefinition>((int)size);
            for (var i = 0u; i < size; i += 1)
            {
                list.Add(new TagMetadataDefinition(Tag_metadata_definitions_list_at(definitions, i)));
            }

            return list;
        }
    }
}
