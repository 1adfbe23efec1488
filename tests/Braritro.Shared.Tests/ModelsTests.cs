using Braritro.Shared.Models;

namespace Braritro.Shared.Tests;

public class ModelsTests
{
    [Fact]
    public void DataSelectModel_RoundTripsThroughBase64AndRejectsBadInput()
    {
        var model = new DataSelectModel { Title = "root", Data = "r" };
        model.Children.Add(new DataSelectModel { Title = "leaf", Data = "l", Selected = true });

        var back = DataSelectModel.Deserialize(model.Serialize());

        Assert.Equal("root", back.Title);
        Assert.Equal("r", back.Data);
        Assert.False(back.Selected);
        var leaf = Assert.Single(back.Children);
        Assert.Equal(("leaf", "l", true), (leaf.Title, leaf.Data, leaf.Selected));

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
        Assert.Equal(new[] { -1, 0, 1 }, colors.Select(c => c.Value));
        Assert.Equal(new[] { "none", "Red", "Green" }, colors.Select(c => c.Name));

        var list = NameValueModel<int>.CreateList(new[] { "a", "bb" }, s => s.Length, s => s.ToUpperInvariant());
        Assert.Equal(new[] { (1, "A"), (2, "BB") }, list.Select(x => (x.Value, x.Name)));
    }
}
