/*
 * Query provider that turns LINQ expressions into query text and runs finished query text against
 * a database. SetDB must be called before Execute; TypeName is stored but not read here.
 */
using System.Linq.Expressions;

namespace Zentarix.Linq
{
    class DbQueryProvider : QueryProvider
    {
        internal Client.DB db;

        internal string TypeName;

        #region Constructor
        public DbQueryProvider()
        {            
        }
        #endregion

        #region SetDB
        public override void SetDB(Client.DB db)
        {
            this.db = db;
        }
        #endregion

        #region SetTypeName
        public override void SetTypeName(string TypeName)
        {
            this.TypeName = TypeName;
        }
        #endregion

        #region GetQueryText
        public override string GetQueryText(Expression expression)
        {
            return Translate(expression);
        }
        #endregion

        #region Execute
        /// <summary>
        /// Only a constant expression holding the query string is run, through db. Any other
        /// expression returns null.
        /// </summary>
        public override object Execute(Expression expression)
        {
            ConstantExpression constant = (expression as ConstantExpression);
            if (constant != null)
                return db.ExecuteQuery((string)constant.Value);

            return null;
        }
        #endregion

        /// <summary>
        /// A new translator is created on each call, so no state carries over between translations.
        /// </summary>
        private string Translate(Expression expression)
        {
            return new QueryTranslator().Translate(expression);
        }
    }
}
