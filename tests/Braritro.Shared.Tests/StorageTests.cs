using Braritro.Shared.Storages;
using Braritro.Shared.Storages.Details;

namespace Braritro.Shared.Tests;

public class Record
{
    [FastIndex(0)] public long Id { get; set; }
    [FastIndex(1)] public string? Name { get; set; }
}

public enum Kind { None, Small, Large = 200 }

public class Inner
{
    [FastIndex(0)] public double Ratio { get; set; }
    [FastIndex(1)] public DateTime When { get; set; }
}

/// <summary>
/// Covers every member kind the formatter round-trips: strings, integers, doubles, dates, enums,
/// nullable enums, nested objects and arrays of each; NotMarked has no FastIndex and must come back
/// null.
/// </summary>
public class Everything
{
    [FastIndex(0)] public string? Text { get; set; }
    [FastIndex(1)] public int Int { get; set; }
    [FastIndex(2)] public long Long { get; set; }
    [FastIndex(3)] public uint UInt { get; set; }
    [FastIndex(4)] public ulong ULong { get; set; }
    [FastIndex(5)] public double Double { get; set; }
    [FastIndex(6)] public DateTime Date { get; set; }
    [FastIndex(7)] public Kind Kind { get; set; }
    [FastIndex(8)] public Kind? MaybeKind { get; set; }
    [FastIndex(9)] public Inner? Inner { get; set; }
    [FastIndex(10)] public int?[]? Ints { get; set; }
    [FastIndex(11)] public Kind?[]? Kinds { get; set; }
    [FastIndex(12)] public Inner?[]? Inners { get; set; }
    [FastIndex(13)] public double[]? Doubles { get; set; }
    [FastIndex(14)] public DateTime?[]? Dates { get; set; }
    [FastIndex(15)] public long[]? Longs { get; set; }
    /// <summary>
    /// The initializer value lets the round trip show that a written null overrides it rather than
    /// leaving the default in place.
    /// </summary>
    [FastIndex(16)] public string? Gone { get; set; } = "default";
    public string? NotMarked { get; set; }
}

public class Unmarked
{
    public int Skipped { get; set; }
}

/// <summary>
/// Recursive through Next and Children, and Empty holds a type with no indexed members, so the
/// formatter must still produce a non-null instance for it.
/// </summary>
public class TreeNode
{
    [FastIndex(0)] public Unmarked? Empty { get; set; }
    [FastIndex(1)] public TreeNode? Next { get; set; }
    [FastIndex(2)] public TreeNode?[]? Children { get; set; }
}

/// <summary>
/// Shares only index 1 with Everything, so reading Everything's bytes as Smaller picks up Int and
/// skips the rest.
/// </summary>
public class Smaller
{
    [FastIndex(1)] public int Int { get; set; }
}

public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A fresh random directory name under the temp path keeps tests apart; Dispose removes it
    /// recursively only if something created it.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "braritro-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(Path))
            Directory.Delete(Path, true);
    }
}

public class StorageTests
{
    [Fact]
    public void LocalStorage_ReadPageGivesOnePageWithTotals()
    {
        using var folder = new TempFolder();
        using var storage = new LocalStorage<Record>(folder.Path, 64);
        for (var i = 1; i <= 5; i++)
            storage.Add(new Record { Name = $"r{i}" });

        // With five records and a page size of 2, page 2 holds ids 3 and 4, and the page count is
        // 5 / 2 rounded up, 3; the null filter counts every record.
        var page = storage.ReadPage(2, 2, null!);

        Assert.Equal(new[] { "r3", "r4" }, page.Items.Select(r => r.Name));
        Assert.Equal(new long[] { 3, 4 }, page.Items.Select(r => r.Id));
        Assert.Equal(5, page.TotalItems);
        Assert.Equal(3, page.Pages);
        Assert.Equal(2, page.Page);

        // An exception from the filter propagates out of ReadPage, and the next Add still gets id
        // 6, so the failed read left the store usable.
        Assert.Throws<InvalidOperationException>(() => storage.ReadPage(1, 2, _ => throw new InvalidOperationException()));
        Assert.Equal(6, storage.Add(new Record { Name = "r6" }).Id);
        using var start = new Barrier(2);
        // Two readers start together through the barrier and each reads its own id 2000 times,
        // checking that concurrent reads never return another record.
        var readers = Enumerable.Range(1, 2).Select(id => Task.Run(() =>
        {
            start.SignalAndWait();
            return Enumerable.Range(0, 2000).All(_ => storage.Read(id)?.Name == $"r{id}");
        })).ToArray();
        Assert.All(readers, reader => Assert.True(reader.Result));
    }

    [Fact]
    public void LocalStorage_InsertBeyondLastIdIntoEmptyStoreReadsBackAtOnce()
    {
        using var folder = new TempFolder();
        using var storage = new LocalStorage<Record>(folder.Path, 64);

        // Inserting id 3 into an empty store moves the next id past it, so Add gives 4 while id 1
        // stays empty.
        storage.Insert(new Record { Id = 3, Name = "three" });
        var added = storage.Add(new Record { Name = "four" });

        Assert.Equal(4, added.Id);
        Assert.Equal("three", storage.Read(3)?.Name);
        Assert.Equal("four", storage.Read(4)?.Name);
        Assert.Null(storage.Read(1));
    }

    [Fact]
    public void LocalStorage_KeepsRecordsAndIdsAcrossReopening()
    {
        using var folder = new TempFolder();
        using (var storage = new LocalStorage<Record>(folder.Path, 64))
        {
            for (var i = 1; i <= 3; i++)
                storage.Add(new Record { Name = $"r{i}" });
            Assert.True(storage.Update(2, new Record { Id = 2, Name = "two" }));
            Assert.False(storage.Update(4, new Record { Id = 4, Name = "none" }));
            // Updates of an id past the last one, or of id 0, report false and change nothing.
            Assert.False(storage.Update(0, new Record { Name = "none" }));
            // Each stored record adds 68 bytes to the file when 64 is passed to the constructor.
            Assert.Equal(3 * 68, storage.GetDbSize());
        }

        using (var storage = new LocalStorage<Record>(folder.Path, 64))
        {
            Assert.Equal(new[] { "r1", "two", "r3" }, storage.Read(_ => true).Select(r => r.Name));
            // The id counter survives reopening, so numbering continues at 4 rather than
            // restarting.
            Assert.Equal(4, storage.Add(new Record { Name = "r4" }).Id);
            Assert.Equal("r4", storage.Read(4)?.Name);
            Assert.Null(storage.Read(5));
        }
    }

    [Fact]
    public void LocalStorage_RemoveUntilClearsRecordsBeforeFirstMatch()
    {
        using var folder = new TempFolder();
        using var storage = new LocalStorage<Record>(folder.Path, 64);
        for (var i = 1; i <= 5; i++)
            storage.Add(new Record { Name = i % 2 == 0 ? "even" : "odd" });

        // Removes records 1 and 2, which come before the first match, and keeps 3 onward, leaving
        // three records of 68 bytes.
        storage.RemoveUntil(r => r.Id == 3);
        Assert.Null(storage.Read(2));
        Assert.Equal("odd", storage.Read(3)?.Name);
        Assert.Equal(3 * 68, storage.GetDbSize());
        Assert.Equal(new long[] { 3, 5 }, storage.Read(r => r.Name == "odd").Select(r => r.Id));

        // The filter counts only the odd records 3 and 5, so with a page size of 1 there are two
        // pages and page 2 holds id 5.
        var page = storage.ReadPage(2, 1, r => r.Name == "odd");
        Assert.Equal(new long[] { 5 }, page.Items.Select(r => r.Id));
        Assert.Equal((2, 2), (page.TotalItems, page.Pages));
        // A page number past the end returns the last page, here 2.
        Assert.Equal(2, storage.ReadPage(9, 1, r => r.Name == "odd").Page);

        // A predicate that never matches removes every record, yet the next Add still continues at
        // 6.
        storage.RemoveUntil(_ => false);
        Assert.Equal(0, storage.GetDbSize());
        Assert.Equal(6, storage.Add(new Record { Name = "next" }).Id);
        Assert.Equal("next", storage.Read(6)?.Name);
    }

    [Fact]
    public void LocalSlots_FillsFixedSlotsAndSurvivesReopening()
    {
        using var folder = new TempFolder();
        // Capacity 2: the third Add below returns null instead of a record.
        using (var slots = new LocalSlots<Record, Record>(folder.Path, 2))
        {
            Assert.Equal(1, slots.Add(new Record { Name = "a" })!.Id);
            Assert.Equal(2, slots.Add(new Record { Name = "b" })!.Id);
            Assert.Null(slots.Add(new Record { Name = "c" }));

            slots.Remove(1);
            Assert.Null(slots.Read(1));
            // The freed slot is reused but its id is not: the new record gets 3, not 1.
            Assert.Equal(3, slots.Add(new Record { Name = "c" })!.Id);
            slots.Update(2, r => new Record { Id = r.Id, Name = r.Name + "!" });
            slots.Update(3, new Record { Id = 3, Name = "c2" });
            Assert.Equal("b!", slots.Read(2)?.Name);
            // A transform that throws propagates and leaves the stored record as it was.
            Assert.Throws<InvalidOperationException>(() => slots.Update(2, _ => throw new InvalidOperationException()));
            Assert.Equal("b!", slots.Read(2)?.Name);
        }

        using (var slots = new LocalSlots<Record, Record>(folder.Path, 2))
        {
            Assert.Equal(new (long, string?)[] { (2L, "b!"), (3L, "c2") }, slots.ReadAll().OrderBy(p => p.Key).Select(p => (p.Key, p.Value.Name)));
            // A transform that returns null removes the record from the slots.
            slots.Update(2, _ => null!);
            Assert.Equal(new[] { 3L }, slots.ReadAll().Keys);
            slots.Clear();
            Assert.Empty(slots.ReadAll());
            // Clear empties the slots but keeps the id counter, so the next record gets 4.
            Assert.Equal(4, slots.Add(new Record { Name = "d" })!.Id);
            Assert.Equal("d", slots.Read(4)?.Name);
        }
    }

    [Fact]
    public void LocalSlot_KeepsOneRecordInAFile()
    {
        using var folder = new TempFolder();
        Directory.CreateDirectory(folder.Path);
        var file = Path.Combine(folder.Path, "slot.dat");
        using (var slot = new LocalSlot<Record>(file))
        {
            // Update with a transform on an empty slot returns null.
            Assert.Null(slot.Update(r => r));
            slot.Update(new Record { Id = 7, Name = "a long name" });
            // Writing a shorter record after a longer one must read back cleanly after reopening,
            // with nothing left over from the old name.
            Assert.Equal("short", slot.Update(r => new Record { Id = r.Id, Name = "short" }).Name);
        }
        using (var slot = new LocalSlot<Record>(file))
        {
            Assert.Equal((7L, "short"), (slot.Read().Id, slot.Read().Name));
            // Writing null clears the stored record, so the next open reads null.
            slot.Update((Record)null!);
        }
        using (var slot = new LocalSlot<Record>(file))
            Assert.Null(slot.Read());
    }

    [Fact]
    public void TimedOutCache_ExpiresEntriesOnAdd()
    {
        // With a zero timeout an entry stays readable until the next Add, which drops anything
        // expired; with a one-hour timeout both entries stay.
        using var expiring = new TimedOutCache<string>(TimeSpan.Zero);
        expiring.Add(1, "a");
        Assert.Equal("a", expiring.Read(1));
        expiring.Add(2, "b");
        Assert.Null(expiring.Read(1));
        Assert.Equal("b", expiring.Read(2));

        using var lasting = new TimedOutCache<string>(TimeSpan.FromHours(1));
        lasting.Add(1, "a");
        lasting.Add(2, "b");
        Assert.Equal("a", lasting.Read(1));
    }

    /// <summary>
    /// Serializes with the value's own type and reads back as T; starting from a one-byte buffer
    /// forces Write to grow it through the ref parameter, and the returned length must equal the
    /// advanced offset.
    /// </summary>
    private static T RoundTrip<T>(object value)
    {
        var buffer = new byte[1];
        var offset = 0;
        var length = new FastFormatter(value.GetType()).Write(value, ref buffer, ref offset);
        Assert.Equal(length, offset);
        return (T)new FastFormatter(typeof(T)).Read(buffer, 0, length);
    }

    [Fact]
    public void FastFormatter_RoundTripsAllSupportedMembers()
    {
        var date = new DateTime(2024, 5, 6, 7, 8, 9);
        var value = new Everything
        {
            Text = "héllo",
            Int = -5,
            Long = long.MinValue,
            UInt = uint.MaxValue,
            ULong = ulong.MaxValue,
            Double = 1.25,
            Date = date,
            Kind = Kind.Large,
            MaybeKind = Kind.Small,
            Inner = new Inner { Ratio = 0.5, When = date },
            Ints = new int?[] { 1, null, 3 },
            Kinds = new Kind?[] { null, Kind.Large },
            Inners = new Inner?[] { new Inner { Ratio = 2 }, null },
            Doubles = new[] { 1.5, -2.5 },
            Dates = new DateTime?[] { date, null },
            Longs = new[] { long.MaxValue },
            Gone = null,
            NotMarked = "skipped",
        };

        var back = RoundTrip<Everything>(value);

        Assert.Equal(("héllo", -5, long.MinValue, uint.MaxValue, ulong.MaxValue, 1.25, date),
            (back.Text, back.Int, back.Long, back.UInt, back.ULong, back.Double, back.Date));
        Assert.Equal((Kind.Large, (Kind?)Kind.Small), (back.Kind, back.MaybeKind));
        Assert.Equal((0.5, date), (back.Inner!.Ratio, back.Inner.When));
        Assert.Equal(new int?[] { 1, null, 3 }, back.Ints);
        Assert.Equal(new Kind?[] { null, Kind.Large }, back.Kinds);
        Assert.Equal(2, back.Inners![0]!.Ratio);
        Assert.Null(back.Inners[1]);
        Assert.Equal(new[] { 1.5, -2.5 }, back.Doubles);
        Assert.Equal(new DateTime?[] { date, null }, back.Dates);
        Assert.Equal(new[] { long.MaxValue }, back.Longs);
        Assert.Null(back.Gone);
        Assert.Null(back.NotMarked);

        // Reading Everything's bytes as Smaller matches by index 1, yielding -5.
        Assert.Equal(-5, RoundTrip<Smaller>(value).Int);

        var tree = RoundTrip<TreeNode>(new TreeNode { Empty = new Unmarked(), Next = new TreeNode(), Children = new[] { null, new TreeNode { Empty = new Unmarked() } } });
        Assert.NotNull(tree.Empty);
        Assert.Null(tree.Next!.Next);
        Assert.NotNull(tree.Children![1]!.Empty);
        Assert.Null(tree.Children[0]);
    }

    [Fact]
    public void FastBitConverter_PacksLittleEndian()
    {
        var buffer = new byte[8];
        // 258 is 0x0102, so little-endian order stores byte 2 first and byte 1 second.
        FastBitConverter.WriteInt(buffer, 0, 258);
        Assert.Equal(new byte[] { 2, 1, 0, 0 }, buffer[..4]);
        Assert.Equal(258, FastBitConverter.ReadInt(buffer, 0));
        FastBitConverter.WriteLong(buffer, 0, -2);
        // -2 in two's complement is 0xfe followed by seven 0xff bytes.
        Assert.Equal(new byte[] { 0xfe, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff }, buffer);
        Assert.Equal(-2, FastBitConverter.ReadLong(buffer, 0));
        // The low four bytes read as unsigned give uint.MaxValue - 1, and all eight give
        // ulong.MaxValue - 1.
        Assert.Equal(uint.MaxValue - 1, FastBitConverter.ReadUInt(buffer, 0));
        Assert.Equal(ulong.MaxValue - 1, FastBitConverter.ReadULong(buffer, 0));
    }
}
