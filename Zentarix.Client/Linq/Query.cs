/*
 * Builds a text query from the parts stored in its internal fields, sends it to the provider and
 * yields the results. Enumeration calls CreateQueryText, which assembles "SELECT [SKIP n] [TOP n]
 * typeName [WHERE ...] [ORDER BY ...]". The text is wrapped in a constant expression and passed to
 * the provider's Execute. Each result is then passed through SelectExpression when one is set, and
 * cast to T.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Zentarix.Common.LogicalTable;

namespace Zentarix.Linq
{
    public class Query<T> : IZentarixQuery<T>, IOrderedEnumerable<T>
    {


        internal QueryProvider provider;

        internal Expression expression;

        internal Expression WhereExpression;
        internal Stack<Expression> OrderByExpression;
        internal Expression JoinExpression;
        internal Delegate SelectExpression;
        /// <summary>
        /// -1 means unset; CreateQueryText emits TOP and SKIP only for values above zero, so 0 is
        /// treated as unset as well.
        /// </summary>
        internal int SelectTop = -1;
        internal int Skip = -1;
        /// <summary>
        /// Expression does not override equality, so lookups here match by reference. A key is
        /// marked DESC only if the same Expression instance is also pushed onto OrderByExpression.
        /// </summary>
        internal HashSet<Expression> DescendingKeys = new HashSet<Expression>();
        internal Type SourceType;
        internal string typeName;

        public Query(QueryProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }
            this.provider = provider;
            // A root query refers to itself through a constant expression.
            this.expression = Expression.Constant(this);
            this.OrderByExpression = new Stack<Expression>();
        }

        public Query(QueryProvider provider, Expression expression)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            // A non-null expression whose type cannot be assigned to IQueryable<T> is rejected
            // with ArgumentOutOfRangeException.
            if (!typeof(IQueryable<T>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException("expression");
            }
            this.provider = provider;
            this.expression = expression;
            this.OrderByExpression = new Stack<Expression>();
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The provider must return an IEnumerable here; any other result makes this cast throw
            // InvalidCastException.
            IEnumerable enumerable = (IEnumerable)this.provider.Execute(Expression.Constant(CreateQueryText()));

            if (SelectExpression == null)
            {
                return enumerable.Cast<T>().GetEnumerator();
            }
            else
            {
                return Cast(enumerable, SelectExpression).Cast<T>().GetEnumerator();
            }
        }

        /// <summary>
        /// Runs lazily, calling the selector once per element through DynamicInvoke. The selector
        /// must take exactly one parameter that accepts each element.
        /// </summary>
        private static IEnumerable Cast(IEnumerable source, Delegate selector)
        {
            foreach (Object o in source)
            {
                yield return selector.DynamicInvoke(o);
            }
        }

        private string CreateQueryText()
        {
            string queryText = "SELECT ";
            if (Skip > 0)
            {
                // With Skip = 10 and SelectTop = 5, the text so far is "SELECT SKIP 10 TOP 5 ".
                queryText += "SKIP " + Skip + " ";
            }
            if (SelectTop > 0)
            {
                queryText += "TOP " + SelectTop + " ";
            }
            // typeName, set by SelectX to the source type, takes priority, also over a generic T
            // such as an anonymous type; otherwise T is named by itself.
            if(typeof(T).IsGenericType && typeName == null)
            {
                queryText += ObjectAccessor.GetFullName(typeof(T));
            }
            else
            {
                queryText += typeName != null ? typeName : ObjectAccessor.GetFullName(typeof(T));
            }

            if (WhereExpression != null)
            {
                queryText += " WHERE " + provider.GetQueryText(WhereExpression);
            }
            if (OrderByExpression != null && OrderByExpression.Count > 0)
            {
                queryText += " ORDER BY ";
                string separator = String.Empty;

                // A stack enumerates the newest entry first, so Reverse restores call order. DESC
                // goes to the keys given by a descending call: OrderBy(a).ThenByDescending(b)
                // gives "a, b DESC".
                foreach (Expression e in OrderByExpression.Reverse())
                {
                    queryText += separator;
                    queryText += provider.GetQueryText(e) + (DescendingKeys.Contains(e) ? " DESC" : String.Empty);
                    separator = ", ";
                }
            }
            return queryText;
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            IEnumerable enumerable = (IEnumerable)this.provider.Execute(Expression.Constant(CreateQueryText()));            
            // Unlike the generic enumerator, this one never casts the items to T.
            return (SelectExpression == null ? enumerable : Cast(enumerable, SelectExpression)).GetEnumerator();
        }

        public IOrderedEnumerable<T> CreateOrderedEnumerable<TKey>(Func<T, TKey> selector, IComparer<TKey> comparer, bool descending)
        {
            // The selector, comparer and descending flag are ignored, and the same instance is
            // returned. Sort keys take effect only through OrderByExpression and DescendingKeys.
            return this;
        }
    }
}
