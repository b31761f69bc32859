/*
 * Holds the scene-wide pools of path displays and node indicators and hands them out for showing
 * recorded paths. Objects taken from a pool move to an active list and move back when returned, so
 * they are reused instead of destroyed. DisplayMultiplePaths stores the device platform before it
 * assigns one pooled display per path. Each display receives this manager, from which it can read
 * that platform.
 */
using System.Collections.Generic;
using UnityEngine;
using XR;

namespace Solrelia.PathAnalysis
{
	public class PathDisplayManager : MonoBehaviour
	{
		/// <summary>
		/// Set by the first Initialise, which Awake calls. Later calls on any instance leave it
		/// unchanged.
		/// </summary>
		public static PathDisplayManager Instance { get; private set; }
        public XRServer.DevicePlatform DevicePlatform { get; private set; }
        public List<PathDisplay> ActivePathDisplays { get { return _activePathDisplays; } }

		[SerializeField]
		PathDisplay _pathDisplayPrefab;

		[SerializeField]
		PathNodeIndicator _pathNodeIndicatorPrefab;

		List<PathDisplay> _activePathDisplays = new List<PathDisplay>();
		List<PathNodeIndicator> _activeNodeIndicators = new List<PathNodeIndicator>();

		List<PathDisplay> _unusedPathDisplays = new List<PathDisplay>();
		List<PathNodeIndicator> _unusedNodeIndicators = new List<PathNodeIndicator>();

		bool _hasInitialised;

        private void Awake()
        {
			Initialise();
        }

        public void Initialise()
		{
			if (!_hasInitialised)
			{
				Instance = this;

				_hasInitialised = true;
			}
		}

		/// <summary>
		/// The platform is stored before any display is drawn, because each display is handed this
		/// manager.
		/// </summary>
		public void DisplayMultiplePaths(List<Path> paths, XRServer.DevicePlatform platform)
		{
            DevicePlatform = platform;

			foreach (Path path in paths)
			{
				DisplayPath(path);
			}
		}

		public void DisplayPath(Path path)
		{
			PathDisplay pathDisplay = GetAvailablePathDisplay();
			pathDisplay.DisplayPath(path, this);
		}

		public void SetAllDisplaysProgress(double progressTime)
        {
			foreach(PathDisplay pathDisplay in _activePathDisplays)
            {
				pathDisplay.UpdateAvatarPosition(progressTime);
            }
        }

		public void SetAllDisplaysVisibility(bool visible)
        {
			foreach (PathDisplay pathDisplay in _activePathDisplays)
			{
				pathDisplay.SetVisibility(visible);
			}
		}

		/// <summary>
		/// The loop iterates over a copy, so it stays valid if ClearCurrentPath removes entries
		/// from _activePathDisplays through ReturnPathDisplayToPool.
		/// </summary>
		public void ClearAllDisplays()
        {
			foreach (PathDisplay pathDisplay in _activePathDisplays.ToArray())
            {
				pathDisplay.ClearCurrentPath();
            }
        }

		/// <summary>
		/// The pooled display at index 0 is reused first. New displays are instantiated as children
		/// of this manager.
		/// </summary>
		public PathDisplay GetAvailablePathDisplay()
        {
			PathDisplay pathDisplay;

			if (_unusedPathDisplays.Count > 0)
            {
				pathDisplay = _unusedPathDisplays[0];
				_unusedPathDisplays.Remove(pathDisplay);
			}
			else
            {
				pathDisplay = Instantiate<PathDisplay>(_pathDisplayPrefab, transform);
			}

			_activePathDisplays.Add(pathDisplay);
			return pathDisplay;
        }

		/// <summary>
		/// The Contains check makes returning an unlisted display harmless for the active list. The
		/// display is reparented under the manager but not deactivated here.
		/// </summary>
		public void ReturnPathDisplayToPool(PathDisplay pathDisplay)
        {
			if (_activePathDisplays.Contains(pathDisplay))
            {
				_activePathDisplays.Remove(pathDisplay);
            }

			pathDisplay.transform.SetParent(transform);

			_unusedPathDisplays.Add(pathDisplay);
		}

		public PathNodeIndicator GetAvailablePathNodeIndicator()
		{
			PathNodeIndicator nodeIndicator;

			if (_unusedNodeIndicators.Count > 0)
			{
				nodeIndicator = _unusedNodeIndicators[0];
				_unusedNodeIndicators.Remove(nodeIndicator);
			}
			else
			{
				// Unlike displays, new indicators are instantiated without a parent. They come
				// under the manager only when they are returned.
				nodeIndicator = Instantiate<PathNodeIndicator>(_pathNodeIndicatorPrefab);
			}

			_activeNodeIndicators.Add(nodeIndicator);
			return nodeIndicator;
		}

		/// <summary>
		/// Each indicator is hidden and reparented before the whole list is appended to the unused
		/// pool.
		/// </summary>
		public void ReturnNodeIndicatorsToPool(List<PathNodeIndicator> indicators)
		{
            foreach (PathNodeIndicator indicator in indicators)
            {
				if (_activeNodeIndicators.Contains(indicator))
				{
					_activeNodeIndicators.Remove(indicator);
				}

				indicator.gameObject.SetActive(false);
				indicator.transform.SetParent(transform);
			}

			_unusedNodeIndicators.AddRange(indicators);
		}
	}
}
