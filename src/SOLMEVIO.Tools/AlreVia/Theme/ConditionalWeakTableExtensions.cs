using System.Runtime.CompilerServices;

namespace SOLMEVIO.Tools.WinFormsKit;

/// <summary>net48's <see cref="ConditionalWeakTable{TKey, TValue}"/> has no AddOrUpdate.</summary>
internal static class ConditionalWeakTableExtensions
{
    /// <summary>Adds <paramref name="key"/>, replacing any value it had.</summary>
    public static void AddOrUpdate<TKey, TValue>(this ConditionalWeakTable<TKey, TValue> table, TKey key, TValue value)
        where TKey : class where TValue : class
    {
        table.Remove(key);
        table.Add(key, value);
    }
}
