using System;

namespace OSIsoft.AFModeler 
{
	///<summary>
	///Custom 2 dimensional "Array" implemented to facilitate floorplanning.
 	/// The way this class is used is to allocate a fixed size grid whose
 	/// dimensions are the max number of rows needed and the max number of
 	/// columns in any row.  Then navigate to interesting (i.e non-empty) cells
 	/// using the first open row or column type logic
 	/// 
 	/// In the case of floorplanning some cells in each column will be the AFElement
 	/// symbol(s) and some cells will be the overview bar symbols
	///</summary>
    class DisplayGrid
	{
		const int kiRowDimension = 0;
		const int kiColumnDimension = 1;
		
		private Array m_grid = null;

		///<summary>
		///Class constructor, takes the max number of rows allowed, and maximum number of
		///columns allowed
		///
		///sets each cell in the grid to null as an initialization
		///</summary>
		public DisplayGrid(int rowCount, int columnCount)
		{
			if (0 < rowCount && 0 < columnCount)
			{
				m_grid = System.Array.CreateInstance(typeof(object),rowCount,columnCount);

				for (int i=0; i<rowCount; i++)
					for (int j=0; j<columnCount; j++)
						m_grid.SetValue(null, i, j);
			}
		}

        ///<summary>
        ///Behavior when attempting to do a SetValue into a cell that already contains a value
        ///
        ///AbsoluteReplace overwrites the value currently stored
        ///
        ///Up will find the first empty cell starting from the supplied row and column
        ///and moving upward
        ///
        ///Down will find the first empty cell starting from the supplied row and column
        ///and moving downward
        ///
        ///Left will find the first empty cell starting from the supplied row and column
        ///and moving left
        ///
        ///Right will find the first empty cell starting from the supplied row and column
        ///and moving right
        ///
        ///</summary>
        public enum SetValueFailoverFlag { AbsoluteReplace, Up, Down, Left, Right };

		///<summary>
		///set the value at the cell pointed to by row and column
		/// if the cell already contains a value other than null, use
		/// the setvalueflag parameter to determine what behavior should
		/// be used
		///</summary>
		public void SetValue(object inObj, int row, int column, SetValueFailoverFlag eFailoverFlag)
		{
			if (null == m_grid)
				return;

			if (ValidRow(row) && ValidColumn(column))
			{	
				object obj = m_grid.GetValue(row,column);

				if (null == obj)
				{	
					m_grid.SetValue(inObj,row,column);
					return;
				}
				else
				{ 	
					switch (eFailoverFlag)
					{
						case SetValueFailoverFlag.AbsoluteReplace:
							break;
						case SetValueFailoverFlag.Up:
							row = FirstOpenRowAbove(row, column);
							break;	
						case SetValueFailoverFlag.Down:
							row = FirstOpenRowBelow(row, column);
							break;	
						case SetValueFailoverFlag.Left:
							column = FirstOpenColumnToLeft(column, row);
							break;	
						case SetValueFailoverFlag.Right:
							column = FirstOpenColumnToRight(column, row);
							break;								
						default:
							break;
					}
						
					if (ValidRow(row) && ValidColumn(column))
						m_grid.SetValue(inObj,row,column);
				}
			}
		}

		///<summary>
		///returns the value at the cell pointed to by row and column
		///</summary>
		public object GetValue(int row, int column)
		{
			if (null == m_grid)
				return null;

			if (ValidRow(row) && ValidColumn(column))
				return m_grid.GetValue(row,column);
			else
				return null;
		}

		///<summary>
		///Max row allowed in this grid
		///</summary>
		public int RowUpperBound
		{
			get
			{
				if (null != m_grid)
					return m_grid.GetUpperBound(kiRowDimension);
				else
					return -1;
			}
		}

		///<summary>
		///Max column allowed in this grid
		///</summary>
		public int ColumnUpperBound
		{
			get
			{
				if (null != m_grid)
					return m_grid.GetUpperBound(kiColumnDimension);
				else
					return -1;
			}
		}

		///<summary>
		///number of rows in grid, including empty rows
		///</summary>
		public int RowCount
		{
			get
			{
				if (null != m_grid)
					return RowUpperBound +1;
				else
					return 0;
			}
		}

		///<summary>
		///number of columns in grid, including empty columns
		///</summary>
		public int ColumnCount
		{
			get
			{
				if (null != m_grid)
					return ColumnUpperBound + 1;
				else
					return 0;
			}
		}

		///<summary>
		///Given an arbitrary row number, determine if that row exists
		///within the m_grid dimensions, and return the row number if it does
		///exist, return max row number otherwise
		///</summary>
		public int NormalizeRow(int row)
		{
			if (row < 0)
				row = 0;
			else if (row > this.RowUpperBound)
				row = RowUpperBound;

			return row;				

		}

		///<summary>
		///Given an arbitrary column number, determine if that column exists
		///within the m_grid dimensions, and return the column number if it does
		///exist, return max column number otherwise
		///</summary>
		public int NormalizeColumn(int column)
		{
			if (column < 0)
				column = 0;
			else if (column > ColumnUpperBound)
				column = ColumnUpperBound;
			
			return column;
		}

		///<summary>
		///Return whether or not the row number supplied
		///falls within the m_grid dimensions
		///</summary>
		public bool ValidRow(int row)
		{
			if (null == m_grid)
				return false;

			return ((row >= 0) && (row < RowCount));
		}

		///<summary>
		///Return whether or not the column number supplied
		///falls within the m_grid dimensions
		///</summary>
		public bool ValidColumn(int column)
		{
			if (null == m_grid)
				return false;

			return ((column >= 0) && (column < ColumnCount));
		}

		///<summary>
		///return whether a cell at row, column is empty
		///</summary>
		public bool CellEmpty(int row, int column)
		{
			object obj = GetValue(row, column);

			return (null == obj);
		}

		///<summary>
		///Determine if a is empty, (or supplied before starting column)
		///if it is, returns true,
		///if it is not, returns false
		///</summary>
		public bool RowEmpty(int row, int startingColumn)
		{
			if (null != m_grid)
			{ 
				if (ValidRow(row) && ValidColumn(startingColumn))
				{	
					for (int i=startingColumn; i<ColumnCount; i++)
					{
						object obj = m_grid.GetValue(row,i);
						if (null != obj)
							return false;
					}
				}
			}		
			return true;		
		}

		///<summary>
		///Determine if a is empty, (or supplied before starting row)
		///if it is, returns true,
		///if it is not, returns false
		///</summary>
		public bool ColumnEmpty(int column, int startingRow)
		{
			if (null != m_grid)
			{ 
				if (ValidColumn(column) && ValidRow(startingRow))
				{	
					for (int i=startingRow; i<RowCount; i++)
					{
						object obj = m_grid.GetValue(i,column);
						if (null != obj)
							return false;
					}
				}
			}		
			return true;		
		}


		///<summary>
		///determine the highest row number in the
		/// supplied column that is non-null, return it plus 1			
		///</summary>
		public int LastOpenCell(int column)
		{
			if (null != m_grid)
			{ 
				if (column < 0)
					column = 0;

				for(int i=RowUpperBound; i>=0; i--)
				{
					if (!CellEmpty(i, column)) return Math.Min(i+1,RowUpperBound);
				}

				return 0;
			}		
			
			return -1;
		}

		///<summary>
		///determine lowest row below row passed in (starting point)
		/// that is empty in column
		///</summary>
		public int FirstOpenRowBelow(int startingRow, int startingColumn)
		{
			if (null != m_grid)
			{
				startingColumn = NormalizeColumn(startingColumn);
				startingRow = NormalizeRow(startingRow);
				
				for(int i=startingRow; i<RowCount; i++)
				{
					if (CellEmpty(i, startingColumn)) 
						return i;
				}
			}
			
			return -1;
		}

		///<summary>
		///determine highest row above row passed in (starting point)
		/// that is empty in column
		///</summary>
		public int FirstOpenRowAbove(int startingRow, int startingColumn)
		{
			if (null != m_grid)
			{
				startingColumn = NormalizeColumn(startingColumn);
				startingRow = NormalizeRow(startingRow);
				
				for(int i=startingRow; i>=0; i--)
				{
					if (CellEmpty(i, startingColumn)) 
						return i;
				}
			}
			return -1;
		}

		///<summary>
		///determine the first open row greater than or eqauls to the 
		/// startingRow number that is empty (all columns)
		///</summary>
		public int FirstOpenRow(int startingRow, int startingColumn)
		{
			if (null != m_grid)
			{
				if (startingRow < 0)
					startingRow = 0;
				if (startingColumn < 0)
					startingColumn = 0;
				
				for (int i=startingRow; i<RowCount; i++)
				{
					if (RowEmpty(i, startingColumn))	
						return i;
				}
			}
			
			return -1;				// must return a -1, else caller wouldn't know
									// if no empty row found shouldn't add the new row
		}

		///<summary>
		///determine lowest column right of row passed in (starting point)
		/// that is empty in row
		///</summary>
		public int FirstOpenColumnToRight(int startingColumn, int startingRow)
		{
			if (null != m_grid)
			{
				startingColumn = NormalizeColumn(startingColumn);
				startingRow	   = NormalizeRow(startingRow);		

				for(int i=startingColumn; i<ColumnCount; i++)
				{
					if (CellEmpty(startingRow, i)) 
						return i;
				}
			}
			return -1;
		}

		///<summary>
		///determine highest column left of row passed in (starting point)
		/// that is empty in row
		///</summary>
		public int FirstOpenColumnToLeft(int startingColumn, int startingRow)
		{
			if (null != m_grid)
			{
				startingColumn = NormalizeColumn(startingColumn);
				startingRow = NormalizeRow(startingRow);
				
				for(int i=startingColumn; i>=0; i--)
				{
					if (CellEmpty(startingRow, i)) 
						return i;
				}
			}
			return -1;
		}

		///<summary>
		///determine the first open column greater than or equals to the 
		/// startingColumn number that is empty (slots vertically bellow fixed m_gridHeight)
		///</summary>
		public int FirstOpenColumn(int startingColumn, int startingRow)
		{
			if (null != m_grid)
			{
				if (startingColumn < 0)
					startingColumn = 0;
				if (startingRow < 0)
					startingRow = 0;
				
				for (int i=startingColumn; i<ColumnCount; i++)
				{
					if (ColumnEmpty(i, startingRow))	
						return i;
				}

				return 0;
			}
			
			return -1;
		}

		///<summary>
		///determine the highest column number that is not an open column
		///</summary>
		public int LastNonopenColumn(int startingRow)
		{
			if (null != m_grid)
			{
				if (startingRow < 0)
					startingRow = 0;
				
				for (int i=ColumnUpperBound; i>=0; i--)
				{
					if (!ColumnEmpty(i, startingRow))	
						return i;
				}
			}

			return -1;
		}

		///<summary>
		///determine the row number that has contains a symbol
		///</summary>
        public int LastRow()
        {
            int iLastValidRowIndex = RowUpperBound;

            for (int i = RowUpperBound; i >= 0; --i)
            {
                if (!RowEmpty(i, 0))
                {
                    iLastValidRowIndex = i;
                    break;
                }
            }

            return iLastValidRowIndex;
        }

		///<summary>
		///determine the column number that has contains a symbol
		///</summary>
        public int LastColumn()
        {
            int iLastValidColIndex = ColumnUpperBound;

            for (int i = ColumnUpperBound; i >= 0; --i)
            {
                if (!ColumnEmpty(i, 0))
                {
                    iLastValidColIndex = i;
                    break;
                }
            }

            return iLastValidColIndex;
        }

		///<summary>
		///determine the row below the last symbol in the column
		///</summary>
        public int LastOpenCellInColumn(int column)
        {
            if (null == this.m_grid)
                return -1;

            if (!ValidColumn(column))
                return -1;

            int iLastOpenRow = 0;

            for (int i = RowUpperBound; i >= 0; --i)
            {
                object obj = m_grid.GetValue(i, column);

                if (null != obj)
                {
                    iLastOpenRow = i + 1;

                    if (iLastOpenRow <= RowUpperBound)
                        break;
                    else
                    {
                        iLastOpenRow = -1;  // grid is not large enough to accomodate symbol
                        break;
                    }
                }
            }

            return iLastOpenRow;
        }
	}
}
