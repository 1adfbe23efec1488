/*
 * Creates one cell of every kind through the grid interface with the same fluent styling. It then
 * checks each cell's position, value and style, their order in Cells, and that value changes are
 * announced only when the value differs.
 */
using System.ComponentModel;
using Braritro.Shared.DiagnosticsGrid;

namespace Braritro.Shared.Tests;

public class DiagnosticsGridTests
{
    private static void Style<T>(IDiagnosticsGridCell<T> cell, T value)
    {
        cell.Value(value).Color(10, 20, 30).Bold().Size(20).Center().Format("F2");
    }

    private static void AssertStyled<T>(IDiagnosticsGridCell cell, int row, int col, T value)
    {
        // The cast to the generic cell class fails the test if a factory returns another cell
        // type.
        var c = Assert.IsAssignableFrom<DiagnosticsGridCell<T>>(cell);
        Assert.Equal((row, col), (c.Row, c.Column));
        Assert.Equal(value, c.Value);
        // Color is given three channels only, and the test expects full opacity, an alpha of 255.
        Assert.Equal((255, 10, 20, 30), (c.Foreground.A, c.Foreground.R, c.Foreground.G, c.Foreground.B));
        Assert.Equal(DiagnosticsGridFontWeight.Bold, c.FontWeight);
        Assert.Equal(20, c.FontSize);
        Assert.Equal(DiagnosticsGridHorizonalAlignment.Center, c.HorizontalAlignment);
        Assert.Equal("F2", c.Format);
    }

    [Fact]
    public void DiagnosticsGrid_CreatesConfiguredCellsInOrder()
    {
        IDiagnosticsGrid grid = new DiagnosticsGridModel();
        var date = new DateTime(2024, 5, 6);

        var s = grid.CreateString(0, 1, c => Style(c, "text"));
        var d = grid.CreateDouble(1, 2, c => Style<double?>(c, 1.5));
        var i = grid.CreateInt(2, 3, c => Style<int?>(c, 7));
        var e = grid.CreateEnum(3, 4, c => Style<Enum>(c, DayOfWeek.Friday));
        var t = grid.CreateDateTime(4, 5, c => Style<DateTime?>(c, date));

        AssertStyled(s, 0, 1, "text");
        AssertStyled<double?>(d, 1, 2, 1.5);
        AssertStyled<int?>(i, 2, 3, 7);
        AssertStyled<Enum>(e, 3, 4, DayOfWeek.Friday);
        AssertStyled<DateTime?>(t, 4, 5, date);
        Assert.Equal(new IDiagnosticsGridCell[] { s, d, i, e, t }, ((DiagnosticsGridModel)grid).Cells);

        var changed = new List<string?>();
        ((INotifyPropertyChanged)i).PropertyChanged += (_, a) => changed.Add(a.PropertyName);
        i.Value(8);
        // Setting the same value again raises nothing, while going from 8 to null raises a second
        // Value change.
        i.Value(8);
        i.Value(null);
        Assert.Equal(new[] { "Value", "Value" }, changed);
    }
}
