/*
 * Grid row for a double with a display Format and a Digits count derived from it; Value changes
 * raise notification and go to the source through SetterSetValue.
 */
namespace Braritro.Shared.PropertyGrid;

public class PropertyDouble : PropertyBase
{
    private int _Digits;
    private string _Format;
    private double _Value;

    public PropertyDouble(IPropertyGrid propertyGrid, string header, string format, double value = 0) : base(propertyGrid, header)
    {
        _Format = format;
        // Assigning the default 0 changes nothing, so construction makes no notification and no
        // write.
        Value = value;
        UpdateDigitsFromFormat(format);
    }

    /// <summary>
    /// Two rules run in order, and the second wins when it parses. "#.##" or "0.00" give Digits =
    /// length - 2 = 2, and parsing the rest then fails. "F5" gives 5, taken from the text after the
    /// first character.
    /// </summary>
    private void UpdateDigitsFromFormat(string format)
    {
        if (format.StartsWith("#.") || format.StartsWith("0."))
            Digits = format.Length - 2;
        try
        {
            Digits = int.Parse(format[1..]);
        }
        catch { }
    }
    /// <summary>
    /// Changes both the format and the digit count; Value is not touched.
    /// </summary>
    public void UpdateDisplayFormat(string format)
    {
        Format = format;
        UpdateDigitsFromFormat(format);
    }

    public int Digits
    {
        get => _Digits;
        set
        {
            if (_Digits != value)
            {
                _Digits = value;
                OnPropertyChanged(nameof(Digits));
            }
        }
    }

    public string Format
    {
        get => _Format;
        set
        {
            if (_Format != value)
            {
                _Format = value;
                OnPropertyChanged(nameof(Format));
            }
        }
    }

    public double Value
    {
        get => _Value;
        set
        {
            if (_Value != value)
            {
                _Value = value;
                OnPropertyChanged(nameof(Value));
                SetterSetValue(value);
            }
        }
    }
    protected override void UpdateValueFromSource()
    {
        var val = GetterGetValue();
        if (val != null)
        {
            Value = (double)val;
        }
    }
}
