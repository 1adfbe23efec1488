/*
 * Holds one typed grid value plus its display style (format string, font weight, font size,
 * foreground color, horizontal alignment), and raises PropertyChanged only when a property really
 * changes. The explicit interface methods form a fluent builder. Each one assigns through the
 * public property, so the notification still fires, and then returns the same cell so calls can be
 * chained. The sealed-type subclasses at the end fix T to string, nullable double, nullable int,
 * Enum or nullable DateTime. A new cell starts at font size 14 with the shared black foreground.
 * Weight and alignment start at their enums' default (zero) values.
 */
using System;
using System.Linq.Expressions;

namespace Braritro.Shared.DiagnosticsGrid
{
    public class DiagnosticsGridCell<T> : IDiagnosticsGridCell<T>, System.ComponentModel.INotifyPropertyChanged
    {

        int _Row;
        int _Column;
        string? _Format;
        T? _Value;
        DiagnosticsGridFontWeight _FontWeight;
        double _FontSize;
        DiagnosticsGridColor _Foreground;
        DiagnosticsGridHorizonalAlignment _HorizontalAlignment;
        /// <summary>
        /// Fields are assigned directly here, so constructing a cell never raises PropertyChanged.
        /// </summary>
        public DiagnosticsGridCell(int row, int column)
        {
            _Row = row;
            _Column = column;
            _FontSize = 14;
            _Foreground = DiagnosticsGridColor.Black;
        }

        public int Row
        {
            get => _Row;
            set 
            {
                if(_Row != value)
                {
                    _Row = value;
                    OnPropertyChanged();
                }
            }
        }

        public int Column
        {
            get => _Column;
            set
            {
                if (_Column != value)
                {
                    _Column = value;
                    OnPropertyChanged();
                }
            }
        }

        public string? Format
        {
            get => _Format;
            set
            {
                if (_Format != value)
                {
                    _Format = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The three branches compare without ever calling Equals on a null value. Setting null
        /// over null, or a value equal to the current one, raises nothing. For example, 3 over null
        /// notifies, and 3 over 3 does not.
        /// </summary>
        public T? Value
        {
            get => _Value;
            set 
            {
                if (value != null && _Value == null)
                {
                    _Value = value;
                    OnPropertyChanged();
                    return;
                }
                if (value == null && _Value != null)
                {
                    _Value = value;
                    OnPropertyChanged();
                    return;
                }
                // Equals is used because T is unconstrained, so == is not available. Boxed
                // nullable values and strings therefore compare by value here.
                if (value != null && _Value != null && !value.Equals(_Value))
                {
                    _Value = value;
                    OnPropertyChanged();
                }
            }
        }

        IDiagnosticsGridCell<T> IDiagnosticsGridCell<T>.Format(string format)
        {
            Format = format;
            return this;
        }

        IDiagnosticsGridCell<T> IDiagnosticsGridCell<T>.Value(T? value)
        {
            Value = value;
            return this;
        }

        IDiagnosticsGridCell<T> IDiagnosticsGridCell<T>.Bold()
        {
            FontWeight = DiagnosticsGridFontWeight.Bold;
            return this;
        }

        IDiagnosticsGridCell<T> IDiagnosticsGridCell<T>.Size(double size)
        {
            FontSize = size;
            return this;
        }

        IDiagnosticsGridCell<T> IDiagnosticsGridCell<T>.Color(DiagnosticsGridColor color)
        {
            Foreground = color;
            return this;
        }

        IDiagnosticsGridCell<T> IDiagnosticsGridCell<T>.Color(byte a, byte r, byte g, byte b)
        {
            Foreground = new DiagnosticsGridColor(a, r, g, b);
            return this;
        }

        IDiagnosticsGridCell<T> IDiagnosticsGridCell<T>.Color(byte r, byte g, byte b)
        {
            // The three-byte overload always makes an opaque color with alpha 255.
            Foreground = new DiagnosticsGridColor(255, r, g, b);
            return this;
        }

        IDiagnosticsGridCell<T> IDiagnosticsGridCell<T>.Center()
        {
            HorizontalAlignment = DiagnosticsGridHorizonalAlignment.Center;
            return this;
        }

        public DiagnosticsGridFontWeight FontWeight
        {
            get => _FontWeight;
            set 
            {
                if(_FontWeight != value)
                {
                    _FontWeight = value;
                    OnPropertyChanged();
                }
            }
        }

        public double FontSize
        {
            get => _FontSize;
            set 
            {
                if (_FontSize != value)
                {
                    _FontSize = value;
                    OnPropertyChanged();
                }
            }
        }

        public DiagnosticsGridColor Foreground
        {
            get => _Foreground;
            set 
            {
                // DiagnosticsGridColor has no equality operator, so this compares references. Each
                // Color(...) call creates a new instance and therefore always notifies, even when
                // the channels match.
                if(_Foreground != value)
                {
                    _Foreground = value;
                    OnPropertyChanged();
                }
            }
        }

        public DiagnosticsGridHorizonalAlignment HorizontalAlignment
        {
            get => _HorizontalAlignment;
            set
            {
                if (_HorizontalAlignment != value)
                {
                    _HorizontalAlignment = value;
                    OnPropertyChanged();
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The lambda body must be a plain member access such as () =&gt; Value. Any other body
        /// makes the cast throw InvalidCastException.
        /// </summary>
        protected virtual void OnPropertyChanged<TProperty>(
            Expression<Func<TProperty>> projection)
        {
            var memberExpression = (MemberExpression)projection.Body;
            OnPropertyChangedExplicit(memberExpression.Member.Name);
        }

        void OnPropertyChangedExplicit(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// These subclasses only fix T to pair each value type with its interface. Nullable value types
    /// let a cell show no value.
    /// </summary>
    public class DiagnosticsGridStringCell : DiagnosticsGridCell<string>, IDiagnosticsGridStringCell
    {
        public DiagnosticsGridStringCell(int row, int column) : base(row, column)
        {
        }
    }

    public class DiagnosticsGridDoubleCell : DiagnosticsGridCell<double?>, IDiagnosticsGridDoubleCell
    {
        public DiagnosticsGridDoubleCell(int row, int column) : base(row, column)
        {
        }
    }

    public class DiagnosticsGridIntCell : DiagnosticsGridCell<int?>, IDiagnosticsGridIntCell
    {
        public DiagnosticsGridIntCell(int row, int column) : base(row, column)
        {
        }
    }

    public class DiagnosticsGridEnumCell : DiagnosticsGridCell<Enum>, IDiagnosticsGridEnumCell
    {
        public DiagnosticsGridEnumCell(int row, int column) : base(row, column)
        {
        }
    }

    public class DiagnosticsGridDateTimeCell : DiagnosticsGridCell<DateTime?>, IDiagnosticsGridDateTimeCell
    {
        public DiagnosticsGridDateTimeCell(int row, int column) : base(row, column)
        {
        }
    }
}
