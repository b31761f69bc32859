/*
 * Menu actions for ghosts and automover links: ghost creation first ends any manipulation in
 * progress, and adding on the current step also rewrites the step panel's required-actions list.
 */
using Tallafen.Guides.UI;
using UnityEngine;

namespace Tallafen.Guides
{
    public static class GhostMethods
    {
        public static void AddGhost(GhostParent ghostParent)
        {
            GuidesManipulationHandler.EndManipulation();
            ghostParent.CreateGhost(true);
            GuidesUI.StepPanel.WriteActionsRequiredPanel();
        }

        public static void AddGhostOnPreviousStep(GhostParent ghostParent) 
        {
            GuidesManipulationHandler.EndManipulation();
            ghostParent.CreateGhostOnPreviousStep();
        }

        public static void SetLinkAutomoversOn(GuideAssembly assembly, bool isOn)
        {
            assembly.TopNode.SetLinkAutomoversState(isOn, true);
        }
    }
}
