/*
 * Copies a dictionary into a SortedDictionary, whose entries then enumerate in ascending key order
 * under the key type's default comparer.
 */
using System.Collections.Generic;

namespace TordaTix.Core.Diagnostics;

internal static class DiagnosticsDictionaryExtensions
{
    internal static SortedDictionary<TKey, TValue> ToSortedDictionary<TKey, TValue>(
        this Dictionary<TKey, TValue> source)
    {
        return new SortedDictionary<TKey, TValue>(source);
    }
}
