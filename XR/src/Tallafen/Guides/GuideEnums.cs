/*
 * Enums for guide authoring: tools and activators, ghost variants, arrow curvature, difficulty
 * levels, hand poses and shape animations, plus flag sets for object and shape types.
 */
using System;

namespace Tallafen.Guides
{
    public enum ActivatorType
    {
        FlatScrewdriverClockwise,
        FlatScrewdriverAntiClockwise,
        PhillipsScrewdriverClockwise,
        PhillipsScrewdriverAntiClockwise,
        PistolGun,
        AdjustableWrench,
        Combiwrench,
        Cloth,
        Pliers
    }

    public enum ArrowCurvature
    {
        Straight,
        Left,
        Right
    }

    /// <summary>
    /// Normal is 0, so names shared with ActivatorType sit at other values
    /// (FlatScrewdriverClockwise is 1 here, 0 there) and a numeric cast between them does not match
    /// names.
    /// </summary>
    public enum GhostType
    {
        Normal,
        FlatScrewdriverClockwise,
        FlatScrewdriverAntiClockwise,
        PhillipsScrewdriverClockwise,
        PhillipsScrewdriverAntiClockwise,
        PistolGun,
        AdjustableWrench,
        Combiwrench,
        Pliers
    }

    public enum GuideDifficulty
    {
        Level0, Level1, Level2, Level3, Level4
    }

    /// <summary>
    /// Flags: each value is a power of two so types combine with |, e.g. Component | Ghost is 17;
    /// All is -1, every bit set, matching any combination.
    /// </summary>
    [Flags]
    public enum GuideObjectType
    {
        Component = 1,
        Assembly = 2,
        AssemblyNode = 4,
        AssemblyNodeGroup = 8,
        Ghost = 16,
        Shape = 32,
        ToolActivator = 64,
        MediaItem = 128,
        AnimatedModel = 256,
        PointCloud = 512,
        All = -1
    }

    public enum GuidesTool
    {
        Cloth,
        Combiwrench,
        Pliers,
        FlatScrewdriver,
        PhillipsScrewdriver,
        PistolGun,
        AdjustableWrench
    }

    public enum HandType
    {
        OpenHand,
        Grabbing,
        Pointing
    }

    public enum ShapeAnimationType
    {
        None,
        Bobbing,
        Rotating,
        BobbingAndRotating,
        Blipping
    }

    /// <summary>
    /// Flags, so one value may hold several kinds, e.g. Arrow | Hand is 3.
    /// </summary>
    [Flags]
    public enum ShapeType
    {
        Arrow = 1,
        Hand = 2,
        Symbol = 4,
        Area = 8
    }
}
