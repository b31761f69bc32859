/*
 * Builds a managed tree of a workzone and its nested children from a native handle. The
 * constructor reads the child count, then for each index reads a type code and builds a Workzone,
 * Scan or Model. Nested workzones recurse through this same constructor, so the recursion goes as
 * deep as the workzones are nested.
 */
using Caldedor.Data;
using System;
using Caldedor.Utils;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Caldedor.Viewer.Scene
{
    public class Workzone : Node
    {
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Workzone_children(IntPtr workzone);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern uint Workzone_children_list_size(IntPtr children);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Workzone_children_list_at(IntPtr children, uint index);
        [DllImport("caldedor_sdk_c_api.dll")] private static extern IntPtr Workzone_children_list_type_at(IntPtr children, uint index);

        /// <summary>
        /// Values run from 0 to 3 in order and must match the type codes returned by
        /// Workzone_children_list_type_at.
        /// </summary>
        private enum ChildType
        {
            Workzone,
            Scan,
            Model,
            Invalid
        };

        /// <summary>
        /// With using System, Object here means System.Object, so the list holds mixed child types
        /// and callers test each element's type.
        /// </summary>
        public List<Object> children { get; private set; }

        /// <summary>
        /// The base Node constructor runs on the same handle before the children are read.
        /// </summary>
        public Workzone(IntPtr workzone) : base(workzone)
        {
            children = new List<Object>();

            IntPtr childrenList = Workzone_children(workzone);
            uint childrenListSize = Workzone_children_list_size(childrenList);

            for(uint childrenIndex = 0; childrenIndex < childrenListSize; ++childrenIndex)
            {
                // Converts the handle-sized result to ChildType. Invalid, and any code outside 0
                // to 2, matches no branch below, so that child is skipped rather than added.
                ChildType childType = (ChildType)Workzone_children_list_type_at(childrenList, childrenIndex);
                if (childType == ChildType.Workzone)
                    children.Add(new Workzone(Workzone_children_list_at(childrenList, childrenIndex)));
                else if (childType == ChildType.Scan)
                    children.Add(new Scan(Workzone_children_list_at(childrenList, childrenIndex)));
                else if (childType == ChildType.Model)
                    children.Add(new Model(Workzone_children_list_at(childrenList, childrenIndex)));
            }
        }
    }
}
