/*
 * Orders panels for display, optionally putting temporarily blocked panels after unblocked ones,
 * then ranking by name or priority, ascending or descending.
 */
using System.Collections;
using UnityEngine;

namespace Solrelia.Panels
{
   public class PanelSorter : IComparer
   {
      private PanelSortType _panelSortType;
      private bool _tempBlockedPanelsSortToBottom;

      public PanelSorter(PanelSortType PanelSortType, bool tempBlockedToBottom = false)
      {
         _panelSortType = PanelSortType;
         _tempBlockedPanelsSortToBottom = tempBlockedToBottom;
      }
      
      public int Compare(object x, object y)
      {
         BasePanelBehaviour panelOne = x as BasePanelBehaviour;
         BasePanelBehaviour panelTwo = y as BasePanelBehaviour;
         
         //Sort blocked panels to bottom. Used in bottom left panels list
         int sortResult = 0;
         if (_tempBlockedPanelsSortToBottom)
         {
            // bool.CompareTo ranks false before true, so an unblocked panel compared with a
            // blocked one gives -1 and sorts first.
            sortResult = panelOne.IsTempBlocked.CompareTo(panelTwo.IsTempBlocked);
         }

         //If the blocked status is equal, sort as normal
         if (sortResult == 0)
         {
            switch (_panelSortType)
            {
               case PanelSortType.NameAsc:
                  sortResult = panelOne.DisplayName.CompareTo(panelTwo.DisplayName);
                  break;
               case PanelSortType.NameDes:
                  // Descending orders swap the operands rather than negating the result; for names
                  // "B" and "A" this computes "A".CompareTo("B"), which is negative, so "B" comes
                  // first.
                  sortResult = panelTwo.DisplayName.CompareTo(panelOne.DisplayName);
                  break;
               case PanelSortType.PriorityAsc:
                  sortResult = panelOne.Priority.CompareTo(panelTwo.Priority);
                  break;
               case PanelSortType.PriorityDes:
                  sortResult = panelTwo.Priority.CompareTo(panelOne.Priority);
                  break;
            }
         }

         // A sort type not handled above leaves the result at zero, so such panels are treated as
         // equal.
         return sortResult;
      }
   }
}
