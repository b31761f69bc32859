/*
 * Holds the root of a PMI tree read from a File element, plus runtime fields that XmlSerializer
 * skips. SanitizeElement prunes parts and views that report themselves empty.
 * CalculatePMIElementCounts sizes the PMI row list. SetPMIElementRowRecursive binds the
 * definition, its parts and its symbol groupings to that list depth first, with the definition at
 * row 0. SetPMIViewElements binds views into a second list. Counting and binding visit the same
 * children in the same order, so the count equals the number of rows binding consumes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

namespace SELVOTIA
{
    [XmlRoot("File")]
    public class PMIDefinition : PMIElement
    {
        [XmlAttribute("tag")]
        public string Tag;

        [XmlElement("Part")]
        public List<PMIPart> Parts;

        [XmlElement("View3D")]
        public List<PMIView> Views;

        [XmlElement("Dimension")]
        public List<PMIDimension> Dimensions;

        /// <summary>
        /// Stays 1 unless InitialiseRoot finds the root geometry part.
        /// </summary>
        [XmlIgnore]
        public float RootScale = 1.0f;

        /// <summary>
        /// Rows the PMI list needs; the control panel creates at least this many before binding.
        /// </summary>
        [XmlIgnore]
        public int TotalPMIElementCount;

        [XmlIgnore]
        public int TotalPMIViewsElementCount;

        /// <summary>
        /// Each grouping takes one row plus one row per child element.
        /// </summary>
        [XmlIgnore]
        public List<PMIElement> PMISymbolGroupings;

        [XmlIgnore]
        public bool DefinitionSanitized;

        /// <summary>
        /// The control panel waits frame by frame until this is true before building rows.
        /// </summary>
        [XmlIgnore]
        public bool DefinitionProcessed;

        /// <summary>
        /// Sub-parts compute their own totals first. Example: two leaf parts (1 each) and one
        /// grouping with 3 children (4) give 2 + 4 + 1 = 7, where the final 1 is the definition's
        /// own row.
        /// </summary>
        public void CalculatePMIElementCounts()
        {
            int totalEntryCount = 0;
            if (Parts != null)
            {
                for (int i = 0; i < Parts.Count; ++i)
                {
                    Parts[i].CalculateChildEntries();
                    totalEntryCount += Parts[i].TotalPMIElementCount;
                }
            }

            if (PMISymbolGroupings != null)
            {
                for (int i = 0; i < PMISymbolGroupings.Count; ++i)
                {
                    totalEntryCount += PMISymbolGroupings[i].ChildElements.Count + 1;
                }
            }


            TotalPMIElementCount = totalEntryCount + 1;
        }

        /// <summary>
        /// Each child gets the next free index and returns the last index it filled, so the next
        /// sibling starts after that child's subtree. For example, root 0, part A at 1 with a
        /// sub-part at 2, then part B at 3. Views and Dimensions get no rows here.
        /// </summary>
        public override int SetPMIElementRowRecursive(int index, List<PMIElementRow> pmiElementRows, PMIElementRow parentElementRow = null)
        {
            PMIElementRow linkedElementRow = pmiElementRows[index];
            linkedElementRow.LinkElementRow(this, true);

            if(parentElementRow != null)
            {
                parentElementRow.AddChildElementRow(pmiElementRows[index]);
            }

            if (Parts != null)
            {
                for (int i = 0; i < Parts.Count; ++i)
                {
                    index = Parts[i].SetPMIElementRowRecursive(++index, pmiElementRows, linkedElementRow);
                }
            }

            if (PMISymbolGroupings != null)
            {
                for (int i = 0; i < PMISymbolGroupings.Count; ++i)
                {
                    index = PMISymbolGroupings[i].SetPMIElementRowRecursive(++index, pmiElementRows, linkedElementRow);
                }
            }

            return index;
        }

        /// <summary>
        /// Children are collected first and removed afterwards, so the lists are not changed while
        /// being indexed. The root returns false, and Dimensions are not pruned.
        /// </summary>
        public override bool SanitizeElement()
        {
            bool shouldBeRemoved = false;

            if (Parts != null)
            {
                List<PMIPart> removeParts = new List<PMIPart>();
                for(int i=0;i< Parts.Count; ++i)
                {
                    if (Parts[i].SanitizeElement())
                    {
                        removeParts.Add(Parts[i]);
                    }
                }

                for (int i = 0; i < removeParts.Count; ++i)
                {
                    Parts.Remove(removeParts[i]);
                }
            }

            if (Views != null)
            {
                List<PMIView> removeViews = new List<PMIView>();
                for (int i = 0; i < Views.Count; ++i)
                {
                    if (Views[i].SanitizeElement())
                    {
                        removeViews.Add(Views[i]);
                    }
                }

                for (int i = 0; i < removeViews.Count; ++i)
                {
                    Views.Remove(removeViews[i]);
                }
            }

            DefinitionSanitized = true;
            return shouldBeRemoved;
        }

        /// <summary>
        /// Only views are bound here, each taking the next index in the views row list; nothing is
        /// returned.
        /// </summary>
        public void SetPMIViewElements(int index, List<PMIElementRow> pmiElementRows, PMIElementRow parentElementRow = null)
        {
            PMIElementRow linkedElementRow = pmiElementRows[index];
            linkedElementRow.LinkElementRow(this, true);

            if (parentElementRow != null)
            {
                parentElementRow.AddChildElementRow(pmiElementRows[index]);
            }

            if (Views != null && Views.Count > 0)
            {
                for (int i = 0; i < Views.Count; ++i)
                {
                    index = Views[i].SetPMIElementRowRecursive(++index, pmiElementRows, linkedElementRow);
                }
            }
        }

        /// <summary>
        /// Uses the first top-level part with ID 1 and tag root_geom; Parts must be non-null.
        /// </summary>
        public void InitialiseRoot()
        {
            foreach(var part in Parts)
            {
                if(part.ID == 1 && part.Tag == "root_geom")
                {
                    RootScale = part.Scale;
                    Debug.Log($"[PMI] Root Scale={RootScale}");
                    break;
                }
            }
        }
    }
}
