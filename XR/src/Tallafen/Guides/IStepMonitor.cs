/*
 * Loads and unloads guide steps identified by Guid.
 */
using System;

namespace Tallafen.Guides
{
    public interface IStepMonitor
    {
        void LoadAStep(Guid stepId);

        void UnloadAStep(Guid stepId);
    }
}
