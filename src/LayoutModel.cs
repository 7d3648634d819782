/*
 * Computes a grid layout for the elements of an AF model, giving each element a row and column in
 * a DisplayGrid. The constructor runs the whole job. SeparateElementTypes sorts the model's
 * elements into receipt, boundary, no-input, other, unconnected and ship groups, and builds
 * Connections records whose output path counts rank the elements. LayoutTheElements then places
 * the groups phase by phase and follows connections outward from each element it places. Three
 * check-and-mark dictionaries stop any element from being placed, expanded along directed
 * connections, or expanded along undirected connections more than once. When sub-element
 * generation is on, model elements that have sub-elements are placed together with their
 * descendants, in a line whose direction comes from SubElementPosition.
 */
namespace OSIsoft.AFModeler
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Diagnostics.CodeAnalysis;
    using System.Text;

    using OSIsoft.AF;
    using OSIsoft.AF.Asset;
    using OSIsoft.AF.Modeling;

    using OSIsoft.AFModeler.HelperRoutines;

    /// <exclude>Included for Beta 1 only.</exclude>
    internal class LayoutModel
    {
        /// <summary>
        /// Sets the direction in which AddSubElements lays out a sub-element chain. Top and Bottom
        /// step down rows, and Left and Right step across columns. Top and Left also reverse the
        /// chain so the parent comes last. Unknown and Center advance neither row nor column.
        /// </summary>
        public enum SubElementPosition
        {
            Unknown = 0,
            Left = 1,
            Right = 2,
            Top = 3,
            Bottom = 4,
            Center = 5,
        };

        /// <summary>
        /// Stores the options and runs the full layout at once, so DisplayGrid is filled, or still
        /// null, as soon as construction returns. A null model leaves the grid null.
        /// </summary>
        public LayoutModel(AFModel model,
                           bool bGenerateSubElements,
                           bool bShowSubElementLabels,
                           bool bAddRoomForDefaultAttributes,
                           SubElementPosition eSubElementPosition)
        {
            m_model = model;

            m_bGenerateSubElements = bGenerateSubElements;

            m_bShowSubElementLabels = bShowSubElementLabels;

            m_bAddRoomForDefaultAttributes = bAddRoomForDefaultAttributes;

            m_eSubElementPosition = eSubElementPosition;

            if (m_bAddRoomForDefaultAttributes)
            {
                // With room for default attributes the adder is 1. That doubles the grid size
                // estimate and adds one spare row whenever a row search has to move down.
                // Otherwise it stays 0 and has no effect.
                m_attributeRowAdder = 1;
            }

            LayoutTheElements();
        }

        /// <summary>
        /// Runs the placement phases in a fixed order: path-ranked connected elements, undirected
        /// boundary points, receipts, no-input elements, other elements, unconnected elements,
        /// remaining sub-element chains, and finally ships. The order matters because each phase
        /// takes its starting row from cells that earlier phases filled, and AlreadyInDisplay lets
        /// the first phase that reaches an element decide its cell. Any exception ends the layout
        /// silently and leaves whatever was already placed in the grid.
        /// </summary>
        private void LayoutTheElements()
        {
            if (Model != null)
            {
                try
                {
                    // Must run first, because it fills the group lists, m_masterParents and the
                    // path counts that every later step reads.
                    SeparateElementTypes();

                    m_myPerf.WriteDifference(1);

                    AFElements elements = Model.Elements;

                    // Nothing is laid out, and the grid stays null, when the model has no
                    // elements.
                    if (elements != null && 0 < elements.Count)
                    {
                        int iActualElementCount = HelperClass.GetElementCount(elements);   // Don't count attribute elements but do
                        //   count sub-elements

                        iActualElementCount += m_masterParents.Count;

                        // Example: 5 counted elements plus 1 master parent give 6. With the
                        // attribute adder at 1 this doubles to 12, which leaves a spare row per
                        // element.
                        iActualElementCount += iActualElementCount*m_attributeRowAdder;

                        int iRowCount = iActualElementCount;

                        int iColCount = 0;

                        int iPointOffset = 2;   // Leave a column between the points

                        //  If element with no inputs or outputs exist add an addition column at the left of the model.

                        if (0 < m_receiptPoints.Count)
                        {
                            iColCount++;
                        }

                        // Undirected boundary points add one more to the first grid dimension.
                        if (0 < m_undirectedBoundaryPoints.Count)
                        {
                            iPointOffset++;
                        }

                        if (0 < m_noConnectionsElementPoints.Count)
                        {
                            iColCount++;
                        }

                        // Worked size: start from the 12 above, with receipts and unconnected
                        // elements both present, so iColCount is 2. Undirected boundary points
                        // raise iPointOffset to 3. The grid is then built as (12 + 3, 12 + 2) =
                        // (15, 14).
                        m_displayGrid = new DisplayGrid(
                                                        iActualElementCount + iPointOffset,
                                                        iRowCount + iColCount);

                        int iRow = 0; //  Row in the display grid

                        int iColumn = Math.Min(iColCount, m_displayGrid.ColumnUpperBound);   // Store the elements in the last column of the display

                        int iInputColumn = 0;

                        int iInputRow = 0;

                        //  Create the connection sorted list

                        ArrayList sortedListOfElements = null;

                        // Ranks every element that has a path-count record, highest
                        // OutputPathCount first, so the elements that start the most downstream
                        // paths are placed first.
                        sortedListOfElements = GetSortedByConnectionCount(m_connectionPathsCount);

                        iColumn = 0; // Reset column

                        iInputColumn = iColumn;

                        iRow = GetFirstOpenRow(iRow, iColumn);

                        // Shifts the starting row down one when undirected boundary points exist.
                        if (0 < m_undirectedBoundaryPoints.Count)
                        {
                            iRow++;
                        }

                        iInputRow = iRow;

                        for (int i = 0; i < sortedListOfElements.Count; i++)
                        {
                            Connections connections = sortedListOfElements[i] as Connections;

                            // Both checks end the whole pass, not just this entry. The list is
                            // ordered by path count, not by TotalIOConnectionCount, so any entries
                            // after the first one without I/O connections are left for the group
                            // phases below.
                            if (connections == null)
                            {
                                break;
                            }
                            
                            if (connections.TotalIOConnectionCount() <= 0)
                            {
                                break;
                            }

                            AFElement element = connections.m_element;

                            if (element != null)
                            {
                                iInputColumn = iColumn;

                                // Receipts stay in the start column, and every other element
                                // starts two columns further right.
                                if (HelperClass.IsReceipt(element))
                                {
                                    iInputColumn = iColumn;
                                }
                                else
                                {
                                    iInputColumn = iColumn + 2;  // Make room for the points on the left
                                }

                                // The chain that AddSubElements places includes the element itself
                                // and moves row or column past the chain. The AlreadyInDisplay
                                // test that follows then normally finds the element already
                                // placed.
                                if (m_masterParents.Contains(element))
                                {
                                    AddSubElements(element, ref iRow, ref iInputColumn);
                                }

                                // AlreadyInDisplay marks the element as it answers, so this test
                                // must be made only once per intended placement.
                                if (!AlreadyInDisplay(element))
                                {
                                    m_displayGrid.SetValue(element, iRow, iInputColumn, DisplayGrid.SetValueFailoverFlag.Down);
                                }

                                // Walks downstream from the element and places whatever its output
                                // ports reach.
                                CreateAFConnectedElements(element, AFPortType.Output, iRow, iInputColumn);

                                // Moves to the next free row in the start column and adds the
                                // spare attribute row when the grid had to move down.
                                iRow = GetFirstOpenRow(iRow, iColumn);
                            }
                        }

                        iColumn = 0; // Reset column

                        iInputColumn = iColumn;

                        iRow = m_displayGrid.LastOpenCellInColumn(iColumn);   // Start at the bottom of this column to prevent overwriting if undirected elements are in this column

                        iInputRow = iRow;

                        //  Output any undirected connection "boundary" elements 

                        for (int i = 0; i < m_undirectedBoundaryPoints.Count; i++)
                        {
                            AFElement element = m_undirectedBoundaryPoints[i] as AFElement;

                            if (element != null)
                            {
                                iInputColumn = iColumn;

                                if (m_masterParents.Contains(element))
                                {
                                    AddSubElements(element, ref iRow, ref iInputColumn);
                                }

                                if (!AlreadyInDisplay(element))
                                {
                                    m_displayGrid.SetValue(element, iRow, iInputColumn, DisplayGrid.SetValueFailoverFlag.Down);
                                }

                                CreateAFConnectedElements(element, AFPortType.Output, iRow, iInputColumn);

                                // Each boundary point takes the next column while keeping the same
                                // starting row, unless AddSubElements moved the row.
                                iColumn++;
                            }
                        }

                        iColumn = 0; // Reset column

                        iInputColumn = iColumn;

                        iRow = m_displayGrid.LastOpenCellInColumn(iColumn);   // Start at the bottom of this column to prevent overwriting if undirected elements are in this column

                        iInputRow = iRow;

                        //   Output any origination points 

                        for (int i = 0; i < m_receiptPoints.Count; i++)
                        {
                            AFElement element = m_receiptPoints[i] as AFElement;

                            if (element != null)
                            {
                                iInputColumn = iColumn;

                                if (m_masterParents.Contains(element))
                                {
                                    AddSubElements(element, ref iRow, ref iInputColumn);
                                }

                                if (!AlreadyInDisplay(element))
                                {
                                    m_displayGrid.SetValue(element, iRow, iInputColumn, DisplayGrid.SetValueFailoverFlag.Down);
                                }

                                CreateAFConnectedElements(element, AFPortType.Output, iRow, iInputColumn);

                                // Re-reads column 0 after each receipt, because the receipt's
                                // downstream walk may have filled rows in that column.
                                iRow = m_displayGrid.LastOpenCellInColumn(iColumn);
                            }
                        }

                        // Elements with outputs but no inputs go in column iColCount, which is 0,
                        // 1 or 2 depending on whether receipts and unconnected elements exist,
                        // clamped to the grid's last column.
                        iColumn = Math.Min(iColCount, m_displayGrid.ColumnUpperBound);

                        iInputColumn = iColumn;

                        iRow = GetLastOpenCell(iColumn);

                        m_myPerf.WriteDifference(2);

                        //  Output any elements with inputs but no outputs

                        sortedListOfElements = GetSortedByConnectionCount(m_noInputElementPoints);

                        for (int i = 0; i < sortedListOfElements.Count; i++)
                        {
                            Connections connections = sortedListOfElements[i] as Connections;

                            if (connections != null)
                            {
                                AFElement element = connections.m_element;

                                if (element != null)
                                {
                                    iInputColumn = iColumn;

                                    if (m_masterParents.Contains(element))
                                    {
                                        AddSubElements(element, ref iRow, ref iInputColumn);
                                    }

                                    if (!AlreadyInDisplay(element))
                                    {
                                        m_displayGrid.SetValue(element, iRow, iInputColumn, DisplayGrid.SetValueFailoverFlag.Down);
                                    }

                                    CreateAFConnectedElements(element, AFPortType.Output, iRow, iInputColumn);

                                    iRow = GetFirstOpenRow(iRow, iColumn);
                                }
                            }
                        }

                        m_myPerf.WriteDifference(3);

                        // 	Do the simple elements 

                        iColumn = Math.Min(iColCount, m_displayGrid.ColumnUpperBound);

                        iRow = GetLastOpenCell(iColumn);

                        // Elements that have inputs are ranked by path count in the same way.
                        sortedListOfElements = GetSortedByConnectionCount(m_otherElementPoints);

                        for (int i = 0; i < sortedListOfElements.Count; i++)
                        {
                            Connections connections = sortedListOfElements[i] as Connections;

                            if (connections != null)
                            {
                                AFElement element = connections.m_element;

                                if (element != null)
                                {
                                    iInputColumn = iColumn;

                                    if (m_masterParents.Contains(element))
                                    {
                                        AddSubElements(element, ref iRow, ref iInputColumn);
                                    }

                                    if (!AlreadyInDisplay(element))
                                    {
                                        m_displayGrid.SetValue(element, iRow, iInputColumn, DisplayGrid.SetValueFailoverFlag.Down);
                                    }

                                    CreateAFConnectedElements(element, AFPortType.Output, iRow, iInputColumn);

                                    iRow = GetFirstOpenRow(iRow, iColumn);
                                }
                            }
                        }

                        // 	 Do simple elements with with no connections

                        iColumn = Math.Min(1, m_displayGrid.ColumnUpperBound);

                        // Unconnected elements use column 1, or column 0 on a grid whose
                        // ColumnUpperBound is 0.
                        iInputColumn = iColumn;

                        iRow = GetLastOpenCell(iColumn);

                        for (int i = 0; i < m_noConnectionsElementPoints.Count; i++)
                        {
                            AFElement element = m_noConnectionsElementPoints[i] as AFElement;

                            // Master parents are skipped here, because the sub-element pass that
                            // follows places their chains.
                            if (element != null && !m_masterParents.Contains(element))
                            {
                                if (!AlreadyInDisplay(element))
                                {
                                    // Uses iColumn, not iInputColumn; both hold the same value
                                    // throughout this loop.
                                    m_displayGrid.SetValue(element, iRow, iColumn, DisplayGrid.SetValueFailoverFlag.Down);
                                }

                                // Any undirected neighbours of the element are placed from here.
                                CreateAFUndirectedConnections(element, iRow, iInputColumn);

                                iRow = GetLastOpenCell(iColumn);
                            }
                        }

                        //   Re-get the values just incase the last call incremented things.

                        iColumn = Math.Min(1, m_displayGrid.ColumnUpperBound);

                        iInputColumn = iColumn;

                        iRow = GetLastOpenCell(iColumn);

                        // Both calls are needed. The first finds where the column's content ends,
                        // and the second moves past filled cells, adding the attribute row when it
                        // had to move.
                        iRow = GetFirstOpenRow(iRow, iColumn);

                        //   Now add the sub-elements for all of the elements that had none.

                        foreach(DictionaryEntry dEntry in m_masterParents)
                        {
                            AFElement element = dEntry.Key as AFElement;

                            if (element != null)
                            {
                                // Works on a copy so that the chain length does not move iRow; the
                                // next start row is read back from the grid instead. For master
                                // parents placed earlier, AddSubElements places nothing, because
                                // every link in their chain is already displayed.
                                iInputRow = iRow;
                                iInputColumn = iColumn;

                                AddSubElements(element, ref iInputRow, ref iInputColumn);

                                iRow = GetFirstOpenRow(iRow, iColumn);
                            }
                        }

                        iRow = 0;

                        // Ships start at row 0, one column past the column that
                        // DisplayGrid.LastNonopenColumn(0) reports.
                        iColumn = m_displayGrid.LastNonopenColumn(0) + 1;

                        iInputColumn = iColumn;

                        m_myPerf.WriteDifference(5);

                        //   Do the sinks ( AFUnits only )

                        for (int i = 0; i < m_shipPoints.Count; i++)
                        {
                            AFElement element = m_shipPoints[i] as AFElement;

                            if (element != null)
                            {
                                iInputColumn = iColumn;

                                if (m_masterParents.Contains(element))
                                {
                                    AddSubElements(element, ref iRow, ref iInputColumn);
                                }

                                if (!AlreadyInDisplay(element))
                                {
                                    m_displayGrid.SetValue(element, iRow, iInputColumn, DisplayGrid.SetValueFailoverFlag.Down);
                                }

                                // Ships are expanded only along undirected connections, not along
                                // directed ports.
                                CreateAFUndirectedConnections(element, iRow, iInputColumn);

                                // Uses iInputColumn, which AddSubElements may have advanced for
                                // Left or Right chains.
                                iRow = GetFirstOpenRow(iRow, iInputColumn);
                            }
                        }

                        m_myPerf.WriteDifference(6);
                    }
                }
                catch (Exception)
                {
                }
            }

            return;
        }

        /// <summary>
        /// Check-and-mark. The first call for an element records it and returns false, and every
        /// later call returns true. Callers place an element only on the false answer, so each
        /// element gets at most one cell even when several phases or walks reach it.
        /// </summary>
        private bool AlreadyInDisplay(AFElement element)
        {
            if (m_displayModelObjects.Contains(element))
            {
                return true;
            }
            else
            {
                m_displayModelObjects[element] = 0;

                return false;
            }
        }

        /// <summary>
        /// Same check-and-mark pattern for the directed walk in CreateAFConnectedElements. Each
        /// element's ports are expanded at most once, so cycles in the connection graph come to an
        /// end.
        /// </summary>
        private bool AlreadyInConnected(AFElement element)
        {
            if (m_connectedObjects.Contains(element))
            {
                return true;
            }
            else
            {
                m_connectedObjects[element] = 0;

                return false;
            }
        }

        /// <summary>
        /// Same check-and-mark pattern for CreateAFUndirectedConnections. Without it, elements
        /// linked to each other by undirected connections would keep recursing into one another.
        /// </summary>
        private bool AlreadyInUndirected(AFElement element)
        {
            if (m_undirectedObjects.Contains(element))
            {
                return true;
            }
            else
            {
                m_undirectedObjects[element] = 0;

                return false;
            }
        }

        /// <summary>
        /// Places the elements reachable from inElement through ports of portType, depth first. It
        /// first places inElement's undirected neighbours, then takes an open column from the grid.
        /// For each connected element that is not a sub-element, it places that element, with its
        /// chain when it is a master parent. The first time an element is seen, the walk recurses
        /// once for each of its ports of the same type. Because row is a value parameter, rows used
        /// inside a recursive call are not passed back; the next sibling's row comes from the grid.
        /// Exceptions end the walk silently.
        /// </summary>
        private void CreateAFConnectedElements(
                                           AFElement inElement,
                                           AFPortType portType,
                                           int row,
                                           int column)
        {
            try
            {
                if (inElement != null && Model != null)
                {
                    CreateAFUndirectedConnections(inElement, row, column);

                    // Asks the grid for an open column starting from column on this row, and every
                    // connected element handled in this call shares it.
                    column = m_displayGrid.FirstOpenColumn(column, row);

                    // portType sets the direction; the calls from LayoutTheElements pass Output.
                    AFNamedCollectionList<AFElement> connectedElements = Model.GetConnectedElements(inElement, portType);

                    if (connectedElements != null)
                    {
                        // Starting at the top of the connected elements find the open slot.

                        for (int i = 0; i < connectedElements.Count; i++)
                        {
                            AFElement element = connectedElements[i];

                            // The walk does not place sub-elements itself; when sub-element
                            // generation is on, they come from their parent's chain.
                            if (!HelperClass.IsASubElement(element, Model))
                            {
                                int iInputColumn = column;

                                if (m_masterParents.Contains(element))
                                {
                                    AddSubElements(element, ref row, ref iInputColumn);
                                }

                                if (!AlreadyInDisplay(element))
                                {
                                    m_displayGrid.SetValue(element, row, iInputColumn, DisplayGrid.SetValueFailoverFlag.Down);
                                }

                                if (!AlreadyInConnected(element))
                                {
                                    AFBaseElement baseElement = element;

                                    // Only output connected from outputs to inputs

                                    for (int iPortCount = 0; iPortCount < baseElement.Ports.Count; iPortCount++)
                                    {
                                        AFPort port = baseElement.Ports[iPortCount];

                                        if (port != null)
                                        {
                                            if (portType == port.Type)
                                            {
                                                // Recursing with the same port type keeps the walk
                                                // moving in one direction. It runs once per matching
                                                // port, and later runs find the neighbours already
                                                // displayed and expanded.
                                                CreateAFConnectedElements(element, port.Type, row, column);
                                            }
                                        }
                                    }

                                    // Advances the row only after an element's first expansion. An
                                    // element seen before leaves row unchanged, so the next
                                    // sibling may target the same row, and there the Down failover
                                    // flag applies.
                                    row = GetFirstOpenRow(row, column);
                                }
                            }
                        }
                    }
                }

                return;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the non-directed connections for AF elements.
        /// </summary>
        /// <param name="inElement">in element.</param>
        /// <param name="row">The row.</param>
        /// <param name="column">The column.</param>
        /// <returns>The row</returns>
        private int CreateAFUndirectedConnections(
                                           AFElement inElement,
                                           int row,
                                           int column)
        {
            // Walks undirected (None-port) connections depth first and returns the last row it
            // used. Each newly displayed neighbour goes one row below the current row. A recursive
            // call returns its last row, and the attribute adder is added on top. Example: called
            // with row 4, a new neighbour is placed at row 5; if its recursive call returns 7 and
            // the adder is 1, the walk continues from row 8.
            if (inElement != null && Model != null)
            {
                AFNamedCollectionList<AFElement> connectedElements = Model.GetConnectedElements(inElement, AFPortType.None);

                for (int i = 0; i < connectedElements.Count; i++)
                {
                    AFElement element = connectedElements[i];

                    if (!HelperClass.IsASubElement(element, Model))
                    {
                        int iInputColumn = column;

                        if (m_masterParents.Contains(element))
                        {
                            AddSubElements(element, ref row, ref iInputColumn);
                        }

                        if (!AlreadyInDisplay(element))
                        {
                            // Increments before placing, so nothing lands in the caller's own row,
                            // and the row moves only when a new element is placed.
                            row++;

                            m_displayGrid.SetValue(element, row, iInputColumn, DisplayGrid.SetValueFailoverFlag.Down);
                        }

                        if (!AlreadyInUndirected(element))
                        {
                            AFBaseElement baseElement = element;

                            for (int iPortCount = 0; iPortCount < baseElement.Ports.Count; iPortCount++)
                            {
                                AFPort port = baseElement.Ports[iPortCount];

                                if (port != null)
                                {
                                    if (port.Type == AFPortType.None)
                                    {
                                        // Recursion runs once per None port of the neighbour, and
                                        // each run's last row plus the adder becomes the current
                                        // row.
                                        row = CreateAFUndirectedConnections(element, row, column) + m_attributeRowAdder;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return row;
        }

        /// <summary>
        /// Returns the number of downstream paths from an element: its direct output count plus,
        /// for each output that has a record in m_connectionPathsCount, that output's path count.
        /// An output already visited in this pass contributes its stored OutputPathCount. An
        /// unvisited output is computed recursively, and the result is also added to that output's
        /// own record. Example, with records for A, B and C, where A→B, B→C and C has no outputs: C
        /// gives 0, B gives 1+0=1, and A gives 1+1=2.
        /// </summary>
        private uint CalculatePathCounts(ref Connections inConnections)
        {
            if (inConnections == null)
            {
                return 0;
            }

            AFElement inElement = inConnections.m_element;

            // Marking the element before recursing ends cycles. A revisited element contributes
            // whatever count it held at that moment, and a second direct visit contributes
            // nothing.
            if (m_alreadyBeenSeenPathElements.Contains(inElement))
            {
                return 0;
            }

            m_alreadyBeenSeenPathElements[inElement] = 0;

            uint iTotalCount = 0;

            if (inConnections.m_outputs != null)
            {
                Connections connections = null;

                // Each direct output counts as one path.
                iTotalCount = (uint)inConnections.m_outputs.Count;

                {
                    for (int i = 0; i < inConnections.m_outputs.Count; i++)
                    {
                        AFElement element = ((IList)inConnections.m_outputs)[i] as AFElement;

                        if (element != null && m_connectionPathsCount.Contains(element))
                        {
                            connections = m_connectionPathsCount[element] as Connections;

                            if (connections != null)
                            {
                                if (m_alreadyBeenSeenPathElements.Contains(element))
                                {
                                    iTotalCount += connections.OutputPathCount;
                                }
                                else
                                {
                                    uint iCount = CalculatePathCounts(ref connections);

                                    connections.AddToOutputPathCount(iCount);

                                    iTotalCount += iCount;
                                }
                            }
                        }
                    }
                }
            }

            return iTotalCount;
        }

        /// <summary>
        /// Resets the visited set, then computes path counts for every record not already reached
        /// as a descendant of an earlier record. Records reached that way got their count during
        /// the recursion, so counting them here again would add it twice. The enumeration order of
        /// m_connectionPathsCount decides which records act as roots, and where there are cycles it
        /// can change the counts.
        /// </summary>
        private void CalculatePathCounts()
        {
            m_alreadyBeenSeenPathElements.Clear();

            foreach (DictionaryEntry dEntry in m_connectionPathsCount)
            {
                AFElement inElement = dEntry.Key as AFElement;

                if (inElement != null && !m_alreadyBeenSeenPathElements.Contains(inElement))
                {
                    Connections connections = dEntry.Value as Connections;

                    if (connections != null)
                    {
                        connections.AddToOutputPathCount(CalculatePathCounts(ref connections));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the element followed by all its descendants in depth-first pre-order. An element
        /// accepted by HelperClass.IsModel is added but not descended into, and a null element
        /// gives an empty list.
        /// </summary>
        public static ArrayList GetSubElementChain(AFElement element)
        {
            ArrayList list = new ArrayList();

            if (element == null)
            {
                return list;
            }

            TraverseSubElements(element, ref list);

            return list;
        }

        /// <summary>
        /// Builds a new list in reverse order by inserting each item at the front, leaving items
        /// unchanged; null gives an empty list. Every insert shifts the list, so the time taken
        /// grows with the square of the count.
        /// </summary>
        public static ArrayList Reverse(ArrayList items)
        {
            ArrayList list = new ArrayList();

            if (items == null)
            {
                return list;
            }

            for (int i = 0; i < items.Count; i++)
            {
                list.Insert(0, items[i]);
            }

            return list;
        }

        private static void TraverseSubElements(AFElement element, ref ArrayList chain)
        {
            if (element == null)
            {
                return;
            }

            // Each element is added before its children, so a parent always comes before its
            // descendants in the chain.
            chain.Add(element);

            if (HelperClass.IsModel(element))      // Top Level
            {
                return;
            }

            AFElements elements = element.Elements;

            if (elements != null && 0 < elements.Count)
            {
                for (int i = 0; i < elements.Count; i++)
                {
                    AFElement subElement = elements[i];

                    if (subElement != null)
                    {
                        TraverseSubElements(subElement, ref chain);
                    }
                }
            }
        }

        /// <summary>
        /// Places the element's sub-element chain starting at row and column, stepping one row per
        /// link for Top or Bottom, or one column per link for Left or Right. It leaves row and
        /// column just past the chain for the caller. Example with Bottom at row 4, column 2 and
        /// chain [P, S1, S2]: P goes to row 4, S1 to 5, S2 to 6, and row comes back as 7. For
        /// Unknown and Center every link targets the same cell.
        /// </summary>
        private void AddSubElements(AFElement element, ref int row, ref int column)
        {
            if (element == null)
            {
                return;
            }

            ArrayList chain = GetSubElementChain(element);

            if (chain != null)
            {
                if (0 < chain.Count)
                {
                    // Reversing moves the parent, which the chain lists first, to the end. With
                    // Top it then sits below its descendants, and with Left to their right.
                    if (m_eSubElementPosition == SubElementPosition.Top ||
                        m_eSubElementPosition == SubElementPosition.Left)
                    {
                        chain = Reverse(chain);
                    }

                    int iRowIncrementer = 0;


                    if (m_eSubElementPosition == SubElementPosition.Top ||
                        m_eSubElementPosition == SubElementPosition.Bottom)
                    {
                        iRowIncrementer = 1;
                    }

                    int iColumnIncrementer = 0;

                    if (m_eSubElementPosition == SubElementPosition.Left ||
                        m_eSubElementPosition == SubElementPosition.Right)
                    {
                        iColumnIncrementer = 1;
                    }


                    for (int i = 0; i < chain.Count; ++i)
                    {
                        AFElement subElement = chain[i] as AFElement;

                        if (subElement != null)
                        {
                            if (!AlreadyInDisplay(subElement))
                            {
                                m_displayGrid.SetValue(subElement, row, column, DisplayGrid.SetValueFailoverFlag.Down);
                            }

                            // The position advances even for links that were already displayed and
                            // were not placed again.
                            row = row + iRowIncrementer;

                            column = column + iColumnIncrementer;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the grid's first open row from startingRow in startingColumn. When that row lies
        /// past the start, the attribute adder is added as spacing. Example with adder 1: start 3
        /// and grid answer 5 give 6, while start 3 and grid answer 3 give 3.
        /// </summary>
        private int GetFirstOpenRow(int startingRow, int startingColumn)
        {
            int iRow = m_displayGrid.FirstOpenRow(startingRow, startingColumn);

            if (startingRow < iRow)   // The distance between inputs and outputs requires something different
            {
                startingRow = iRow + m_attributeRowAdder;
            }
            else
            {
                startingRow = iRow;
            }

            return startingRow;
        }

        /// <summary>
        /// Adds the attribute adder to the grid's LastOpenCell for the column and clamps the result
        /// so it never exceeds RowUpperBound. Example: LastOpenCell 9, adder 1 and bound 9 give 9.
        /// </summary>
        private int GetLastOpenCell(int column)
        {
            int iRow = m_displayGrid.LastOpenCell(column) + m_attributeRowAdder;
            return Math.Min(iRow, m_displayGrid.RowUpperBound);
        }

        /// <summary>
        /// Collects the dictionary's Connections values, skipping any other values, and sorts them
        /// by descending OutputPathCount. ArrayList.Sort is not stable, so entries with equal
        /// counts may come out in any order.
        /// </summary>
        private ArrayList GetSortedByConnectionCount(HybridDictionary dictionary)
        {
            ArrayList array = new ArrayList();

            myConnectionsCompare comparer = null;

            foreach (DictionaryEntry dEntry in dictionary)
            {
                Connections connections = dEntry.Value as Connections;

                if (connections != null)
                {
                    {
                        array.Add(connections);
                    }
                }
            }

            comparer = new myConnectionsCompare();

            array.Sort(comparer);

            return array;
        }

        /// <summary>
        /// Formats every cell row by row, with each element name left-aligned in a 10-character
        /// field and empty cells shown as NULL.
        /// </summary>
        public void PrintGrid()
        {
            if (m_displayGrid == null)
            {
                return;
            }

            for (int iRow = 0; iRow < m_displayGrid.RowCount; iRow++)
            {
                for (int iColumn = 0; iColumn < m_displayGrid.ColumnCount; iColumn++)
                {
                    StringBuilder line = new StringBuilder();

                    AFElement element = m_displayGrid.GetValue(iRow, iColumn) as AFElement;

                    if (element != null)
                    {
                        line.AppendFormat("{0,-10}", element.Name);
                    }
                    else
                    {
                        line.AppendFormat("{0,-10}", "NULL");
                    }
                }
            }
        }

        /// <summary>
        /// Comparer used by GetSortedByConnectionCount to rank Connections records.
        /// </summary>
        internal class myConnectionsCompare: IComparer
        {
            public myConnectionsCompare()
            {
            }

            #region IComparer Members

            /// <summary>
            /// Returns -1, 0 or 1 from the sign of connections2's OutputPathCount minus
            /// connections1's, so larger counts sort first. Example: counts 5 and 2 give 2 - 5 =
            /// -3, so the result is -1 and the count-5 entry sorts ahead.
            /// </summary>
            int IComparer.Compare(Object obj1, Object obj2)
            {
                Connections connections1 = obj1 as Connections;
                Connections connections2 = obj2 as Connections;

                int result = 0;

                if (connections1 != null && connections1 != null)
                {
                    int iDiff = (int)(connections2.OutputPathCount - connections1.OutputPathCount);

                    if (iDiff < 0)
                    {
                        result = -1;
                    }
                    else if (0 < iDiff)
                    {
                        result = 1;
                    }
                }

                return result;
            }

            #endregion
        }

        /// <summary>
        /// Sorts the model's elements into the placement groups in two passes. The first pass walks
        /// Model.Connections. A receipt source goes to the output-point list with a path record,
        /// and a ship destination goes to the input-point list. Otherwise the source is grouped by
        /// its own Connections record, and both ends get path records. After path counts are
        /// computed, the second pass collects master parents and classifies elements that no
        /// connection mentioned. Finally, output points are split into boundary and receipt lists,
        /// and input points become ships.
        /// </summary>
        private void SeparateElementTypes()
        {
            //  We will look for the following object types, Input, Output, InputOutput (simple element) (also IO elements without connections), ConnectionPoint, AFUnit
            
            HybridDictionary connections = new HybridDictionary();

            AFConnections afConnections = Model.Connections;

            // Connection points that feed the final boundary/receipt split and the ship list. An
            // element can be added more than once, once per connection that mentions it.
            ArrayList outputPointList = new ArrayList();
            ArrayList inputPointList = new ArrayList();

            // Path records are rebuilt on each call.
            m_connectionPathsCount.Clear();

            if (afConnections != null)
            {
                for (int i = 0; i < afConnections.Count; i++)
                {
                    AFConnection connection = afConnections[i];

                    if (!(connection == null))
                    {
                        AFBaseElement sourceElement = connection.Source;

                        AFBaseElement destinationElement = connection.Destination;

                        // In this branch the destination gets no path record and is not marked as
                        // mentioned.
                        if (HelperClass.IsReceipt(sourceElement))
                        {
                            outputPointList.Add(sourceElement);

                            // The local dictionary records every element a connection mentions, so
                            // the element pass below can skip those elements.
                            connections[sourceElement] = 0;

                            if (!m_connectionPathsCount.Contains(sourceElement)) // Add Source as a valid input element
                            {
                                Connections sourceConnections = new Connections(sourceElement, Model);

                                m_connectionPathsCount[sourceElement] = sourceConnections;
                            }
                        }
                        else if (HelperClass.IsShip(destinationElement))
                        {
                            inputPointList.Add(destinationElement);

                            connections[destinationElement] = 0;
                        }
                        else
                        {
                            if (sourceElement != null)
                            {
                                Connections sourceConnections = new Connections(sourceElement, Model);
                                
                                // Example: a source with 0 inputs and 2 outputs lands in
                                // m_noInputElementPoints, and one with any inputs lands in
                                // m_otherElementPoints. m_noConnectionsElementPoints is a list, so
                                // a source mentioned by several connections can appear in it more
                                // than once, while the dictionaries just overwrite.
                                if (0 == sourceConnections.m_inputs.Count)
                                {
                                    if (0 == sourceConnections.m_outputs.Count)
                                    {
                                        m_noConnectionsElementPoints.Add(sourceElement);
                                    }
                                    else
                                    {
                                        m_noInputElementPoints[sourceElement] = (sourceConnections);
                                    }
                                }
                                else
                                {
                                    m_otherElementPoints[sourceElement] = (sourceConnections);
                                }

                                if (!m_connectionPathsCount.Contains(sourceElement))
                                {
                                    m_connectionPathsCount[sourceElement] = sourceConnections;
                                }

                                connections[sourceElement] = 0;
                            }

                            if (destinationElement != null)
                            {
                                connections[destinationElement] = 0;

                                if (!HelperClass.IsShip(destinationElement))
                                {
                                    if (!m_connectionPathsCount.Contains(destinationElement))
                                    {
                                        Connections destinationConnections = new Connections(destinationElement, Model);

                                        m_connectionPathsCount[destinationElement] = destinationConnections;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            m_myPerf.WriteDifference(0);

            AFElements elements = null;

            try
            {
                elements = Model.Elements;
            }
            catch (Exception)
            {
            }

            // Runs only after all path records exist, so each count can follow outputs into other
            // records.
            CalculatePathCounts();

            if (elements != null)
            {
                for (int i = 0; i < elements.Count; i++)
                {
                    AFElement element = elements[i];

                    if (!(element == null))
                    {
                        if (m_bGenerateSubElements)
                        {
                            if (!m_masterParents.Contains(element))
                            {
                                if (HelperClass.ContainsSubElements(element))
                                {
                                    // Stored with a null value. Only the key matters, because
                                    // callers test Contains and read keys.
                                    m_masterParents[element] = null;
                                }
                            }
                        }

                        // Only elements that no connection mentioned are classified here, and the
                        // first port that decides the group ends the port loop.
                        if (!connections.Contains(element))
                        {
                            bool bFound = false;

                            Connections individualConnection = new Connections(element, Model);

                            for (int iPortCounter = 0; iPortCounter < element.Ports.Count; iPortCounter++)
                            {
                                AFPort port = element.Ports[iPortCounter];

                                if (!(port == null))
                                {
                                    if (AFPortType.Output == port.Type)
                                    {
                                        // A connection point with an output port counts as an
                                        // output point, whatever its connection counts are.
                                        if (AFElementType.ConnectionPoint == element.Type)
                                        {
                                            outputPointList.Add(element);

                                            bFound = true;

                                            break;
                                        }

                                        // For other elements the Connections record decides: no
                                        // inputs and no outputs means unconnected, no inputs means
                                        // no-input, and any inputs means other.
                                        if (0 == individualConnection.m_inputs.Count)
                                        {
                                            if (0 == individualConnection.m_outputs.Count)
                                            {
                                                m_noConnectionsElementPoints.Add(element);

                                                bFound = true;

                                                break;
                                            }

                                            m_noInputElementPoints[element] = (individualConnection);

                                            bFound = true;

                                            break;
                                        }

                                        m_otherElementPoints[element] = (individualConnection);

                                        bFound = true;

                                        break;
                                    }

                                    if (AFPortType.Input == port.Type)
                                    {
                                        // Input ports decide only for connection points; other
                                        // elements move on to their next port.
                                        if (AFElementType.ConnectionPoint != element.Type)
                                        {
                                            continue;
                                        }

                                        inputPointList.Add(element);

                                        bFound = true;
                                        break;
                                    }

                                    // A None port decides only for connection points, which join
                                    // the output points.
                                    if (port.Type == AFPortType.None)
                                    {
                                        if (AFElementType.ConnectionPoint == element.Type)
                                        {
                                            outputPointList.Add(element);

                                            bFound = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            // Elements with no deciding port join the unconnected group only when
                            // they have no inputs, outputs or undirected links. Otherwise they
                            // join no group and are placed only when a connection walk or a
                            // sub-element chain reaches them.
                            if (!(bFound))
                            {
                                if (!(individualConnection.m_inputs == null))
                                {
                                    if (0 < individualConnection.m_inputs.Count)
                                    {
                                        continue;
                                    }
                                }

                                if (!(individualConnection.m_outputs == null))
                                {
                                    if (0 < individualConnection.m_outputs.Count)
                                    {
                                        continue;
                                    }
                                }

                                if (!(individualConnection.m_undirected == null))
                                {
                                    if (0 < individualConnection.m_undirected.Count)
                                    {
                                        continue;
                                    }
                                }

                                m_noConnectionsElementPoints.Add(element);
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < outputPointList.Count; i++)
            {
                AFElement element = outputPointList[i] as AFElement;

                if (!(element == null))
                {
                    // Output points with undirected links become boundary points, and the rest
                    // become receipts.
                    if (HelperClass.HasUndirected(element))
                    {
                        m_undirectedBoundaryPoints.Add(element);
                    }
                    else
                    {
                        m_receiptPoints.Add(element);
                    }
                }
            }

            for (int i = 0; i < inputPointList.Count; i++)
            {
                AFElement element = inputPointList[i] as AFElement;

                if (!(element == null))
                {
                    if (HelperClass.HasUndirected(element))
                    {
                        // Inserting at the front puts ships with undirected links ahead of the
                        // others, in reverse order of discovery.
                        m_shipPoints.Insert(0, element);
                    }
                    else
                    {
                        m_shipPoints.Add(element);
                    }
                }
            }
        }

        public AFModel Model
        {
            get
            {
                return m_model;
            }
        }

        /// <summary>
        /// Stays null when the model is null, has no elements, or the layout failed before the grid
        /// was created.
        /// </summary>
        public DisplayGrid DisplayGrid
        {
            get
            {
                return m_displayGrid;
            }
        }

        /// <summary>
        /// Keys are the model elements found to have sub-elements, and values are null.
        /// </summary>
        public HybridDictionary MasterParents
        {
            get
            {
                return m_masterParents;
            }
        }

        private AFModel m_model;
        private DisplayGrid m_displayGrid;

        private bool m_bGenerateSubElements;

        private bool m_bShowSubElementLabels;

        private bool m_bAddRoomForDefaultAttributes;

        /// <summary>
        /// 0 or 1. It is added as spacing after row advances and doubles the grid size estimate.
        /// </summary>
        private int m_attributeRowAdder;

        /// <summary>
        /// Output connection points without undirected links, placed in column 0.
        /// </summary>
        private ArrayList m_receiptPoints = new ArrayList();

        private ArrayList m_undirectedBoundaryPoints = new ArrayList(); // Elements with no inputs and with undirectional connections.

        /// <summary>
        /// Elements with outputs but no inputs, keyed by element with their Connections record.
        /// </summary>
        private HybridDictionary m_noInputElementPoints = new HybridDictionary();

        /// <summary>
        /// Elements with no directed connections; because this is a list, entries can repeat.
        /// </summary>
        private ArrayList m_noConnectionsElementPoints = new ArrayList();

        /// <summary>
        /// Elements that have inputs, keyed by element with their Connections record.
        /// </summary>
        private HybridDictionary m_otherElementPoints = new HybridDictionary();

        private ArrayList m_shipPoints = new ArrayList();    // Elements with no outputs

        /// <summary>
        /// One Connections record per element involved in a directed connection, carrying the
        /// output path count used for ranking.
        /// </summary>
        private HybridDictionary m_connectionPathsCount = new HybridDictionary();

        /// <summary>
        /// Visited sets for the three check-and-mark helpers; the stored values are placeholders.
        /// </summary>
        private HybridDictionary m_displayModelObjects = new HybridDictionary();

        private HybridDictionary m_connectedObjects = new HybridDictionary();
        private HybridDictionary m_undirectedObjects = new HybridDictionary();

        private HybridDictionary m_masterParents = new HybridDictionary();

        /// <summary>
        /// Visited set for one path-count pass, cleared at the start of each pass.
        /// </summary>
        private HybridDictionary m_alreadyBeenSeenPathElements = new HybridDictionary();

        private MyPerformance m_myPerf = new MyPerformance();

        private SubElementPosition m_eSubElementPosition = SubElementPosition.Bottom;
    }
}
