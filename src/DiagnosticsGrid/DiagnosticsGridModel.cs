/*
 * Builds a list of typed diagnostic cells. Each public factory makes a cell of one kind at a row
 * and column and passes it to one shared generic step. That step lets the caller configure the
 * cell and then appends it to the observable Cells list, so Cells keeps creation order.
 */
using System;
using System.Collections.ObjectModel;

namespace Braritro.Shared.DiagnosticsGrid
{
    public class DiagnosticsGridModel : IDiagnosticsGrid
    {
        public ObservableCollection<IDiagnosticsGridCell> Cells { get; } = new ObservableCollection<IDiagnosticsGridCell>();

        public IDiagnosticsGridStringCell CreateString(int row, int col, Action<IDiagnosticsGridStringCell>? optionsBuilder = null)
        {
            return Create(new DiagnosticsGridStringCell(row, col), optionsBuilder);
        }

        public IDiagnosticsGridDoubleCell CreateDouble(int row, int col, Action<IDiagnosticsGridDoubleCell>? optionsBuilder = null)
        {
            return Create(new DiagnosticsGridDoubleCell(row, col), optionsBuilder);
        }

        public IDiagnosticsGridIntCell CreateInt(int row, int col, Action<IDiagnosticsGridIntCell>? optionsBuilder = null)
        {
            return Create(new DiagnosticsGridIntCell(row, col), optionsBuilder);
        }

        public IDiagnosticsGridEnumCell CreateEnum(int row, int col, Action<IDiagnosticsGridEnumCell>? optionsBuilder = null)
        {
            return Create(new DiagnosticsGridEnumCell(row, col), optionsBuilder);
        }

        public IDiagnosticsGridDateTimeCell CreateDateTime(int row, int col, Action<IDiagnosticsGridDateTimeCell>? optionsBuilder = null)
        {
            return Create(new DiagnosticsGridDateTimeCell(row, col), optionsBuilder);
        }

        /// <summary>
        /// The builder runs before the cell is added, so anything watching Cells sees it already
        /// configured, and a null builder leaves the cell's defaults. Returning the same instance
        /// lets callers keep styling it later.
        /// </summary>
        private TCell Create<TCell>(TCell cell, Action<TCell>? optionsBuilder) where TCell : IDiagnosticsGridCell
        {
            optionsBuilder?.Invoke(cell);
            Cells.Add(cell);
            return cell;
        }
    }
}
