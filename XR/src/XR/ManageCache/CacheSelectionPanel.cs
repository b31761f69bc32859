using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace XR.ManageCache
{
	public class CacheSelectionPanel : MonoBehaviour
	{
		#region Interface

		[SerializeField] private GameObject _backingGraphic;
		[SerializeField] private Transform _contentArea;
		[SerializeField] private CacheSelectionRow _cacheSelectionRowPrefab;

		[Header("Cache Totals")]
		[SerializeField] private GameObject _serverCacheTotalUI;
		[SerializeField] private TextMeshProUGUI _serverCacheTotalText;

		[Header("Blocking Panel")]
		[SerializeField] private GameObject _noCachesBlockingPanel;

		[Header("Question Dialog View Model")]
		[SerializeField] private QuestionDialogViewModel _questionDialogVM;

		//Public functions
		public void ShowCacheListing(List<ServerCacheHandler> serverCachseHandlers, Action<ServerCacheHandler> onSelectedCallback, Action<ServerCacheHandler> onCacheClearedCallback = null, Action onExitCallback = null, bool showBackingGraphic = true, bool showCacheTotals = false)
		{
			// Declared outside the loop so that after it ends the value equals the handler count
			// and marks the first surplus row.
			int iterator = 0;

			//Create a new row for each cache entry or if the cache row already exists rebind the parameters to it
			for (iterator = 0; iterator < serverCachseHandlers.Count; iterator++)
			{
				CacheSelectionRow currentRow = null;
				// Rows are pooled: a new one is made only when there are more handlers than rows
				// created so far.
				if(_createdCacheRows.Count - 1 < iterator) //If we are trying to get the value at an index that is not within the array we need to create a new one
				{
					currentRow = Instantiate(_cacheSelectionRowPrefab, _contentArea);
					_createdCacheRows.Add(currentRow);
				}
				else
				{
					currentRow = _createdCacheRows[iterator];
				}

				// The row always gets ClearServerCache when a cleared callback is supplied, so the
				// confirmation dialog runs before the caller hears about it.
				currentRow.SetServerCache(serverCachseHandlers[iterator], onSelectedCallback, onCacheClearedCallback != null ? new Action<CacheSelectionRow, ServerCacheHandler>(ClearServerCache) : null);
				SetSiblingIndex(_createdCacheRows[iterator], iterator);
			}

			//Disable any cache rows which have not been assigned a server cache
			if (_createdCacheRows.Count > iterator)
			{
				for (int hideIterator = iterator; hideIterator < _createdCacheRows.Count; hideIterator++)
				{
					_createdCacheRows[hideIterator].SetRowVisibility(false);
					// Hidden rows are pushed to the end of the content area so visible rows keep
					// their order at the top.
					SetSiblingIndex(_createdCacheRows[hideIterator], 999);
				}
			}

			//Store new server cach entries and call post show ui functions
			_serverCacheEntries = serverCachseHandlers;
			_noCachesBlockingPanel.SetActive(false);
			_onExitCallback = onExitCallback;
			_onCacheClearedCallback = onCacheClearedCallback;

			//Enable/Disable adjustable UI
			_backingGraphic.SetActive(showBackingGraphic);

			_showCacheTotals = showCacheTotals;
			if (_showCacheTotals)
			{
				CalculateCacheTotals();
			}
			_serverCacheTotalUI.SetActive(_showCacheTotals);

			gameObject.SetActive(true);
		}

		public void CloseSelectionPanel()
		{
			gameObject.SetActive(false);
		}

		public void ClearServerCache(CacheSelectionRow cacheSelectionRow, ServerCacheHandler serverCacheHandler)
		{
			// Nothing is changed until the user confirms; on cancel the row and lists stay as they
			// are.
			_questionDialogVM.Show("Clear " + serverCacheHandler.ServerName + " cache?", QuestionDialogViewModel.Buttons.YesCancel, () =>
				{
					cacheSelectionRow.SetRowVisibility(false);

					//Remove the cache entry we are clearing from the list of server caches we know exist
					if (_serverCacheEntries.Contains(serverCacheHandler))
					{
						_serverCacheEntries.Remove(serverCacheHandler);
					}

					//Recalculate the totals now we have removed a server cache
					if(_showCacheTotals)
					{
						CalculateCacheTotals();
					}

					//If we no longer have any caches enable the no caches blocking panel
					_noCachesBlockingPanel.SetActive(_serverCacheEntries.Count == 0);
					// The totals line is hidden once no caches remain, even when totals were
					// requested.
					_serverCacheTotalUI.SetActive(_showCacheTotals && _serverCacheEntries.Count != 0);

					//Finally call out to the requesting class signalling we have cleared a specific cache
					_onCacheClearedCallback?.Invoke(serverCacheHandler);
				});
		}

		public void OnClearAllServerCachesButtonPressed()
		{
			_questionDialogVM.Show("Clear all caches?", QuestionDialogViewModel.Buttons.YesCancel, () =>
				{
					//Hide all the rows pointing at server caches
					foreach (CacheSelectionRow cacheSelectionRow in _createdCacheRows)
					{
						cacheSelectionRow.SetRowVisibility(false);
					}

					//Clear the caches in reverse
					//NOTE: Some server cache handlers will remove themselves from the list
					//If we iterate forward we will skip over an entry each time
					//1, 2, 3, 4, 5 ... index 1 removes itself, next iteration has index 3 which skips 2
					for (int index = _serverCacheEntries.Count - 1; index >= 0; index--)
					{
						_onCacheClearedCallback?.Invoke(_serverCacheEntries[index]);
					}

					//Make sure we clear the serverCacheEntries list, then enable the no caches blocking panel
					_serverCacheEntries.Clear();
					_noCachesBlockingPanel.SetActive(true);
					_serverCacheTotalUI.SetActive(false);
				});
		}

		public void OnClosePanelButtonPressed()
		{
			_onExitCallback?.Invoke(); //Inform requesting class that we have closed the panel
			CloseSelectionPanel();
		}

		#endregion
		#region Implementation

		#region Members

		private List<CacheSelectionRow> _createdCacheRows = new List<CacheSelectionRow>();
		private List<ServerCacheHandler> _serverCacheEntries = new List<ServerCacheHandler>();

		private Action _onExitCallback;
		private Action<ServerCacheHandler> _onCacheClearedCallback;

		private bool _showCacheTotals;

		#endregion

		//Private functions
		private void SetSiblingIndex(CacheSelectionRow cacheSelectionRow, int index)
		{
			cacheSelectionRow.transform.SetSiblingIndex(index);
		}

		private void CalculateCacheTotals()
		{
			int numberOfFiles = 0;
			int cacheSize = 0;

			//Count the number of files and the size of all caches
			foreach (ServerCacheHandler serverCacheHandler in _serverCacheEntries)
			{
				int serverCacheHandlerNumberOfFiles;
				int serverCacheHandlerSize;

				serverCacheHandler.GetTotals(out serverCacheHandlerNumberOfFiles, out serverCacheHandlerSize);

				numberOfFiles += serverCacheHandlerNumberOfFiles;
				cacheSize += serverCacheHandlerSize;
			}

			//Generate the cache size description
			string cacheSizeDescription = cacheSize > 9999 ? (cacheSize / 1024).ToString() + " MB" : cacheSize > 0 ? cacheSize.ToString() + " KB" : "0 KB";

			//Generate the file text which determines if we use plural format or not
			string fileText = numberOfFiles == 1 ? "file" : "files";

			//Set server cache total text
			_serverCacheTotalText.text = string.Format("Total: {0} cached {1} ({2})", numberOfFiles, fileText, cacheSizeDescription);
		}

		#endregion
	}
}
