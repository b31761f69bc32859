/*
 * Numbers each layout operation from 0 to 26; most codes match an ILayoutActionListener method,
 * such as SealerGunLine at 19.
 */
namespace XRServer
{
    public enum LayoutAction
    {
        ToggleTableView = 0,

        AddComponent = 1,

        ///Component or Visual component
        RemoveComponent = 2,

        TransformComponent = 3,

        /// visual
        AddSceneryComponent = 4,

        LockComponent = 5,

        UnlockComponent = 6,

        /// visual
        AddSubComponent = 7,

        /// <summary>
        /// This is a separate code from TransformComponent, which is 3.
        /// </summary>
        TransformComponentContainer = 8,

        AutoDimension = 9,

        MissingComponentBounds = 10,

        UngroupComponent = 11,
        /// <summary>
        /// The undo of ungrouping has its own code, 12, directly after UngroupComponent at 11.
        /// </summary>
        UngroupComponentUndo = 12,

        AddPoseableComponent = 13,

        ChangePoseablePose = 14,

        ChecklistLoad = 15,

        ChecklistStepChange = 16,

        ChecklistStepModify = 17,

        GroupingComponent = 18,

        SealerGunLine = 19,

        EraseSealerLines = 20,

        LayoutSaveInfo = 21,

        /// <summary>
        /// The singular EraseSealerLine, 22, is distinct from EraseSealerLines, 20.
        /// </summary>
        EraseSealerLine = 22,

        AddPointCloud = 23,

        RemovePointCloud = 24,

        SetCaldedorProject = 25,

        AddSliceComponent = 26
    }
}
