/*
 * Walks one ProductCache through its calls against a memcached client: reads the version, stores
 * three products as version 1, reads them all, by key, by subset and by exclusion, removes one,
 * then stores a smaller batch as version 2. The same client is passed to every cache call.
 */
using System;
using System.Collections.Generic;
using Sellerix.Cache.Base;

using var client = Initializer.InitClient();
var cache = new ProductCache();
Console.WriteLine($"Version before storing: {cache.Version(client)}");

var batch = new Dictionary<int, Product>
{
    [1] = new() { Name = "Pen", Price = 1.5m },
    [2] = new() { Name = "Book", Price = 12m },
    [3] = new() { Name = "Lamp", Price = 30m },
};
// count receives how many values the batch call stored.
Console.WriteLine($"Batch stored: {cache.TryUpdate(batch, client, 1, out var count)}, {count} values");
Console.WriteLine($"Version: {cache.Version(client)}, 1 is valid: {cache.IsValidVersion(1, client)}");
Console.WriteLine($"All: {string.Join(", ", cache.Get(client))}");
Console.WriteLine($"Key 2: {cache.Get(2, client)}");
Console.WriteLine($"Keys 1 and 3: {string.Join(", ", cache.Get(new[] { 1, 3 }, client))}");
Console.WriteLine($"All but 1: {string.Join(", ", cache.GetExclude(new[] { 1 }, client))}");
Console.WriteLine($"Contains 3: {cache.ContainsKey(3, client)}");
Console.WriteLine($"Removed 3: {cache.Remove(3, client)}, keys left: {string.Join(", ", cache.GetInnerKeys(client))}");

// batch still holds 2 and 3, so the version 2 update stores 3 again and drops 1 as obsolete, as
// the batch tests check.
batch.Remove(1);
cache.TryUpdate(batch, client, 2, out _);
Console.WriteLine($"After a batch without 1: {string.Join(", ", cache.Get(client))}, 1 is gone: {!cache.TryGet(1, out _, client)}");
Console.WriteLine($"A miss gives the default: {cache.Get(9, client)}");

/// <summary>
/// Its Key byte keeps its entries apart from those of every other cache.
/// </summary>
class ProductCache : BaseCache<int, Product>
{
    protected override byte Key => 100;
}

class Product
{
    public string Name { get; set; }

    public decimal Price { get; set; }

    public override string ToString() => $"{Name} at {Price}";
}
