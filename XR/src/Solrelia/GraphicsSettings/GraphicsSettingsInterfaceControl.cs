using System;
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// Defines a generic graphics settings interface control.
    ///
    /// Should not be used directly. Instead, send derived classes
    /// to the inspector database.
    /// </summary>
    [Serializable]
    public class GraphicsSettingsInterfaceControl : ScriptableObject
    {
        [Header("Control")]
        public GraphicsSettingsInterfaceOptionTypeEnum ControlOptionEnum;
        /// <summary>
        /// The base class reports Unknown, and each derived class overrides it to tell the UI which
        /// widget to build.
        /// </summary>
        public virtual GraphicsSettingsInterfaceControlTypeEnum ControlType => GraphicsSettingsInterfaceControlTypeEnum.Unknown;
		/// <summary>
		/// Left empty, the control's name comes from elsewhere.
		/// </summary>
		public string ControlNameOverride = string.Empty;
        public string ControlTooltip = string.Empty;
        }
    }
