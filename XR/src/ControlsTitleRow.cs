using TMPro;
using UnityEngine;

//Control category title
//Shows the Control category
public class ControlsTitleRow : MonoBehaviour
{
    /// <summary>
    /// Label showing a control category name above its rows.
    /// </summary>
    [SerializeField] private TextMeshProUGUI _titleLabel;

    //Set text
    public void SetText(string titleText)
    {
        this._titleLabel.text = titleText;
    }
}
