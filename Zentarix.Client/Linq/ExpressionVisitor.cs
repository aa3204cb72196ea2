/*
 * Sends each expression-tree node, by its NodeType, to one abstract hook per node kind, so a
 * subclass decides what unary, binary, constant, member-access and method-call nodes produce.
 * Visit handles the other kinds itself. Parameters pass through unchanged. A lambda is rebuilt
 * only when its body comes back as a different object. Constructor, array, invocation and
 * list-initializer nodes have their argument lists handed to VisitExpressionList, and the original
 * node is returned. Any other kind ends the walk with a ZentarixException.
 */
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
                // Parameters are returned as they are, so no hook is ever called for them.
                case ExpressionType.Parameter:
                    return exp;
                case ExpressionType.MemberAccess:
                    return this.VisitMemberAccess((MemberExpression)exp);
                case ExpressionType.Call:
                    return this.VisitMethodCall((MethodCallExpression)exp);
                case ExpressionType.Lambda:
                    LambdaExpression lambda = (LambdaExpression)exp;
                    Expression body = this.Visit(lambda.Body);
                    // The test is by reference. If the body hook returns the same object, the
                    // original lambda is kept. Otherwise a new lambda with the same delegate type
                    // and parameters wraps the new body.
                    return body != lambda.Body ? Expression.Lambda(lambda.Type, body, lambda.Parameters) : exp;
                case ExpressionType.New:
                    // The list that VisitExpressionList returns is discarded here and in the cases
                    // below. Any rewriting a subclass does in that hook therefore never reaches
                    // the result; only what the hook records while visiting has an effect.
                    this.VisitExpressionList(((NewExpression)exp).Arguments);
                    return exp;
                case ExpressionType.NewArrayInit:
                case ExpressionType.NewArrayBounds:
                    this.VisitExpressionList(((NewArrayExpression)exp).Expressions);
                    return exp;
                case ExpressionType.Invoke:
                    // Only the arguments go to the hook; the expression being invoked is not
                    // visited.
                    this.VisitExpressionList(((InvocationExpression)exp).Arguments);
                    return exp;
                case ExpressionType.ListInit:
                    // The arguments of every initializer are flattened into one read-only list.
                    // For example, new List<int> { 1, 2 } has two initializers of one argument
                    // each, giving a list of two constants.
                    this.VisitExpressionList(((ListInitExpression)exp).Initializers.SelectMany(i => i.Arguments).ToList().AsReadOnly());
                    return exp;
                default:
                    // Nodes such as Conditional land here, and the message names the kind, e.g.
                    // "The expression type 'Conditional' is not supported".
                    throw new ZentarixException(string.Format("The expression type '{0}' is not supported", exp.NodeType));
            }
        }

        protected abstract Expression VisitUnary(UnaryExpression u);

        protected abstract Expression VisitBinary(BinaryExpression b);

        /// <summary>
        /// Visits a constant. memberName is the name of the member read from the constant, or an
        /// empty string when the constant is used by itself; it is never null.
        /// </summary>
        protected abstract Expression VisitConstant(ConstantExpression c, string memberName);

        protected abstract Expression VisitMemberAccess(MemberExpression m);

        protected abstract Expression VisitMethodCall(MethodCallExpression m);

        /// <summary>
        /// Called with the arguments of New, NewArrayInit, NewArrayBounds, Invoke and ListInit
        /// nodes. It must accept an empty list, as a parameterless new T() produces.
        /// </summary>
        protected abstract ReadOnlyCollection<Expression> VisitExpressionList(ReadOnlyCollection<Expression> original);
    }
}
