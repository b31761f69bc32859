/*
 * Toolbox that puts guide tools to use at an activator rather than in the hand. UseTool picks the
 * tool for a GuidesTool value, starts its fade-in at the activator and records it as EquippedTool.
 * UseToolForAutoPlayback derives that value from the activator's type. The instance registers
 * itself as Toolbox.Instance in Awake, which Tool.Start reads.
 */
using UnityEngine;

namespace Tallafen.Guides
{
    public class ToolboxRE : Toolbox
    {
        public override void EquipTool(GuidesTool tool)
        {

        }

        public override void UseTool(GuidesTool tool, ToolActivator activator)
        {
            switch (tool)
            {
                case GuidesTool.FlatScrewdriver:
                    // Tool.UseTool starts the fade-in coroutine, so EquippedTool is set before the
                    // fade finishes and before the tool activates.
                    _flatScrewdriver.UseTool(activator);
                    EquippedTool = _flatScrewdriver;
                    break;
                case GuidesTool.PhillipsScrewdriver:
                    _phillipsScrewdriver.UseTool(activator);
                    EquippedTool = _phillipsScrewdriver;
                    break;
                case GuidesTool.Combiwrench:
                    _combiWrench.UseTool(activator);
                    EquippedTool = _combiWrench;
                    break;
                case GuidesTool.Cloth:
                    _cloth.UseTool(activator);
                    EquippedTool = _cloth;
                    break;
                case GuidesTool.Pliers:
                    _pliers.UseTool(activator);
                    EquippedTool = _pliers;
                    break;
                case GuidesTool.PistolGun:
                    _pistolGun.UseTool(activator);
                    EquippedTool = _pistolGun;
                    break;
                case GuidesTool.AdjustableWrench:
                    _adjustableWrench.UseTool(activator);
                    EquippedTool = _adjustableWrench;
                    break;
            }

            // Raised on every call, including for a tool value with no case here, where nothing is
            // used and EquippedTool keeps its old value.
            EquipStateChanged?.Invoke();
        }

        public override void UseToolForAutoPlayback(ToolActivator activator)
        {
            switch (activator.Type)
            {
                // Both rotation directions map to one screwdriver; the tool later reads
                // activator.Type to pick its spin direction.
                case ActivatorType.FlatScrewdriverClockwise:
                case ActivatorType.FlatScrewdriverAntiClockwise:
                    UseTool(GuidesTool.FlatScrewdriver, activator);
                    break;
                case ActivatorType.PhillipsScrewdriverClockwise:
                case ActivatorType.PhillipsScrewdriverAntiClockwise:
                    UseTool(GuidesTool.PhillipsScrewdriver, activator);
                    break;
                case ActivatorType.Combiwrench:
                    UseTool(GuidesTool.Combiwrench, activator);
                    break;
                case ActivatorType.Cloth:
                    UseTool(GuidesTool.Cloth, activator);
                    break;
                case ActivatorType.Pliers:
                    UseTool(GuidesTool.Pliers, activator);
                    break;
                case ActivatorType.PistolGun:
                    UseTool(GuidesTool.PistolGun, activator);
                    break;
                case ActivatorType.AdjustableWrench:
                    UseTool(GuidesTool.AdjustableWrench, activator);
                    break;
                // Other activator types use no tool and raise no EquipStateChanged.
                default:
                    break;
            }
        }

        protected void Awake()
        {
            // Replaces any earlier instance, so the last toolbox to wake is the one that tools
            // bind to in Start.
            Toolbox.Instance = this;
        }
    }
}
