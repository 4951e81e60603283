// Stands in for Monads.NET (namespace System.Monads): the null-safe extension methods the
// projects call. Each one checks its source for null and otherwise runs the given delegate.
using System.Collections.Generic;

namespace System.Monads
{
    public static class MaybeObjects
    {
        /// <summary>The evaluator's result, or default when the source is null.</summary>
        public static TResult With<TSource, TResult>(this TSource source, Func<TSource, TResult> evaluator)
            => source == null ? default : evaluator(source);

        /// <summary>The evaluator's result, or failureValue when the source is null.</summary>
        public static TResult Return<TSource, TResult>(this TSource source, Func<TSource, TResult> evaluator, TResult failureValue)
            => source == null ? failureValue : evaluator(source);

        /// <summary>Runs the action on a non-null source and returns the source.</summary>
        public static TSource Do<TSource>(this TSource source, Action<TSource> action) where TSource : class
        {
            if (source != null) action(source);
            return source;
        }

        /// <summary>The source when it is non-null and meets the condition, else null.</summary>
        public static TSource If<TSource>(this TSource source, Func<TSource, bool> condition) where TSource : class
            => source != null && condition(source) ? source : null;
    }

    public static class MaybeIEnumerable
    {
        /// <summary>Runs the action on each element of a non-null sequence and returns the sequence.</summary>
        public static IEnumerable<TSource> Do<TSource>(this IEnumerable<TSource> source, Action<TSource> action)
        {
            if (source == null) return null;
            foreach (var item in source) action(item);
            return source;
        }
    }
}
