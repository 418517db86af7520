/*
 * Draws a rounded, translucent highlight over one DataGrid cell, chosen by row item and column, as
 * an adorner over the grid. SetMatch stores the target and Clear drops it, and both request a
 * redraw. OnRender finds the row container, then its cell presenter, then the cell, and draws
 * nothing when any of these is missing or hidden. The cell's bounds are mapped into grid
 * coordinates and clipped to the grid's area before drawing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace MileTo.Wpf.Controls
{
    internal sealed class SearchMatchAdorner : Adorner
    {
        private static readonly Pen OutlinePen;
        private static readonly Brush HighlightFill;

        /// <summary>
        /// The pen and brush are shared by all instances and frozen, which makes them immutable and
        /// usable from any thread.
        /// </summary>
        static SearchMatchAdorner()
        {
            OutlinePen = new Pen(new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)), 2.5) { DashStyle = DashStyles.Solid };
            HighlightFill = new SolidColorBrush(Color.FromArgb(0x2D, 0xF5, 0x9E, 0x0B));
            OutlinePen.Freeze();
            HighlightFill.Freeze();
        }

        private readonly DataGrid _grid;
        private object? _targetItem;
        private DataGridColumn? _targetColumn;

        public SearchMatchAdorner(DataGrid grid) : base(grid)
        {
            _grid = grid;
            // Turning off hit testing lets mouse input pass through the highlight to the grid
            // underneath.
            IsHitTestVisible = false;
        }

        public void SetMatch(object? item, DataGridColumn? column)
        {
            _targetItem = item;
            _targetColumn = column;
            InvalidateVisual();
        }

        public void Clear()
        {
            _targetItem = null;
            _targetColumn = null;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            if (_targetItem == null || _targetColumn == null)
                return;

            // There is no container when the row is not generated, for example when it is
            // virtualized off screen, and then nothing is drawn.
            var row = _grid.ItemContainerGenerator.ContainerFromItem(_targetItem) as DataGridRow;
            if (row == null) return;

            int colIdx = _grid.Columns.IndexOf(_targetColumn);
            if (colIdx < 0) return;

            var presenter = FindVisualChild<DataGridCellsPresenter>(row);
            if (presenter == null) return;

            // The column's position in Columns is used as the cell index inside the row's
            // presenter.
            var cell = presenter.ItemContainerGenerator.ContainerFromIndex(colIdx) as DataGridCell;
            if (cell == null || !cell.IsVisible) return;

            try
            {
                // Clipping to the grid keeps a partly scrolled-out cell inside the grid's area. If
                // there is no overlap, Intersect yields Rect.Empty, whose width is not positive,
                // so drawing is skipped. An exception from the transform only skips this pass.
                Rect cellRect = cell.TransformToAncestor(_grid)
                    .TransformBounds(new Rect(0, 0, cell.ActualWidth, cell.ActualHeight));
                    
                Rect gridRect = new Rect(0, 0, _grid.ActualWidth, _grid.ActualHeight);
                cellRect.Intersect(gridRect);

                if (cellRect.Width > 0 && cellRect.Height > 0)
                {
                    dc.DrawRoundedRectangle(HighlightFill, OutlinePen, cellRect, 3, 3);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Depth-first search in child order that returns the first match, or null if there is
        /// none.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child is T typed) return typed;
                T? descendent = FindVisualChild<T>(child);
                if (descendent != null) return descendent;
            }
            return null;
        }
    }
}
