/*
 * Represents one Part node; parts nest through their own Parts list. CalculateChildEntries and
 * SetPMIElementRowRecursive visit the part, then its sub-parts depth first, then its symbol
 * groupings. This matches the definition's order, so the count equals the rows consumed.
 * SanitizeElement prunes empty sub-parts and views bottom-up and tells the parent whether this
 * part is left empty. Scale is derived from the transform attribute.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using XR.Utility;

namespace SELVOTIA
{
    public class PMIPart : PMIElement
    {
        [XmlAttribute("id")]
        public int ID;

        [XmlAttribute("tag")]
        public string Tag;

        /// <summary>
        /// Text parsed by the ToMatrix extension each time Scale is read.
        /// </summary>
        [XmlAttribute("transform")]
        public string Transform;

        [XmlAttribute("MPARTNAME")]
        public string MPartName;

        [XmlAttribute("REFASSYNAME")]
        public string RefAssyName;

        [XmlElement("Part")]
        public List<PMIPart> Parts;

        [XmlElement("View3D")]
        public List<PMIView> Views;

        [XmlElement("Dimension")]
        public List<PMIDimension> Dimensions;

        [XmlIgnore]
        public List<PMIElement> PMISymbolGroupings;

        [XmlIgnore]
        public int TotalPMIElementCount;

        /// <summary>
        /// Example: one leaf sub-part (1) and one grouping with 2 children (3) give 1 + 3 + 1 = 5,
        /// where the last 1 is this part's own row.
        /// </summary>
        public void CalculateChildEntries()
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
        /// Only the x component of the matrix's lossy scale is used.
        /// </summary>
        public float Scale {
            get
            {
                return Transform.ToMatrix().lossyScale.x;
            }
        }

        public override int SetPMIElementRowRecursive(int index, List<PMIElementRow> pmiElementRows, PMIElementRow parentElementRow = null)
        {
            PMIElementRow linkedElementRow = pmiElementRows[index];
            // Linked without the extra true argument that the definition passes for its own row.
            linkedElementRow.LinkElementRow(this);

            if (parentElementRow != null)
            {
                parentElementRow.AddChildElementRow(pmiElementRows[index]);
            }

            if (Parts != null && Parts.Count > 0)
            {
                for (int i = 0; i < Parts.Count; ++i)
                {
                    // The index the child returns becomes the base for the next sibling.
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
        /// Children are removed only after the loop finishes. The final check reads Parts, Views
        /// and Dimensions with no null tests, so all three must be set by then.
        /// </summary>
        public override bool SanitizeElement()
        {
            bool shouldBeRemoved = false;
            
            if (Parts != null)
            {
                List<PMIPart> removeParts = new List<PMIPart>();
                for (int i = 0; i < Parts.Count; ++i)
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

            // Example: a part whose only view has no DimId entries loses that view. With no
            // sub-parts or dimensions it then returns true, and its parent removes it.
            if(Parts.Count == 0 && Views.Count == 0 && Dimensions.Count == 0)
            {
                shouldBeRemoved = true;
            }

            return shouldBeRemoved;
        }
    }
}
