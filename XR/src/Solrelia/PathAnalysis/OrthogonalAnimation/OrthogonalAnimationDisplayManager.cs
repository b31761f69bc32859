/*
 * Pools detail-row objects for derived display managers: rows in use sit in one list and are moved
 * to a reserve list when cleared, so later requests reactivate reserve rows instead of
 * instantiating new ones. Initialise must run first, since it creates both lists.
 */
using System.Collections.Generic;

using UnityEngine;

namespace Solrelia.PathAnalysis.OrthogonalAnimation
{
    public abstract class OrthogonalAnimationDisplayManager : MonoBehaviour
    {
        protected List<OrthogonalAnimationObjectDetailsRow> _availableRows;
        protected List<OrthogonalAnimationObjectDetailsRow> _displayedAnimationRows;

        public virtual void Initialise()
        {
            _availableRows = new List<OrthogonalAnimationObjectDetailsRow>();
            _displayedAnimationRows = new List<OrthogonalAnimationObjectDetailsRow>();
        }

        /// <summary>
        /// Only rows currently in the reserve list are destroyed here.
        /// </summary>
        protected virtual void OnDestroy()
        {
            foreach (var row in _availableRows)
            {
                GameObject.Destroy(row);
            }

            _availableRows.Clear();
        }

        /// <summary>
        /// Reuses the first reserve row if one exists and instantiates the prefab only when the
        /// reserve is empty. Callers must add the returned row to _displayedAnimationRows
        /// themselves for ClearAnimationRowList to reclaim it.
        /// </summary>
        protected OrthogonalAnimationObjectDetailsRow GetDisplayRow(OrthogonalAnimationObjectDetailsRow rowPrefab)
        {
            OrthogonalAnimationObjectDetailsRow displayRow;
            
            if(_availableRows.Count > 0)
            {
                displayRow = _availableRows[0];
                displayRow.gameObject.SetActive(true);
                _availableRows.Remove(displayRow);
            }
            else
            {
                displayRow = GameObject.Instantiate(rowPrefab);
            }

            return displayRow;
        }

        /// <summary>
        /// Hides each displayed row and returns it to the reserve for GetDisplayRow to reuse.
        /// </summary>
        protected void ClearAnimationRowList()
        {
            //Add displayRows back to the reserved list
            foreach (var displayRow in _displayedAnimationRows)
            {
                displayRow.gameObject.SetActive(false);
                _availableRows.Add(displayRow);
            }

            _displayedAnimationRows.Clear();
        }
    }
}
