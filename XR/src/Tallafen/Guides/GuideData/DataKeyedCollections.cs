/*
 * Keys StepData by its StepId, so a collection holds at most one entry per step and can look it up
 * by Guid.
 */
using System;
using System.Collections.ObjectModel;

namespace Tallafen.Guides.GuideData
{
    public partial class Data
    {
        public class StepDataCollection : KeyedCollection<Guid, StepData>
        {
            protected override Guid GetKeyForItem(StepData item)
            {
                // The collection reads this key for Contains and the indexer, and adding a second
                // item with an existing StepId throws ArgumentException.
                return item.StepId;
            }
        }
    }
}
