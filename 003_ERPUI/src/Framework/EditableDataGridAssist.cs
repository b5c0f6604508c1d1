using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ERP.UI.Framework
{
    /// <summary>
    /// When EnableEditOnFocus is true on a DataGrid, whichever editable cell becomes current enters
    /// edit mode straight away, and read-only columns are skipped.
    /// </summary>
    public class EditableDataGridAssist
    { 
        public static readonly DependencyProperty EnableEditOnFocusProperty =
        DependencyProperty.RegisterAttached("EnableEditOnFocus", typeof(bool), typeof(EditableDataGridAssist), new PropertyMetadata(false, EnableEditOnFocusPropertyChangedCallback));


        public static void SetEnableEditOnFocus(DependencyObject element, bool value)
        {
            element.SetValue(EnableEditOnFocusProperty, value);
        }

        public static bool GetEnableEditOnFocus(DependencyObject element)
        {
            return (bool)element.GetValue(EnableEditOnFocusProperty);
        }
        /// <summary>
        /// Holds the cell last put into edit mode in each grid, so that cell can leave edit mode
        /// when the current cell moves.
        /// </summary>
        private static Dictionary<DataGrid, DataGridCell> lastEditingItems = new Dictionary<DataGrid, DataGridCell>();
        // handle the property changed event for EnableEditOnFocus.
        // if EnableEditOnFocus == true then subscribe to the current cell changed event on the DataGrid
        // else unsubscribe
        private static void EnableEditOnFocusPropertyChangedCallback(
            DependencyObject dependencyObject,
            DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // On any element other than a DataGrid the property has no effect.
            var dataGrid = dependencyObject as DataGrid;
            if (dataGrid == null)
            {
                return;
            }

            if ((bool)dependencyPropertyChangedEventArgs.NewValue == true)
            {
                // The handlers are static and are attached only here, and this callback runs only
                // when the value actually changes.
                dataGrid.CurrentCellChanged += DataGrid_CurrentCellChanged;
                dataGrid.Loaded += DataGrid_Loaded;
                dataGrid.KeyUp += DataGrid_KeyUp;
            }
            else
            {
                dataGrid.CurrentCellChanged -= DataGrid_CurrentCellChanged;
                dataGrid.Loaded -= DataGrid_Loaded; dataGrid.KeyUp -= DataGrid_KeyUp;
            }
        }

        private static void DataGrid_KeyUp(object sender, KeyEventArgs e)
        {
            var currentGrid = sender as DataGrid;
            if (currentGrid != null)
            {
                // Editing restarts on Enter only on the last row. The grid handles Enter on other
                // rows itself.
                if (e.Key == Key.Return && currentGrid.SelectedIndex == currentGrid.Items.Count - 1) //if Enter Key on Last Row
                {
                    var cell = GetCell(currentGrid.CurrentCell);//Get Cell
                    if (cell != null && !cell.IsEditing)
                    {
                        currentGrid.BeginEdit(); //Put row in Edit Mode
                    }
                }
            }
        }

        private static void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid != null)
            {
                // The last row is selected on load only when the grid already has focus, is
                // enabled and is editable.
                if (dataGrid.IsFocused && dataGrid.IsEnabled && !dataGrid.IsReadOnly)
                {

                    dataGrid.SelectedIndex = dataGrid.Items.Count - 1;
                    // SelectedCells is empty when there are no items, because SelectedIndex then
                    // becomes -1.
                    if (dataGrid.SelectedCells.Count > 0) //new line focus eklendi..
                    dataGrid.CurrentCell = dataGrid.SelectedCells[0]; 

                }
            }
        }

        /// <summary>
        /// Method to get data grid cell
        /// </summary>
        /// <param name="info"> current cell info</param>
        private static DataGridCell GetCell(DataGridCellInfo info)
        {
            if(info.Column != null && info.Item != null)
            {
                // GetCellContent returns null when the row has no generated container, and then no
                // cell is returned. Otherwise the content's Parent is the cell.
                var rowContainer = info.Column.GetCellContent(info.Item);

                if (rowContainer != null)
                    return (DataGridCell)rowContainer.Parent;
            }
            return null;
        }

        private static void updateCurrentCell(DataGrid dataGrid,DataGridCellInfo info)
        {
            dataGrid.CurrentCell = info;
            dataGrid.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            dataGrid.ScrollIntoView(dataGrid.CurrentCell);
            dataGrid.BeginEdit();
        }
        private static void DataGrid_CurrentCellChanged(object sender, EventArgs e)
        {
           

                var dataGrid = (DataGrid)sender;
                if (dataGrid != null)
                {
                    DataGridCell current = null;
                    if (dataGrid.CurrentCell != null && dataGrid.CurrentCell.Column != null)
                    {
                        lock (lastEditingItems)
                        {
                            // Editing ends on the cell this grid edited before, so only one cell
                            // per grid is in edit mode.
                            if (lastEditingItems.TryGetValue(dataGrid, out current))
                            {
                                if (current != null)
                                    if (current.IsEditing)
                                        current.IsEditing = false;
                            }
                        }
                  
                    if (!dataGrid.CurrentCell.Column.IsReadOnly)
                    {
                        // tıklanan hücreye focuslanması için
                        var cell = GetCell(dataGrid.CurrentCell);//Get Cell
                        if (cell != null)
                            cell.Focus();
                        dataGrid.BeginEdit();
                        
                        lock (lastEditingItems)
                        {
                            lastEditingItems[dataGrid] = cell;
                        }
                    }
                    else
                    {
                        // The search runs right from the current column in this row, then from
                        // column 0 in the rows after it. Setting CurrentCell raises this handler
                        // again, which edits that cell. If no cell is editable, nothing changes.
                        var rowIndex = dataGrid.SelectedIndex;
                            var columnIndex = dataGrid.CurrentCell.Column.DisplayIndex;
                        while (dataGrid.Items.Count > rowIndex)
                        {
                            dataGrid.SelectedIndex = rowIndex;

                            if (dataGrid.SelectedCells!=null)
                            {
                                // SelectedCells is indexed by DisplayIndex here, so this relies on
                                // the whole row being selected with its cells in display order.
                                for (int i = columnIndex; i < dataGrid.SelectedCells.Count; i++)
                                {
                                    var cell = dataGrid.SelectedCells[i];
                                    if (!cell.Column.IsReadOnly)
                                    {
                                        dataGrid.CurrentCell = dataGrid.SelectedCells[i];
                                        return;
                                    }
                                }
                            }
                            rowIndex = rowIndex + 1;
                            columnIndex = 0;
                        }
                    }
               }
            }
        }
    }
}
