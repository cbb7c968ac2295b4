using System.Reflection;
using System.Runtime.CompilerServices;

// The code calls a few newer .NET members that .NET Framework 4.8 lacks; these give them the same
// behaviour on net48 (C# 14 extension members for the static ones).
namespace System
{
    public static class ArgumentNullExceptionPolyfill
    {
        extension(ArgumentNullException)
        {
            public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
            {
                if (argument is null)
                    throw new ArgumentNullException(paramName);
            }
        }
    }
}

namespace System.Runtime.InteropServices
{
    public static class CollectionsMarshal
    {
        /// <summary>Grows (with default items) or shrinks the list to count items.</summary>
        public static void SetCount<T>(List<T> list, int count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            if (count < list.Count) list.RemoveRange(count, list.Count - count);
            else while (list.Count < count) list.Add(default!);
        }

        /// <summary>A span over the list's own backing array, so writes go into the list.</summary>
        public static Span<T> AsSpan<T>(List<T>? list)
        {
            if (list == null) return default;
            var items = (T[])typeof(List<T>).GetField("_items", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(list);
            return new Span<T>(items, 0, list.Count);
        }
    }
}
