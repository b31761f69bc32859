using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

namespace SELVOTIA
{
    /// <summary>
    /// A node of the PMI tree: the definition, its parts, views, dimension groupings and dimensions.
    /// An element with children is On when they all are, Off when none is, otherwise Mixed; an
    /// element's object is shown while the element is enabled. Elements start Off, as dimensions
    /// are built hidden.
    /// </summary>
    public class PMIElement
    {
        public enum PMIElementVisibilityState
        {
            On,
            Off,
            Mixed
        }

        [XmlIgnore]
        public string ElementName { get; private set; }

        [XmlIgnore]
        public GameObject ElementObject { get; private set; }

        [XmlIgnore]
        public PMIElement ParentElement { get; private set; }

        [XmlIgnore]
        public List<PMIElement> ChildElements { get; private set; } = new List<PMIElement>();

        [XmlIgnore]
        public int ElementDepth { get; private set; }

        [XmlIgnore]
        public bool PMIElementEnabled { get; private set; }

        [XmlIgnore]
        public PMIElementVisibilityState ElementVisibilityState { get; private set; } = PMIElementVisibilityState.Off;

        [XmlIgnore]
        public System.Action<PMIElementVisibilityState> ElementVisibilityStateChanged { get; set; }

        public void SetPMIElementValues(string elementName, GameObject elementObject = null, List<PMIElement> childElements = null, PMIElement parentElement = null)
        {
            ElementName = elementName;
            if (elementObject != null)
                ElementObject = elementObject;
            if (childElements != null)
                ChildElements = childElements;
            if (parentElement != null)
                ParentElement = parentElement;
        }

        public void SetParentElement(PMIElement parentElement)
        {
            ParentElement = parentElement;
        }

        public void AddChildElement(PMIElement childElement)
        {
            ChildElements.Add(childElement);
        }

        /// <summary>
        /// Gives this element the depth and each child one more, down the tree.
        /// </summary>
        public void SetPMIElementDepth(int depth)
        {
            ElementDepth = depth;
            for (int i = 0; i < ChildElements.Count; ++i)
            {
                ChildElements[i].SetPMIElementDepth(depth + 1);
            }
        }

        /// <summary>
        /// Links this element to the row at index and its children to the rows after it, depth
        /// first; returns the last index used.
        /// </summary>
        public virtual int SetPMIElementRowRecursive(int index, List<PMIElementRow> pmiElementRows, PMIElementRow parentElementRow = null)
        {
            PMIElementRow linkedElementRow = pmiElementRows[index];
            linkedElementRow.LinkElementRow(this);

            if (parentElementRow != null)
            {
                parentElementRow.AddChildElementRow(linkedElementRow);
            }

            for (int i = 0; i < ChildElements.Count; ++i)
            {
                index = ChildElements[i].SetPMIElementRowRecursive(++index, pmiElementRows, linkedElementRow);
            }

            return index;
        }

        /// <summary>
        /// Whether the element is empty and its parent should remove it.
        /// </summary>
        public virtual bool SanitizeElement()
        {
            return false;
        }

        /// <summary>
        /// Shows or hides the element and everything under it, then updates the states up to the
        /// root.
        /// </summary>
        public void PMIElementVisibilityChanged(bool isEnabled)
        {
            SetEnabledRecursive(isEnabled);

            PMIElement parent = ParentElement;
            while (parent != null)
            {
                parent.RefreshVisibilityState();
                parent = parent.ParentElement;
            }
        }

        private void SetEnabledRecursive(bool isEnabled)
        {
            PMIElementEnabled = isEnabled;
            if (ElementObject != null)
            {
                ElementObject.SetActive(isEnabled);
            }

            for (int i = 0; i < ChildElements.Count; ++i)
            {
                ChildElements[i].SetEnabledRecursive(isEnabled);
            }

            RefreshVisibilityState();
        }

        private void RefreshVisibilityState()
        {
            PMIElementVisibilityState newState;
            if (ChildElements.Count == 0)
            {
                newState = PMIElementEnabled ? PMIElementVisibilityState.On : PMIElementVisibilityState.Off;
            }
            else
            {
                bool anyOn = false;
                bool anyOff = false;
                for (int i = 0; i < ChildElements.Count; ++i)
                {
                    switch (ChildElements[i].ElementVisibilityState)
                    {
                        case PMIElementVisibilityState.On: anyOn = true; break;
                        case PMIElementVisibilityState.Off: anyOff = true; break;
                        default: anyOn = anyOff = true; break;
                    }
                }
                newState = anyOn && anyOff ? PMIElementVisibilityState.Mixed : (anyOn ? PMIElementVisibilityState.On : PMIElementVisibilityState.Off);
                PMIElementEnabled = newState != PMIElementVisibilityState.Off;
                // A container's object holds its children's objects, so it shows while any does.
                if (ElementObject != null)
                {
                    ElementObject.SetActive(PMIElementEnabled);
                }
            }

            if (newState != ElementVisibilityState)
            {
                ElementVisibilityState = newState;
                ElementVisibilityStateChanged?.Invoke(newState);
            }
        }
    }
}
