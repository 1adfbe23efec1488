/*
 * Grid row that picks one string from a fixed list, each entry showing the string itself as its
 * name. The initial Value is the given string or, when none is given, the first entry. Value
 * changes raise notification and go to the source through SetterSetValue.
 */
using System.Collections.ObjectModel;

namespace Braritro.Shared.PropertyGrid;

public class PropertyEnumDescription : PropertyBase
{
    private string _Value;
    private ObservableCollection<PropertyEnumInfo> _Values = [];

    public PropertyEnumDescription(IPropertyGrid propertyGrid, string header, IReadOnlyList<string> values, string value = null) : base(propertyGrid, header)
    {
        foreach (var v in values.ToList())
        {
            PropertyEnumInfo info = new PropertyEnumInfo()
            {
                Value = v,
                Name = v.ToString()
            };
            Values.Add(info);
        }
        bool hasInit = false;
        if (value != null)
        {
            try
            {
                // The given value is taken as is, even when it is not one of the listed entries.
                Value = value;
                hasInit = true;
            }
            catch { }
        }
        if (!hasInit)
        {
            try
            {
                // With an empty list the index throws, the exception is swallowed, and Value stays
                // null.
                Value = Values[0].Value;
            }
            catch { }
        }
    }

    public ObservableCollection<PropertyEnumInfo> Values
    {
        get => _Values;
        set
        {
            if (_Values != value)
            {
                _Values = value;
                OnPropertyChanged(nameof(Values));
            }
        }
    }

    public string Value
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
        // A source value that is not a string sets Value to null.
        Value = GetterGetValue() as string;
    }

    public class PropertyEnumInfo
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
