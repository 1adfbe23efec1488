/*
 * Tests how property-grid rows are built from an object or from a setting description, covering
 * which members become rows, their order and how headers are localized. It also tests how rows
 * write edits back and follow the object's change events, and how visibility methods, enabled
 * methods and a grid-wide ForceDisabled apply. The last tests change a nested display format and
 * carry description values back onto a new object.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Braritro.Shared.Collections;
using Braritro.Shared.Serialization;
using Braritro.Shared.PropertyGrid;

namespace Braritro.Shared.Tests;

/// <summary>
/// Stands in for the grid, recording each object handed over for interactivity tracking and letting
/// a test force all rows disabled.
/// </summary>
public class FakePropertyGrid : IPropertyGrid
{
    public bool ForceDisabled { get; set; }
    public List<INotifyPropertyChanged> Handlers { get; } = new();
    public void AddInteractivityHandler(INotifyPropertyChanged npc) => Handlers.Add(npc);
}

public class PropertyGridTests
{
    /// <summary>
    /// An empty prefix and an identity function leave every name as it is.
    /// </summary>
    private static readonly PropertyGridLocalizationHelper NoLocalization = new("", s => s);

    public class EditorTarget
    {
        public int Runs;
        [Editor("picker", "none")] public string Path { get; set; } = "";
        /// <summary>
        /// The test expects the editor row for Path to show this method's result, and its command
        /// to run PathEditorCommand.
        /// </summary>
        public string PathEditorValue() => "chosen.txt";
        public void PathEditorCommand() => Runs++;
    }

    [Fact]
    public void PropertyEditor_ShowsEditorValueAndRunsEditorCommand()
    {
        var target = new EditorTarget();
        var rows = PropertyGridHelper.FromObject(new FakePropertyGrid(), NoLocalization, target);

        var editor = Assert.IsType<PropertyEditor>(Assert.Single(rows));
        Assert.Equal("chosen.txt", editor.Value);
        Assert.True(editor.EditorCommand.CanExecute(null));
        editor.EditorCommand.Execute(null);
        Assert.Equal(1, target.Runs);
    }

    [Fact]
    public void PropertyGroup_RaisesHasChildrenWhenChildAdded()
    {
        var group = new PropertyGroup(new FakePropertyGrid(), "g");
        group.Attach(typeof(EditorTarget).GetProperty(nameof(EditorTarget.Path))!, 0, new EditorTarget());
        var changed = new List<string?>();
        group.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        group.Children.Add(new PropertyString(new FakePropertyGrid(), "s"));

        // Adding a child flips HasChildren, and the group must announce that change.
        Assert.Contains("HasChildren", changed);
        Assert.True(group.HasChildren);
    }

    public enum Mode
    {
        /// <summary>
        /// The loc_ prefix sends this name through the localizer, so it shows as L:Slow.
        /// </summary>
        [Display(Name = "loc_Slow")] Slow,
        Fast,
    }

    public class Part : Bindable
    {
        private double ratio = 0.5;
        public string Title { get; set; } = "";
        public double Ratio { get => ratio; set { ratio = value; OnPropertyChanged(); } }
        public Target? Owner { get; set; }
    }

    public class Target : Bindable
    {
        private int count = 3;
        public bool Flag { get; set; } = true;
        [Display(Name = "loc_Count", Order = 1)] public int Count { get => count; set { count = value; OnPropertyChanged(); } }
        [Display(Order = 2)] [DisplayFormat(DataFormatString = "F2")] public double Ratio { get; set; } = 1.5;
        [Display(Name = "Plain")] public string Text { get; set; } = "t";
        public DateTime Day { get; set; } = new DateTime(2024, 1, 2);
        public TimeSpan Time { get; set; } = new TimeSpan(1, 2, 3);
        public Mode Mode { get; set; } = Mode.Fast;
        [Browsable(false)] public int Hidden { get; set; }
        public int ReadOnly => 1;
        [Display(Order = 3)] public Part Inner { get; set; } = new Part();
        /// <summary>
        /// The format string names the Title member, which is used as each element's header, and
        /// the element with an empty Title gets no row.
        /// </summary>
        [Display(Order = 4)] [DisplayFormat(DataFormatString = "Title")] public List<Part> Parts { get; set; } = new() { new Part { Title = "loc_First" }, new Part { Title = "" } };
        public Dictionary<string, int> Map { get; set; } = new() { ["a"] = 1 };

        public void Raise(string name) => OnPropertyChanged(name);

        /// <summary>
        /// These methods are named after Flag and Text, and they decide Flag's visibility and
        /// Text's enabled state when interactivity is checked.
        /// </summary>
        public bool FlagVisibility() => Count > 0;
        public bool TextEnabled() => Count > 5;
    }

    /// <summary>
    /// Names that start with loc_ lose the prefix and pass through the function, so loc_Count shows
    /// as L:Count, while other names stay as they are.
    /// </summary>
    private static readonly PropertyGridLocalizationHelper Localizer = new("loc_", s => "L:" + s);

    private static T Row<T>(TreeCollection<PropertyBase> rows, string name) where T : PropertyBase =>
        Assert.IsType<T>(rows.Single(r => r.PropertyName == name));

    [Fact]
    public void FromObject_BuildsLocalizedOrderedRowsForEachKind()
    {
        var grid = new FakePropertyGrid();
        var target = new Target();
        target.Inner.Owner = target;
        var rows = PropertyGridHelper.FromObject(grid, Localizer, target);

        // Members without an Order come first in declaration order, followed by Count, Ratio,
        // Inner and Parts by Order 1 to 4. Hidden, the getter-only ReadOnly and the Map dictionary
        // get no rows.
        Assert.Equal(new[] { "Flag", "Text", "Day", "Time", "Mode", "Count", "Ratio", "Inner", "Parts" }, rows.Select(r => r.PropertyName));
        Assert.Equal(new[] { "Flag", "Plain", "Day", "Time", "Mode", "L:Count", "Ratio", "Inner", "Parts" }, rows.Select(r => r.Header));
        Assert.True(Row<PropertyBool>(rows, "Flag").Value);
        Assert.Equal(3, Row<PropertyInt>(rows, "Count").Value);
        // Digits comes from the format, so F2 gives 2.
        Assert.Equal((1.5, "F2", 2), (Row<PropertyDouble>(rows, "Ratio").Value, Row<PropertyDouble>(rows, "Ratio").Format, Row<PropertyDouble>(rows, "Ratio").Digits));
        Assert.Equal("t", Row<PropertyString>(rows, "Text").Value);
        Assert.Equal(new DateTime(2024, 1, 2), Row<PropertyDate>(rows, "Day").Value);
        // A TimeSpan row shows its time on the minimum date.
        Assert.Equal(new DateTime(1, 1, 1, 1, 2, 3), Row<PropertyTime>(rows, "Time").ValueAsDateTime);
        var mode = Row<PropertyEnum>(rows, "Mode");
        Assert.Equal(Mode.Fast, mode.Value);
        Assert.Equal(new[] { "L:Slow", "Fast" }, mode.Values.Select(v => v.Name));

        var inner = Row<PropertyGroup>(rows, "Inner");
        Assert.True(inner.IsGroup);
        // Inner's Owner member gets no row, even though here it points back to target.
        Assert.Equal(new[] { "Title", "Ratio" }, inner.Children.Select(r => r.PropertyName));
        var parts = Row<PropertyGroup>(rows, "Parts");
        var first = Assert.Single(parts.Children);
        Assert.Equal("L:First", first.Header);
        Assert.Equal(new[] { "Title", "Ratio" }, first.Children.Select(r => r.PropertyName));
        Assert.Contains(target, grid.Handlers);
        // Both Bindable objects, the target and its nested part, are handed to the grid.
        Assert.Contains(target.Inner, grid.Handlers);
    }

    [Fact]
    public void FromObject_RowsWriteBackAndFollowTheObject()
    {
        var target = new Target();
        var rows = PropertyGridHelper.FromObject(new FakePropertyGrid(), Localizer, target);

        Row<PropertyBool>(rows, "Flag").Value = false;
        Row<PropertyString>(rows, "Text").Value = "new";
        Row<PropertyTime>(rows, "Time").ValueAsDateTime = new DateTime(1, 1, 1, 4, 5, 6);
        Row<PropertyEnum>(rows, "Mode").Value = Mode.Slow;
        Assert.Equal((false, "new", new TimeSpan(4, 5, 6), Mode.Slow), (target.Flag, target.Text, target.Time, target.Mode));

        var time = Row<PropertyTime>(rows, "Time");
        // When set directly, Value keeps days and milliseconds, and the target gets the same span.
        time.Value = new TimeSpan(1, 4, 5, 6, 500);
        Assert.Equal((new TimeSpan(1, 4, 5, 6, 500), new TimeSpan(1, 4, 5, 6, 500)), (time.Value, target.Time));
        var modeChanges = 0;
        Row<PropertyEnum>(rows, "Mode").PropertyChanged += (_, _) => modeChanges++;
        target.Raise(nameof(Target.Mode));
        // A change event that carries no new value is expected to leave the enum row silent.
        Assert.Equal(0, modeChanges);

        target.Count = 8;
        Assert.Equal(8, Row<PropertyInt>(rows, "Count").Value);

        PropertyGridHelper.Detach(rows);
        target.Count = 9;
        // After Detach the row no longer follows the object, so it keeps 8.
        Assert.Equal(8, Row<PropertyInt>(rows, "Count").Value);
    }

    [Fact]
    public void CheckInteractivity_AppliesVisibilityEnabledAndForceDisabled()
    {
        var grid = new FakePropertyGrid();
        var target = new Target { Count = 0 };
        var rows = PropertyGridHelper.FromObject(grid, Localizer, target);

        PropertyGridHelper.CheckInteractivity(rows);
        // With Count at 0, FlagVisibility and TextEnabled both return false.
        Assert.False(Row<PropertyBool>(rows, "Flag").IsVisible);
        Assert.False(Row<PropertyString>(rows, "Text").IsEnabled);
        Assert.True(Row<PropertyInt>(rows, "Count").IsEnabled);

        target.Count = 6;
        grid.ForceDisabled = true;
        PropertyGridHelper.CheckInteractivity(rows);
        Assert.True(Row<PropertyBool>(rows, "Flag").IsVisible);
        Assert.False(Row<PropertyString>(rows, "Text").IsEnabled);
        // With Count at 6 both methods return true, but ForceDisabled turns off every value row,
        // nested ones included, while the Inner group row itself stays enabled.
        Assert.False(Row<PropertyInt>(rows, "Count").IsEnabled);
        Assert.False(Row<PropertyGroup>(rows, "Inner").Children[1].IsEnabled);
        Assert.True(Row<PropertyGroup>(rows, "Inner").IsEnabled);

        grid.ForceDisabled = false;
        PropertyGridHelper.CheckInteractivity(rows);
        // Clearing ForceDisabled lets TextEnabled decide again, and 6 is above 5.
        Assert.True(Row<PropertyString>(rows, "Text").IsEnabled);
    }

    [Fact]
    public void UpdateDisplayFormat_ChangesANestedDoubleRow()
    {
        var rows = PropertyGridHelper.FromObject(new FakePropertyGrid(), Localizer, new Target());

        // The dotted path reaches Ratio inside Inner, and 0.000 has three decimals, so Digits
        // becomes 3.
        PropertyGridHelper.UpdateDisplayFormat(rows, "Inner.Ratio", "0.000");
        PropertyGridHelper.UpdateDisplayFormat(rows, "Ratio", "F4");

        var inner = Assert.IsType<PropertyDouble>(Row<PropertyGroup>(rows, "Inner").Children[1]);
        Assert.Equal(("0.000", 3), (inner.Format, inner.Digits));
        // F4 gives 4 digits on the top-level Ratio row.
        Assert.Equal(4, Row<PropertyDouble>(rows, "Ratio").Digits);
    }

    public class Stored
    {
        [Display(Order = 2)] public int Count { get; set; } = 3;
        [Display(Order = 1)] [DisplayFormat(DataFormatString = "F3")] public double Ratio { get; set; } = 0.25;
        public bool Flag { get; set; }
        public string Text { get; set; } = "t";
        public DateTime Day { get; set; } = new DateTime(2024, 1, 2);
        public TimeSpan Time { get; set; } = new TimeSpan(1, 2, 3);
        public Mode Mode { get; set; } = Mode.Fast;
        public Part Inner { get; set; } = new Part();
        [Browsable(false)] public int Hidden { get; set; }
    }

    [Fact]
    public void FromObject_OnSettingDescriptionBindsRowsToItsValues()
    {
        var description = PropertyGridObjectSettingDescription.Create(new Stored());
        var rows = PropertyGridHelper.FromObject(new FakePropertyGrid(), Localizer, description);

        // Unordered members keep declaration order, followed by Ratio with Order 1 and Count with
        // Order 2, and Hidden is left out.
        Assert.Equal(new[] { "Flag", "Text", "Day", "Time", "Mode", "Inner", "Ratio", "Count" }, rows.Select(r => r.Header));
        Assert.Equal(3, Assert.IsType<PropertyInt>(rows[7]).Value);
        Assert.Equal("F3", Assert.IsType<PropertyDouble>(rows[6]).Format);
        // When built from a description, the enum row holds member names as strings rather than
        // enum values.
        var mode = Assert.IsType<PropertyEnumDescription>(rows[4]);
        Assert.Equal("Fast", mode.Value);
        Assert.Equal(new[] { "Slow", "Fast" }, mode.Values.Select(v => v.Value));
        Assert.Equal(new[] { "Title", "Ratio" }, Assert.IsType<PropertyGroup>(rows[5]).Children.Select(r => r.Header));

        ((PropertyInt)rows[7]).Value = 7;
        mode.Value = "Slow";
        ((PropertyBool)rows[0]).Value = true;
        ((PropertyDouble)((PropertyGroup)rows[5]).Children[1]).Value = 0.75;

        var target = new Stored();
        description.FillObject(target);
        // Edits made through the rows land in the description, and FillObject carries them onto a
        // fresh object, nested Ratio included.
        Assert.Equal((7, Mode.Slow, true, 0.75), (target.Count, target.Mode, target.Flag, target.Inner.Ratio));
    }
}
