using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using XR.Utility;

namespace XR.General
{
	/// <summary>
	///   <para>A ViewModel for the error dialog</para>
	/// </summary>
	public class BaseErrorPanelViewModel : MonoBehaviour, IErrorDisplay
	{
		[FormerlySerializedAs("titleText")]
		[SerializeField]
		private TMP_Text _titleText;

		[FormerlySerializedAs("errorText")]
		[SerializeField]
		private TMP_Text _errorText;

		protected System.Action _onClose;

		public virtual void ShowError(string title, string message, bool forceActiveRecursively = true)
		{
			_titleText.text = title;
			_errorText.text = message;

			// Enabling only this object is not enough to display the panel when a parent is inactive,
			// so all the objects up the hierarchy are enabled
			if (forceActiveRecursively)
			{
				if (!gameObject.activeInHierarchy)
				{
					gameObject.EnsureActive();
					return;
				}
			}
			else
			{
				gameObject.SetActive(true);
			}
		}

		public void SetCloseAction(System.Action onClose)
		{
			_onClose = onClose;
		}

		public void OnClose()
		{
			Close();
		}

		public virtual void Close()
		{
			// Null when no close action was set, in which case closing does nothing here.
			_onClose?.Invoke();
		}
	}
}
