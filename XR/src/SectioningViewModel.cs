/*
 * Shows or hides its panel and forwards hand-held plane or sphere choices to OnChangeMode, which
 * needs a subscriber or Invoke throws.
 */
using System;
using UnityEngine;

public class SectioningViewModel : MonoBehaviour
{
    public Action<SectionMode> OnChangeMode;

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    public void HandHeldPlane()
    {
        OnChangeMode.Invoke(SectionMode.HandHeldPlane);
    }

    public void HandHeldSphere()
    {
        OnChangeMode.Invoke(SectionMode.HandHeldSphere);
    }
}
