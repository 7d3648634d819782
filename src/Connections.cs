/*
 * Looks up an AF element's connected elements in either a model or a case, split into input,
 * output and undirected lists, and keeps an output path count that callers add to. The constructor
 * fills the three lists once, and the count and path methods then read or update that state.
 */
using OSIsoft.AF;
using OSIsoft.AF.Asset;

namespace OSIsoft.AFModeler
{
    class Connections
    {
        internal AFElement m_element;
        internal IAFList<AFElement> m_inputs, m_outputs, m_undirected;

        public Connections(AFBaseElement element, object connectionsParent)
        {
            // If the element is not an AFElement, m_element is null and all three lists stay null.
            m_element = element as AFElement;

            if (null != m_element
                && null != connectionsParent)
            {
                // A parent that is neither an AFModel nor an AFCase leaves every list null.
                if (connectionsParent is OSIsoft.AF.Modeling.AFModel)
                {
                    OSIsoft.AF.Modeling.AFModel modelParent = connectionsParent as OSIsoft.AF.Modeling.AFModel;
                    m_inputs = modelParent.GetConnectedElements(m_element, OSIsoft.AF.Modeling.AFPortType.Input);
                    m_outputs = modelParent.GetConnectedElements(m_element, OSIsoft.AF.Modeling.AFPortType.Output);
                    m_undirected = modelParent.GetConnectedElements(m_element, OSIsoft.AF.Modeling.AFPortType.Undirected);
                }
                else if (connectionsParent is OSIsoft.AF.Analysis.AFCase)
                {
                    OSIsoft.AF.Analysis.AFCase caseParent = connectionsParent as OSIsoft.AF.Analysis.AFCase;
                    m_inputs = caseParent.GetConnectedElements(m_element, OSIsoft.AF.Modeling.AFPortType.Input);
                    m_outputs = caseParent.GetConnectedElements(m_element, OSIsoft.AF.Modeling.AFPortType.Output);
                    m_undirected = caseParent.GetConnectedElements(m_element, OSIsoft.AF.Modeling.AFPortType.Undirected);
                }
            }
        }

        /// <summary>
        /// Undirected connections are left out, and null lists count as zero, so 2 inputs and 3
        /// outputs give 5.
        /// </summary>
        internal int TotalIOConnectionCount()
        {
            int totalCount = 0;
            if (null != m_inputs)
            {
                totalCount += m_inputs.Count;
            }
            if (null != m_outputs)
            {
                totalCount += m_outputs.Count;
            }
            return totalCount;
        }

        uint m_OutputPathCount = 0;

        internal uint OutputPathCount
        {
            get { return m_OutputPathCount; }
        }

        /// <summary>
        /// Nothing here resets the count, so it only grows while this object lives.
        /// </summary>
        internal void AddToOutputPathCount(uint increment)
        {
            m_OutputPathCount += increment;
        }
    }
}
