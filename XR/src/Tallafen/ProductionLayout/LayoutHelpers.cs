using System.Collections.Generic;

namespace Tallafen.ProductionLayout {
    /// <summary>
    /// Locking rules shared by layout tools, kept free of scene state apart from the managers
    /// passed in or reached through their singletons.
    /// </summary>
    static class LayoutHelpers {
        /// <summary>
        /// This function determines if a component should be locked by looking if it is already locked, and if not, it checks it's grouped components.
        /// </summary>
        /// <param name="component">ComponentInstance to look at</param>
        /// <param name="componentManager">Reference to the component manager</param>
        /// <param name="componentData">Layout Component object if the component is found</param>
        public static bool DetermineComponentLockedStatus(ComponentInstance component, ComponentManager componentManager, out LayoutComponent componentData) {
            // Cleared first so callers see null whenever the component or its layout data is
            // missing.
            componentData = null;
            if (component == null) {
                return false;
            }
            bool status = false;
            LayoutComponent retrievedData = componentManager.GetLayoutDataById(component.InstanceId);
            if (retrievedData == null) {
                return false;
            }
            componentData = retrievedData;
            // Locked and Rigid both block moving; any other type falls through to the group check.
            status = retrievedData.Type == LayoutComponent.ComponentType.Locked || retrievedData.Type == LayoutComponent.ComponentType.Rigid;
            if (status) {
                return status;
            }
            // Find components if there are any.
            GroupedComponent c = component.GetComponent<GroupedComponent>();
            if (c) {
                // Every member of the group counts, so one locked or rigid member locks the whole
                // group.
                List<ComponentInstance> groupedComponents = GroupingManager.Instance.GetGroupedComponentCollection(c.GroupedIndex);
                for (int i = 0; i < groupedComponents.Count; i++) {
                    // If the component is the component we're querying, ignore it.
                    if (groupedComponents[i] == (component)) {
                        continue;
                    }
                    // Members without layout data are skipped rather than treated as locked.
                    retrievedData = componentManager.GetLayoutDataById(groupedComponents[i].InstanceId);
                    if (retrievedData == null) {
                        continue;
                    }
                    status = retrievedData.Type == LayoutComponent.ComponentType.Locked || retrievedData.Type == LayoutComponent.ComponentType.Rigid;
                    if (status) {
                        return status;
                    }
                }
            }
            // Only reached when nothing in the group is locked, so this is always false.
            return status;
        }
    }
}
