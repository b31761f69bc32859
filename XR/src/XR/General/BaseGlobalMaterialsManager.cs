/*
 * Publishes the most recently awakened manager as a static singleton and hands out the shared
 * guide trail materials plus a per-manager copy of the ghost clone material.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace XR.General
{
	public abstract class BaseGlobalMaterialsManager : MonoBehaviour
	{
		public static GlobalMaterialsManager Instance { get; private set; }

		[SerializeField]
		private Material _ghostCloneMaterial;

		[Header("Guides Materials")]
		[SerializeField]
		[FormerlySerializedAs("GhostTrailMat")]
		private Material _ghostTrailMat;

		[SerializeField]
		[FormerlySerializedAs("GhostTrailMat2")]
		private Material _ghostTrailMat2;

		private Material _ghostCloneMaterialInstance;

		public Material GhostCloneMat => _ghostCloneMaterialInstance;

		public Material GhostTrailMat => _ghostTrailMat;

		public Material GhostTrailMat2 => _ghostTrailMat2;

		private void Awake()
		{
			// The cast requires the concrete component to derive from GlobalMaterialsManager, or
			// Awake throws InvalidCastException.
			Instance = (GlobalMaterialsManager)this;
			// Copying lets callers change GhostCloneMat at runtime without altering the serialized
			// asset.
			_ghostCloneMaterialInstance = new Material(_ghostCloneMaterial);
			_ghostCloneMaterialInstance.name += "-Instance";
		}

		private void OnDestroy()
		{
			// Instance is cleared only if it still points here, so a newer manager's registration
			// survives this one's destruction.
			if (Instance == (GlobalMaterialsManager)this)
			{
				Instance = null;
			}
		}
	}
}
