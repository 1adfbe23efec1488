/*
 * Checks the data-selection model's base64 round trip and its fallback on bad input. It also tests
 * the NameValueModel factories and their conversions back to nullable values. The last tests cover
 * how a selection view model ties a parent's Selected flag to its children and converts to and
 * from models.
 */
using Braritro.Shared.Models;

namespace Braritro.Shared.Tests;

public class ModelsTests
{
    [Fact]
    public void DataSelectModel_RoundTripsThroughBase64AndRejectsBadInput()
    {
        var model = new DataSelectModel { Title = "root", Data = "r" };
        model.Children.Add(new DataSelectModel { Title = "leaf", Data = "l", Selected = true });

        // Serialize produces base64 text, which Deserialize reads back into a new tree.
        var back = DataSelectModel.Deserialize(model.Serialize());

        Assert.Equal("root", back.Title);
        Assert.Equal("r", back.Data);
        Assert.False(back.Selected);
        var leaf = Assert.Single(back.Children);
        Assert.Equal(("leaf", "l", true), (leaf.Title, leaf.Data, leaf.Selected));

        // Input that is not base64 gives an empty model instead of an exception.
        var empty = DataSelectModel.Deserialize("not base64!");
        Assert.Equal(string.Empty, empty.Title);
        Assert.Empty(empty.Children);
    }

    private enum Color { Red, Green }

    [Fact]
    public void NameValueModel_CreatesNamedValues()
    {
        var bools = NameValueModel.CreateNullableBool("any", "no", "yes");
        Assert.Equal(new[] { NameValueModel.NullableBool.Null, NameValueModel.NullableBool.False, NameValueModel.NullableBool.True }, bools.Select(b => b.Value));
        Assert.Equal(new[] { "any", "no", "yes" }, bools.Select(b => b.Name));

        var colors = NameValueModel.CreateNullableEnum<Color>("none");
        // The null entry takes -1, below every enum value, and the others take their underlying
        // values 0 and 1 with their member names.
        Assert.Equal(new[] { -1, 0, 1 }, colors.Select(c => c.Value));
        Assert.Equal(new[] { "none", "Red", "Green" }, colors.Select(c => c.Name));

        // One selector makes each value and the other makes each name, so a gives 1 and A.
        var list = NameValueModel<int>.CreateList(new[] { "a", "bb" }, s => s.Length, s => s.ToUpperInvariant());
        Assert.Equal(new[] { (1, "A"), (2, "BB") }, list.Select(x => (x.Value, x.Name)));
    }

    [Fact]
    public void NameValueModel_ConvertsBackToNullables()
    {
        Assert.Null(NameValueModel.Convert(NameValueModel.NullableBool.Null));
        Assert.False(NameValueModel.Convert(NameValueModel.NullableBool.False));
        Assert.True(NameValueModel.Convert(NameValueModel.NullableBool.True));
        Assert.Equal(Color.Green, NameValueModel.ConvertNullableEnum<Color>(1));
        // The value -1, used by the null entry, converts back to null.
        Assert.Null(NameValueModel.ConvertNullableEnum<Color>(-1));
    }

    private static DataSelectModel Tree()
    {
        var root = new DataSelectModel { Title = "root", Data = "r" };
        root.Children.Add(new DataSelectModel { Title = "a", Data = "1" });
        root.Children.Add(new DataSelectModel { Title = "b", Data = "2" });
        return root;
    }

    [Fact]
    public void DataSelectViewModel_SelectsVisibleChildrenAndFollowsThem()
    {
        var vm = new DataSelectViewModel(Tree());
        var (a, b) = (vm.Children[0], vm.Children[1]);
        b.Visible = false;
        Assert.True(vm.HasVisibleChild());

        // Selecting the parent selects only its visible children.
        vm.Selected = true;
        Assert.True(a.Selected);
        Assert.False(b.Selected);

        a.Selected = false;
        // Deselecting the last selected child clears the parent.
        Assert.False(vm.Selected);

        b.Selected = true;
        Assert.True(vm.Selected);
        // A selected hidden child alone is enough to keep the parent selected.
        Assert.False(a.Selected);

        vm.Selected = false;
        // Deselecting the parent clears hidden children too.
        Assert.False(b.Selected);

        vm.Children.Add(new DataSelectViewModel(new DataSelectModel { Title = "c", Selected = true }));
        // Adding a child that is already selected selects the parent.
        Assert.True(vm.Selected);
    }

    [Fact]
    public void DataSelectViewModel_ConvertsToAndFromModels()
    {
        var vms = DataSelectViewModel.ToViewModels(new[] { Tree() });
        vms[0].Children[1].Selected = true;

        var models = DataSelectViewModel.FromViewSource(vms);
        var root = Assert.Single(models);
        // The root comes back selected because its child b was selected.
        Assert.Equal(("root", "r", true), (root.Title, root.Data, root.Selected));
        Assert.Equal(new[] { ("a", false), ("b", true) }, root.Children.Select(c => (c.Title, c.Selected)));
        // Anything that is not a list of view models gives an empty result, and so does null
        // input.
        Assert.Empty(DataSelectViewModel.FromViewSource("not a list"));
        Assert.Empty(DataSelectViewModel.ToModels(null));
        Assert.Empty(DataSelectViewModel.ToViewModels(null));
    }
}
