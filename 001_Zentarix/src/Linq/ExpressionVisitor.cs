using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using Zentarix.Client;

namespace Zentarix.Linq
{
    /// <summary>
    /// Base class that walks an expression tree and dispatches each node by its NodeType.
    /// Constants are visited together with the name of the member being read from them; a bare
    /// constant gets an empty name.
    /// </summary>
    internal abstract class ExpressionVisitor
    {
        /// <summary>
        /// Visits the expression; a null expression is returned as null.
        /// </summary>
        protected virtual Expression Visit(Expression exp)
        {
            if (exp == null)
            {
                return exp;
            }
            switch (exp.NodeType)
            {
                case ExpressionType.Negate:
                case ExpressionType.NegateChecked:
                case ExpressionType.Not:
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.ArrayLength:
                case ExpressionType.Quote:
                case ExpressionType.TypeAs:
                case ExpressionType.UnaryPlus:
                    return this.VisitUnary((UnaryExpression)exp);
                case ExpressionType.Add:
                case ExpressionType.AddChecked:
                case ExpressionType.Subtract:
                case ExpressionType.SubtractChecked:
                case ExpressionType.Multiply:
                case ExpressionType.MultiplyChecked:
                case ExpressionType.Divide:
                case ExpressionType.Modulo:
                case ExpressionType.Power:
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                case ExpressionType.ExclusiveOr:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.Coalesce:
                case ExpressionType.ArrayIndex:
                case ExpressionType.RightShift:
                case ExpressionType.LeftShift:
                    return this.VisitBinary((BinaryExpression)exp);
                case ExpressionType.Constant:
                    return this.VisitConstant((ConstantExpression)exp, string.Empty);
                case ExpressionType.Parameter:
                    return exp;
                case ExpressionType.MemberAccess:
                    return this.VisitMemberAccess((MemberExpression)exp);
                case ExpressionType.Call:
                    return this.VisitMethodCall((MethodCallExpression)exp);
                case ExpressionType.Lambda:
                    LambdaExpression lambda = (LambdaExpression)exp;
                    Expression body = this.Visit(lambda.Body);
                    return body != lambda.Body ? Expression.Lambda(lambda.Type, body, lambda.Parameters) : exp;
                case ExpressionType.New:
                    this.VisitExpressionList(((NewExpression)exp).Arguments);
                    return exp;
                case ExpressionType.NewArrayInit:
                case ExpressionType.NewArrayBounds:
                    this.VisitExpressionList(((NewArrayExpression)exp).Expressions);
                    return exp;
                case ExpressionType.Invoke:
                    this.VisitExpressionList(((InvocationExpression)exp).Arguments);
                    return exp;
                case ExpressionType.ListInit:
                    this.VisitExpressionList(((ListInitExpression)exp).Initializers.SelectMany(i => i.Arguments).ToList().AsReadOnly());
                    return exp;
                default:
                    throw new ZentarixException(string.Format("The expression type '{0}' is not supported", exp.NodeType));
            }
        }

        protected virtual Expression VisitUnary(UnaryExpression u)
        {
            Expression operand = this.Visit(u.Operand);
            if (operand != u.Operand)
            {
                return Expression.MakeUnary(u.NodeType, operand, u.Type, u.Method);
            }
            return u;
        }

        protected virtual Expression VisitBinary(BinaryExpression b)
        {
            Expression left = this.Visit(b.Left);
            Expression right = this.Visit(b.Right);
            if (left != b.Left || right != b.Right)
            {
                return Expression.MakeBinary(b.NodeType, left, right, b.IsLiftedToNull, b.Method);
            }
            return b;
        }

        /// <summary>
        /// Visits a constant. memberName is the name of the member read from the constant, or an
        /// empty string when the constant is used by itself; it is never null.
        /// </summary>
        protected virtual Expression VisitConstant(ConstantExpression c, string memberName)
        {
            return c;
        }

        protected virtual Expression VisitMemberAccess(MemberExpression m)
        {
            Expression exp = m.Expression != null && m.Expression.NodeType == ExpressionType.Constant
                ? this.VisitConstant((ConstantExpression)m.Expression, m.Member.Name)
                : this.Visit(m.Expression);
            if (exp != m.Expression)
            {
                return Expression.MakeMemberAccess(exp, m.Member);
            }
            return m;
        }

        protected virtual Expression VisitMethodCall(MethodCallExpression m)
        {
            Expression obj = this.Visit(m.Object);
            IEnumerable<Expression> args = this.VisitExpressionList(m.Arguments);
            if (obj != m.Object || args != m.Arguments)
            {
                return Expression.Call(obj, m.Method, args);
            }
            return m;
        }

        protected virtual ReadOnlyCollection<Expression> VisitExpressionList(ReadOnlyCollection<Expression> original)
        {
            List<Expression> list = null;
            for (int i = 0, n = original.Count; i < n; i++)
            {
                Expression p = this.Visit(original[i]);
                if (list != null)
                {
                    list.Add(p);
                }
                else if (p != original[i])
                {
                    list = new List<Expression>(n);
                    for (int j = 0; j < i; j++)
                    {
                        list.Add(original[j]);
                    }
                    list.Add(p);
                }
            }
            if (list != null)
            {
                return list.AsReadOnly();
            }
            return original;
        }
    }
}
