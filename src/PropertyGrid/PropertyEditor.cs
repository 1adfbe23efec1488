/*
 * Grid row whose value is shown as text and edited through EditorCommand, which invokes
 * editorCommandStarter on propertyObject; UpdateValueFromSource refreshes the text through
 * editorValueGetter.
 */
namespace Braritro.Shared.PropertyGrid;

public class PropertyEditor : PropertyBase
{
    private string _Value;
    private Command _EditorCommand;

    public PropertyEditor(IPropertyGrid propertyGrid, string header, string value = "") : base(propertyGrid, header)
    {
        Value = value;
        _EditorCommand = new Command(DoEditorCommand, true);
    }

    public string Value
    {
        get => _Value;
        set
        {
            // Only raises change notification; unlike the other rows it does not call
            // SetterSetValue.
            if (_Value != value)
            {
                _Value = value;
                OnPropertyChanged(nameof(Value));
            }
        }
    }

    public Command EditorCommand
    {
        get => _EditorCommand;
        set
        {
            if (_EditorCommand != value)
            {
                _EditorCommand = value;
                OnPropertyChanged(nameof(EditorCommand));
            }
        }
    }

    protected void DoEditorCommand()
    {
        // Does nothing while editorCommandStarter is null.
        editorCommandStarter?.Invoke(propertyObject, []);
    }

    protected override void UpdateValueFromSource()
    {
        // A result that is not a string becomes null.
        if (editorValueGetter != null)
            Value = editorValueGetter.Invoke(propertyObject, []) as string;
    }
}
