using System.ComponentModel;
using Braritro.Shared.PropertyGrid;

namespace Braritro.Shared.Tests;

public class FakePropertyGrid : IPropertyGrid
{
    public bool ForceDisabled { get; set; }
    public List<INotifyPropertyChanged> Handlers { get; } = new();
    public void AddInteractivityHandler(INotifyPropertyChanged npc) => Handlers.Add(npc);
}

public class PropertyGridTests
{
    private static readonly PropertyGridLocalizationHelper NoLocalization = new("", s => s);

    public class EditorTarget
    {
        public int Runs;
        [Editor("picker", "none")] public string Path { get; set; } = "";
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

        Assert.Contains("HasChildren", changed);
        Assert.True(group.HasChildren);
    }
}
