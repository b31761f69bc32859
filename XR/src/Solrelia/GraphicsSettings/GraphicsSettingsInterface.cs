/*
 * Asset holding an ordered array of graphics settings controls, created from the Solrelia asset
 * menu.
 */
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    [CreateAssetMenu(fileName = "GraphicsSettingsInterface", menuName = "Solrelia/Graphics Settings/Interface")]
    public class GraphicsSettingsInterface : ScriptableObject
        {
        public GraphicsSettingsInterfaceControl[] GraphicsSettingsOptions;
        }
    }
