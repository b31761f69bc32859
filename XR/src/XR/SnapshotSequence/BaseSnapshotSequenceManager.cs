/*
 * Loads a snapshot sequence package in the background and hands the result to a view model.
 * Subclasses provide the progress and error UI through four abstract hooks. Start builds the
 * loader pair, begins the background load, shows progress, registers an error close action and
 * starts MonitorLoaded. MonitorLoaded reports progress each frame until the load completes, then
 * hides the view on cancel, shows the error on failure, or shows the view with the loaded
 * snapshots. Back, Home and Next forward navigation to the view model and return its result.
 */
using System;
using System.Collections;
using XR.External;

namespace XR.SnapshotSequence
{
	public abstract class BaseSnapshotSequenceManager : UnityEngine.MonoBehaviour
	{
		[UnityEngine.SerializeField] protected SnapshotSequenceViewModel _snapshotSeqVM;

		private ExperienceFileLoaded _loader;
		LoadSnapshotSequenceFile _snapshotLoader;

		abstract protected void ShowProgress(string message);
		abstract protected void SetProgress(float value);
		abstract protected void ShowError(string message);
		abstract protected void SetErrorCloseAction(Action closeAction);

		public bool Back()
		{
			return _snapshotSeqVM.CommandBack();
		}

		public bool Home()
		{
			return _snapshotSeqVM.CommandHome();
		}

		public bool Next()
		{
			return _snapshotSeqVM.CommandNext();
		}

		private IEnumerator MonitorLoaded()
		{
			while (!_loader.IsComplete)
			{
				SetProgress(_loader.Progress);
				yield return null;
			}

			try
			{
				// Loading can be cancelled
				if (_loader.WasCancelled)
				{
					_snapshotSeqVM.gameObject.SetActive(false);
					yield break;
				}

				// Show the error if the loading went wrong
				if (_loader.IsError)
				{
					ShowError(_loader.Error);
					yield break;
				}

				// Show the Snapshot Sequence view with the data loaded from the snapshots.xml file
				_snapshotSeqVM.ShowView(_loader.ZipFileName, _snapshotLoader.Snapshots);
			}
			finally
			{
				// Runs on all three outcomes, including the yield break paths, so progress always
				// ends at 1.
				_loader = null;
				SetProgress(1.0f);
			}
		}

		protected virtual void Awake()
		{
			ApplicationManager.Instance.IsSnapshotTransparencyOff = false;
		}

		private void OnDestroy()
		{
			// The view model object is destroyed along with the manager. It is null here if the
			// error close action already destroyed it.
			if (_snapshotSeqVM != null)
				UnityEngine.Object.Destroy(_snapshotSeqVM.gameObject);

			// Unregisters the close action so the error UI no longer holds this closure.
			SetErrorCloseAction(null);
		}

		protected virtual void Start()
		{
			_snapshotLoader = new LoadSnapshotSequenceFile();
			_loader = new ExperienceFileLoaded(_snapshotLoader, false, "");
			_loader.LoadInBackground();

			ShowProgress("Processing Snapshot Sequence Experience...");
			// Closing the error destroys the view model and then unregisters this same action.
			SetErrorCloseAction(() =>
			{
				_snapshotSeqVM.gameObject.SetActive(false);
				UnityEngine.Object.Destroy(_snapshotSeqVM.gameObject);
				_snapshotSeqVM = null;

				SetErrorCloseAction(null);
			});

			StartCoroutine(MonitorLoaded());
		}

	}
}
