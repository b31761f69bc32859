using UnityEngine;

namespace Solrelia.Checklists
{
   // Holds the pins that checklist authors place in the layout: they show while the checklist mode is
   // active, and new pins are placed only while pin placement mode is on.
   public class ChecklistPinManager : MonoBehaviour
   {
      public static ChecklistPinManager Instance { get; private set; }

      [SerializeField]
      private Transform _pinContainer;

      public bool PlacementModeActive { get; private set; }

      public void SetPinActiveStates(bool active)
      {
         if (_pinContainer == null) { return; }
         foreach (Transform pin in _pinContainer)
         {
            pin.gameObject.SetActive(active);
         }
         if (!active) { SetPlacementModeActive(false); }
      }

      public void SetPlacementModeActive(bool isActive)
      {
         PlacementModeActive = isActive;
      }

      private void Awake()
      {
         Instance = this;
      }
   }
}
