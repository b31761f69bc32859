/*
 * Carries one action and key text pair and shows it as a UI row with two labels, an adjustable
 * height and alternating background shading. SetColour needs the row's position in the listing so
 * that neighbouring rows alternate.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

//Action and Key pairs
public class ActionKeyPairing
{
    public string _action;
    public string _key;

    public ActionKeyPairing(string actionText, string keyText)
    {
        this._action = actionText;
        this._key = keyText;
    }
}

//Control row
//Shows the Action and Key
public class ControlsListingRow : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI _actionTextLabel;
    [SerializeField] private TextMeshProUGUI _keyTextLabel;
    [SerializeField] private Image _backgroundColour; 
    [SerializeField] private Color _lightGrey;
    [SerializeField] private Color _darkGrey;
    

    //Set text
    public void SetText(string actionText, string keyText)
    {
        this._actionTextLabel.text = actionText;
        this._keyTextLabel.text = keyText;
    }

    //Set height of row
    public void SetHeight(int height)
    {
        // Resizes only the vertical axis relative to the current anchors, leaving the width to the
        // parent layout.
        this.GetComponent<RectTransform>().SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }

    // Set Colour of row
    public void SetColour(int rowIndex)
    {
        // Even indexes (0, 2, 4 and so on) get light grey and odd ones dark grey, which gives
        // striped rows.
        if (rowIndex % 2 == 0)
        {
            _backgroundColour.color = _lightGrey;
        }
        else
        {
            _backgroundColour.color = _darkGrey; 
        }
    }
}
