using Braritro.Shared.Collections;

namespace Braritro.Shared.Tests;

public class Node : TreeCollectionItem<Node>
{
    public Node(string name) { Name = name; }
    public string Name { get; }
}

public class CollectionsTests
{
    [Fact]
    public void TreeCollection_OutOfRangeSegmentGivesNull()
    {
        var tree = new TreeCollection<Node> { new Node("a"), new Node("b") };
        tree[0].Children.Add(new Node("a0"));

        Assert.Equal("a0", tree.TreeItemFrom("0.0")?.Name);
        Assert.Null(tree.TreeItemFrom("5.0"));
        Assert.Null(tree.TreeItemFrom("0.3"));
    }
}
