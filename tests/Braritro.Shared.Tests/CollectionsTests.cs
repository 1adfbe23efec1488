/*
 * Checks three collection types. One adds ranges with a single reset and trims to a limit. Tree
 * collections are addressed by dotted index paths, keep parent and owner links and bubble changes.
 * The last forwards item property changes only while the items are in it.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Braritro.Shared.Collections;

namespace Braritro.Shared.Tests;

public class Node : TreeCollectionItem<Node>
{
    public Node(string name) { this.name = name; }
    private string name;
    public string Name { get => name; set { name = value; OnPropertyChanged(); } }
}

public class CollectionsTests
{
    [Fact]
    public void ObservableRangeCollection_AddRangeRaisesOneResetAndTrims()
    {
        var collection = new ObservableRangeCollection<int> { 1, 2 };
        var events = new List<NotifyCollectionChangedAction>();
        collection.CollectionChanged += (_, e) => events.Add(e.Action);

        // Two items plus four makes six, which is over the limit of 5, so the oldest item 1 is
        // dropped and a single Reset is raised.
        collection.AddRange(new[] { 3, 4, 5, 6 }, 5);
        Assert.Equal(new[] { 2, 3, 4, 5, 6 }, collection);
        Assert.Equal(new[] { NotifyCollectionChangedAction.Reset }, events);

        collection.AddRange(new[] { 7 }, null);
        // A null limit adds without trimming, giving six items, and an empty range raises nothing,
        // so only one more event is counted.
        collection.AddRange(Array.Empty<int>(), 1);
        Assert.Equal(6, collection.Count);
        Assert.Equal(2, events.Count);
    }

    [Fact]
    public void TreeCollection_AddressesItemsByPathAndKeepsLinks()
    {
        var tree = new TreeCollection<Node> { new Node("a"), new Node("b") };
        var b0 = new Node("b0");
        tree[1].Children.Add(b0);
        var b01 = new Node("b01");
        b0.Children.Add(b01);

        // Each dot-separated segment is an index at one depth: 1 picks b, 0 picks its child b0,
        // and 0 picks that child's child b01.
        Assert.Equal("1.0.0", tree.TreeIndexOf(b01));
        Assert.Equal("1", tree.TreeIndexOf(tree[1]));
        Assert.Same(b01, tree.TreeItemFrom("1.0.0"));
        Assert.True(tree.TreeContains(b0));
        Assert.False(tree.TreeContains(new Node("x")));
        Assert.Same(tree[1], b0.ParentItem);
        Assert.Same(tree[1].Children, b0.OwningCollection);
        Assert.Same(tree, tree[0].OwningCollection);

        var bubbled = new List<object?>();
        tree.ChildCollectionChanged += (sender, _) => bubbled.Add(sender);
        var names = new List<string?>();
        tree[1].PropertyChanged += (_, e) => names.Add(e.PropertyName);
        b01.Children.Add(new Node("b010"));
        b01.Name = "renamed";
        // The bubbled sender is the nested child collection that changed, and the descendant's
        // rename is expected to surface as a Name change on tree[1].
        Assert.Equal(new object[] { b01.Children }, bubbled);
        Assert.Contains("Name", names);

        tree[1].Children.Remove(b0);
        Assert.Null(b0.ParentItem);
        Assert.Null(b0.OwningCollection);

        var b1 = new Node("b1");
        tree[1].Children.Add(b1);
        tree[1].Children.Clear();
        Assert.Null(b1.ParentItem);
        Assert.Null(b1.OwningCollection);
    }

    [Fact]
    public void TreeCollection_OutOfRangeSegmentGivesNull()
    {
        var tree = new TreeCollection<Node> { new Node("a"), new Node("b") };
        tree[0].Children.Add(new Node("a0"));

        Assert.Equal("a0", tree.TreeItemFrom("0.0")?.Name);
        // A segment past the end at any depth, or one that is not a number, yields null rather
        // than throwing.
        Assert.Null(tree.TreeItemFrom("5.0"));
        Assert.Null(tree.TreeItemFrom("0.3"));
        Assert.Null(tree.TreeItemFrom("x"));
    }

    [Fact]
    public void WhollyObservableCollection_ForwardsItemChangesUntilRemoved()
    {
        var a = new Node("a");
        var collection = new WhollyObservableCollection<Node> { a };
        var changes = new List<(object?, string?)>();
        collection.ItemPropertyChanged += (sender, e) => changes.Add((sender, e.PropertyName));

        a.Name = "a2";
        collection.Remove(a);
        a.Name = "a3";
        var b = new Node("b");
        collection.Add(b);
        collection.Clear();
        b.Name = "b2";

        // Only the rename made while a was in the collection is forwarded, with the item as
        // sender, and both removal and Clear stop forwarding.
        Assert.Equal(new (object?, string?)[] { (a, "Name") }, changes);
    }
}
