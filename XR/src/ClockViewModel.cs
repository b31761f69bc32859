/*
 * Rewrites two UI text fields every frame with the local date and time in the current culture's
 * short formats.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ClockViewModel : MonoBehaviour
{
    [SerializeField]
    private Text dateText;
    [SerializeField]
    private Text timeText;

    private void Update()
    {
        var now = DateTime.Now;
        dateText.text = now.ToShortDateString();
        timeText.text = now.ToShortTimeString();
    }
}
