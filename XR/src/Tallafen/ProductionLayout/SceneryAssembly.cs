/*
 * A layout model instance for scenery, holding its CAD file, model name and instance id.
 */
using UnityEngine;
using XR.External;

namespace Tallafen.ProductionLayout
{
    public class SceneryAssembly : LayoutModelInstance
    {
        public CADFile CadFile { get; private set; }

        public string ModelName { get; private set; }

        public void Initialise(CADFile cadFile, int instanceId, string modelName)
        {
            InstanceId = instanceId;
            ModelName = modelName;
            CadFile = cadFile;
        }
    }
}
