/*
 * Fills in the base sequence manager's progress and error hooks by forwarding them to the two
 * serialized panel view models. Each call passes true as its last argument, and errors use a fixed
 * title.
 */
using UnityEngine;
using XR.General;

namespace XR.SnapshotSequence 
{
	public class SnapshotSequenceManager : BaseSnapshotSequenceManager
	{
		[SerializeField]
		private ProgressPanelViewModel _progressPanelVM = null;
		[SerializeField]
		private ErrorPanelViewModel _errorPanelVM = null;

		protected override void ShowProgress(string message)
		{
			_progressPanelVM.ShowProgress(message, null, true);
		}

		protected override void SetProgress(float value)
		{
			_progressPanelVM.SetProgress(value, true);
		}

		protected override void ShowError(string message)
		{
			_errorPanelVM.ShowError("Snapshot Sequence Experience", message, true);
		}

		protected override void SetErrorCloseAction(System.Action closeAction)
		{
			_errorPanelVM.SetCloseAction(closeAction);
		}
	}
}
