using System.Linq;
using System.Linq.Expressions;

namespace Zentarix.Linq
{
    /// <summary>
    /// Abstract class for custom LINQ Query Providers
    /// </summary>
    public abstract class QueryProvider : IQueryProvider
    {
        #region IQueryProvider Members

        /// <summary>
        /// Query creation is not supported through this interface and returns null; queries are
        /// built as text via GetQueryText.
        /// </summary>
        System.Linq.IQueryable<S> System.Linq.IQueryProvider.CreateQuery<S>(System.Linq.Expressions.Expression expression)
        {
            return null;
        }

        System.Linq.IQueryable System.Linq.IQueryProvider.CreateQuery(System.Linq.Expressions.Expression expression)
        {
            return null;
        }

        /// <summary>
        /// The result of Execute is cast to S, so a mismatched result type throws an
        /// InvalidCastException.
        /// </summary>
        S System.Linq.IQueryProvider.Execute<S>(System.Linq.Expressions.Expression expression)
        {
            return (S)Execute(expression);
        }

        object System.Linq.IQueryProvider.Execute(System.Linq.Expressions.Expression expression)
        {
            return Execute(expression);
        }

        #endregion

        /// <summary>
        /// Gets the query text
        /// </summary>
        /// <param name="expression">The LINQ expression to parse</param>
        /// <returns>Returns the corresponding text form of the Query</returns>
        public abstract string GetQueryText(Expression expression);

        /// <summary>
        /// Executes the specified expression
        /// </summary>
        /// <param name="expression">The LINQ expression to execute</param>
        /// <returns>The value returned by the expression</returns>
        public abstract object Execute(Expression expression);

        /// <summary>
        /// Set a reference to the database on which the query has to be executed
        /// </summary>
        /// <param name="db">The database to perform query on</param>
        public abstract void SetDB(Client.DB db);        

        /// <summary>
        /// Set the name of the object on which the query is performed
        /// </summary>
        /// <param name="name">The name of the object</param>
        public abstract void SetTypeName(string name);

    }
}
