/*
 * Extension methods that build up a Query<T> by recording state on it instead of running anything:
 * ordering calls push key selectors onto OrderByExpression, descending calls also add the key to
 * DescendingKeys, Where joins filters into one lambda, Take and Skip store paging counts, and
 * SelectX records the projection. Query<T> reads this state only when enumerated, turning it into
 * SELECT text, so calls may come in any order and the ordering keys keep their call order.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using Zentarix.Common.LogicalTable;

namespace Zentarix.Linq
{
	/// <summary>
	/// Each method changes and returns the same Query instance. Comparer arguments are ignored.
	/// </summary>
	public static class LinqServices
	{
		public static Query<TSource> OrderBy<TSource, TKey> (this Query<TSource> source, Expression<Func<TSource, TKey>> keySelector)
		{
            // Earlier keys are never cleared, so OrderBy(a).OrderBy(b) orders by a first and then
            // b, the same as OrderBy(a).ThenBy(b).
            source.OrderByExpression.Push(keySelector);
			return source;
		}

		public static Query<TSource> OrderBy<TSource, TKey> (this Query<TSource> source, Expression<Func<TSource, TKey>> keySelector, IComparer<TKey> comparer)
		{
			source.OrderByExpression.Push (keySelector);
			return source;
		}

		public static Query<TSource> ThenBy<TSource, TKey> (this Query<TSource> source, Expression<Func<TSource, TKey>> keySelector)
		{
            source.OrderByExpression.Push(keySelector);
			return source;
		}

		public static Query<TSource> ThenBy<TSource, TKey> (this Query<TSource> source, Expression<Func<TSource, TKey>> keySelector, IComparer<TKey> comparer)
		{
            source.OrderByExpression.Push(keySelector);
			return source;
		}

		public static Query<TSource> OrderByDescending<TSource, TKey> (this Query<TSource> source, Expression<Func<TSource, TKey>> keySelector)
		{
            source.OrderByExpression.Push(keySelector);
            // DescendingKeys is matched against this same expression object when the text is
            // built, so only this key gets DESC.
            source.DescendingKeys.Add(keySelector);
			return source;
		}

		public static Query<TSource> OrderByDescending<TSource, TKey> (this Query<TSource> source, Expression<Func<TSource, TKey>> keySelector, IComparer<TKey> comparer)
		{
            source.OrderByExpression.Push(keySelector);
            source.DescendingKeys.Add(keySelector);
			return source;
		}

		public static Query<TSource> ThenByDescending<TSource, TKey> (this Query<TSource> source, Expression<Func<TSource, TKey>> keySelector)
		{
            source.OrderByExpression.Push(keySelector);
            source.DescendingKeys.Add(keySelector);
			return source;
		}

		public static Query<TSource> ThenByDescending<TSource, TKey> (this Query<TSource> source, Expression<Func<TSource, TKey>> keySelector, IComparer<TKey> comparer)
		{
            source.OrderByExpression.Push(keySelector);
            source.DescendingKeys.Add(keySelector);
			return source;
		}

		/// <summary>
		/// Each call joins its filter to any earlier one with AND.
		/// </summary>
		public static Query<TSource> Where<TSource> (this Query<TSource> source, Expression<Func<TSource, bool>> expression)
		{
			// The earlier body comes first: Where(x => x.A > 1).Where(x => x.B < 5) gives one
			// lambda whose body is A > 1 AndAlso B < 5, taking the parameters of the newest
			// expression.
			source.WhereExpression = source.WhereExpression == null ? expression : Expression.Lambda(Expression.AndAlso(((LambdaExpression)source.WhereExpression).Body, expression.Body), expression.Parameters);
			return source;
		}

		public static Query<TSource> Where<TSource> (this Query<TSource> source, Expression<Func<TSource, int, bool>> expression)
		{
			// Combined the same way as the single-argument overload.
			source.WhereExpression = source.WhereExpression == null ? expression : Expression.Lambda(Expression.AndAlso(((LambdaExpression)source.WhereExpression).Body, expression.Body), expression.Parameters);
			return source;
		}

		public static Query<TResult> SelectX<TSource, TResult> (this Query<TSource> source, Func<TSource, TResult> selector)
		{
            // Records the source type name so the query text still names the stored type after
            // projecting.
            source.typeName = ObjectAccessor.GetFullName(typeof(TSource));
            // The selector is stored on the source even when a new query is returned below.
            source.SelectExpression = selector;
            // When the types match, the same instance is returned. Otherwise the new query copies
            // the filter and paging values and takes the ordering stack and descending set by
            // reference, so both queries share them.
            if (typeof(TResult) == typeof(TSource))
                return source as Query<TResult>;
            else
            return new Query<TResult>(source.provider) {typeName = source.typeName, SourceType=typeof(TSource), SelectExpression = selector,
                WhereExpression = source.WhereExpression, OrderByExpression = source.OrderByExpression, DescendingKeys = source.DescendingKeys, SelectTop = source.SelectTop, Skip = source.Skip};
		}

		public static Query<TResult> SelectX<TSource, TResult> (this Query<TSource> source, Func<TSource, int, TResult> selector)
		{
            return new Query<TResult>(source.provider);
		}

		public static Query<TResult> Join<TOuter, TInner, TKey, TResult> (this Query<TOuter> outer, Query<TInner> inner, Expression<Func<TOuter, TKey>> outerKeySelector, Expression<Func<TInner, TKey>> innerKeySelector, Expression<Func<TOuter, TInner, TResult>> resultSelector)
		{
            return null;
		}
        /// <summary>
        /// Zero or negative counts leave the current value as it is.
        /// </summary>
        public static Query<TSource> Take<TSource>(this Query<TSource> source, int count)
        {
            if (count > 0)
            {
                source.SelectTop = count;
            }
            return source;
        }



        public static Query<TSource> Skip<TSource>(this Query<TSource> source, int count)
        {
            // Zero or negative counts leave the current value. Skip(10).Take(5) yields text that
            // starts with "SELECT SKIP 10 TOP 5 ".
            if (count > 0)
            {
                source.Skip = count;
            }
            return source;
        }
	}
}
