/*
 * Captures the non-constant static fields of the given types and can write them back later.
 * Dictionary, List, HashSet and Stack values are deep-copied, so later changes to the live
 * collections do not reach the snapshot. All other values are kept by reference.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EvdaZa;

internal sealed class CollectionSnapshot
{
    private readonly List<(FieldInfo field, object value)> fields = new();

    internal CollectionSnapshot(params System.Type[] owners)
    {
        foreach (var owner in owners)
        foreach (var field in owner.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!field.IsLiteral) fields.Add((field, Clone(field.GetValue(null))));
        }
    }

    internal void Restore()
    {
        foreach (var (field, value) in fields)
        {
            // Read-only fields cannot be reassigned, so their container values are refilled in
            // place; a read-only field holding anything else is left as it is.
            if (!field.IsInitOnly) field.SetValue(null, Clone(value));
            else if (IsContainer(value)) Fill(field.GetValue(null), value);
        }
    }

    private static bool IsContainer(object value) => value != null && value.GetType() is { IsGenericType: true } type &&
        new[] { typeof(Dictionary<,>), typeof(List<>), typeof(HashSet<>), typeof(Stack<>) }.Contains(type.GetGenericTypeDefinition());
    private static object Clone(object value)
    {
        if (!IsContainer(value)) return value;
        var copy = System.Activator.CreateInstance(value.GetType());
        Fill(copy, value); return copy;
    }
    private static void Fill(object target, object source)
    {
        target.GetType().GetMethod("Clear").Invoke(target, null);
        // Dictionary keys are kept as they are and only the values are cloned, so containers
        // nested inside values are copied too.
        if (target is IDictionary dictionary) { foreach (DictionaryEntry item in (IDictionary)source) dictionary.Add(item.Key, Clone(item.Value)); return; }
        var values = ((IEnumerable)source).Cast<object>();
        var stack = target.GetType().GetGenericTypeDefinition() == typeof(Stack<>);
        // A Stack enumerates from the top, so its items are reversed before pushing; a stack
        // pushed 1, 2, 3 lists 3, 2, 1 and is rebuilt with 3 on top again.
        if (stack) values = values.Reverse();
        var add = target.GetType().GetMethod(stack ? "Push" : "Add");
        foreach (var value in values) add.Invoke(target, new[] { Clone(value) });
    }
}
