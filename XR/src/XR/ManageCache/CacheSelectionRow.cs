/*
 * Binds one server cache to a row in the selection panel's list and forwards the row's buttons to
 * the panel. SetServerCache stores the handler and callbacks, fills the name, tooltip and totals
 * text, then shows the row. The select and clear buttons later invoke the stored callbacks with
 * this handler, and the clear callback also receives the row so the panel can hide it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace XR.ManageCache
{
	public class CacheSelectionRow : MonoBehaviour
	{
		#region Interface

		[SerializeField] private GameObject _cacheSelectionRow;
		[SerializeField] private TextMeshProUGUI _serverCacheName;
		[SerializeField] private GameObject _alternativeNamesElement;
		[SerializeField] private TooltipBehaviour _alternativeNamesTooltip;
		[SerializeField] private TextMeshProUGUI _serverCacheInfo;
		[SerializeField] private GameObject _clearCacheButton;

		public void SetServerCache(ServerCacheHandler serverCacheHandler, Action<ServerCacheHandler> onSelectedCallback, Action<CacheSelectionRow, ServerCacheHandler> onClearCacheCallback)
		{
			_serverCacheHandler = serverCacheHandler;
			_onSelectedCallback = onSelectedCallback;
			_onClearCacheCallback = onClearCacheCallback;

			// A null clear callback means the caller did not ask for clearing, so the clear button
			// is hidden.
			if (_onClearCacheCallback == null)
			{
				_clearCacheButton.SetActive(false);
			}

			SetServerCacheDetails();
			SetRowVisibility(true);
		}

		public void SetRowVisibility(bool enabled)
		{
			_cacheSelectionRow.SetActive(enabled);
		}

		public void OnSelectServerCacheButtonPressed()
		{
			if (_onSelectedCallback != null)
			{
				_onSelectedCallback.Invoke(_serverCacheHandler);
			}
		}

		public void OnClearCacheButtonPressed()
		{
			_onClearCacheCallback?.Invoke(this, _serverCacheHandler);
		}

		#endregion
		#region Implementation

		#region Memebers

		private ServerCacheHandler _serverCacheHandler;
		private Action<ServerCacheHandler> _onSelectedCallback;
		private Action<CacheSelectionRow, ServerCacheHandler> _onClearCacheCallback;

		private string _cacheName = string.Empty;
		private List<string> _alternativeCacheNames = new List<string>();

		#endregion

		//Private functions
		private void SetServerCacheDetails()
		{
			_cacheName = string.Empty;
			_alternativeCacheNames.Clear();

			_cacheName = _serverCacheHandler.ServerName;
			_alternativeCacheNames = new List<string>(_serverCacheHandler.AlternativeServerNames);

			_serverCacheName.text = _cacheName;

			//Enable alternative names element if we have alternative server names
			_alternativeNamesElement.SetActive(_alternativeCacheNames.Count != 0);

			string alternativeServerNames = "";
			// Joins the alternative names one per line with no trailing newline, e.g. ["a", "b"]
			// gives "a\nb".
			for (int i = 0; i < _alternativeCacheNames.Count; i++)
			{
				alternativeServerNames += _alternativeCacheNames[i];
				if(i + 1 < _alternativeCacheNames.Count)
				{
					alternativeServerNames += "\n";
				}

			}
			_alternativeNamesTooltip.Description = alternativeServerNames;

			int numberOfFiles;
			int cacheSize;

			_serverCacheHandler.GetTotals(out numberOfFiles, out cacheSize);

			// Sizes above 9999 are divided by 1024 in whole numbers and labelled MB, e.g. 20480
			// gives "20 MB". Sizes from 1 to 9999 keep a KB label, and zero or less shows "0 KB".
			string cacheSizeDescription = cacheSize > 9999 ? (cacheSize/1024).ToString() + " MB" : cacheSize > 0 ? cacheSize.ToString() + " KB" : "0 KB";

			// Only a count of exactly one uses the singular.
			string filesString = numberOfFiles == 1 ? "file" : "files";

			_serverCacheInfo.text = string.Format("{0} cached {1} ({2})", numberOfFiles, filesString, cacheSizeDescription);
		}

		#endregion
	}
}
