/*
 * Contract for a grid of typed diagnostic cells. The grid creates a cell at a row and column for a
 * given value type, and an optional builder callback receives the new cell to configure it. Every
 * cell setter returns the cell, so calls can be chained.
 */
using System;
namespace Braritro.Shared.DiagnosticsGrid;
public enum DiagnosticsGridHorizonalAlignment
{
  Left,
  Center,
}

public enum DiagnosticsGridFontWeight
{
  Normal,
  Bold,
}

public interface IDiagnosticsGridCell
{
  public int Row { get; }
  public int Column { get; }
}
public interface IDiagnosticsGridCell<T> : IDiagnosticsGridCell
{
  public IDiagnosticsGridCell<T> Value(T value);
  public IDiagnosticsGridCell<T> Color(DiagnosticsGridColor color);
  /// <summary>
  /// Colour from alpha, red, green and blue bytes.
  /// </summary>
  public IDiagnosticsGridCell<T> Color(byte a, byte r, byte g, byte b);
  /// <summary>
  /// Differs from the four-byte overload only by leaving out the alpha byte.
  /// </summary>
  public IDiagnosticsGridCell<T> Color(byte r, byte g, byte b);
  public IDiagnosticsGridCell<T> Size(double size);
  public IDiagnosticsGridCell<T> Bold();
  public IDiagnosticsGridCell<T> Center();
  public IDiagnosticsGridCell<T> Format(string format);
}

public interface IDiagnosticsGridStringCell : IDiagnosticsGridCell<string> { }
/// <summary>
/// Nullable value types let numeric and date cells hold no value.
/// </summary>
public interface IDiagnosticsGridDoubleCell : IDiagnosticsGridCell<double?> { }
public interface IDiagnosticsGridIntCell : IDiagnosticsGridCell<int?> { }
/// <summary>
/// Typed as System.Enum, so one cell kind accepts any enum value.
/// </summary>
public interface IDiagnosticsGridEnumCell : IDiagnosticsGridCell<Enum> { }
public interface IDiagnosticsGridDateTimeCell : IDiagnosticsGridCell<DateTime?> { }

public interface IDiagnosticsGrid
{
  /// <summary>
  /// The builder, when given, configures the created cell.
  /// </summary>
  public IDiagnosticsGridStringCell CreateString(int row, int col, Action<IDiagnosticsGridStringCell>? optionsBuilder = null);
  public IDiagnosticsGridDoubleCell CreateDouble(int row, int col, Action<IDiagnosticsGridDoubleCell>? optionsBuilder = null);
  public IDiagnosticsGridIntCell CreateInt(int row, int col, Action<IDiagnosticsGridIntCell>? optionsBuilder = null);
  public IDiagnosticsGridEnumCell CreateEnum(int row, int col, Action<IDiagnosticsGridEnumCell>? optionsBuilder = null);
  public IDiagnosticsGridDateTimeCell CreateDateTime(int row, int col, Action<IDiagnosticsGridDateTimeCell>? optionsBuilder = null);
}
