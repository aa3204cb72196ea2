/*
 * Turns a LINQ expression tree into query text by walking it and appending to one StringBuilder.
 * Queryable calls produce the SELECT source, the WHERE filter and the ordering. Calls on Math,
 * DateTime, string, Enumerable and object become function-style or keyword text, and operators
 * become infix text parenthesized according to Rank. Ordering keys are moved onto a stack and the
 * builder is cleared before the source is visited, so Translate appends them last. Any node the
 * visitor does not handle throws ZentarixException. Translation state lives in the instance, so
 * one instance must not translate two expressions at the same time.
 */
using System;
using System.Text;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Zentarix.Client;

namespace Zentarix.Linq
{
    internal class QueryTranslator : ExpressionVisitor
    {
        /// <summary>
        /// Holds ordering fragments in reverse order of output; Translate pops all of them, so the
        /// stack is empty between calls.
        /// </summary>
        private Stack<string> parts;
        /// <summary>
        /// The output buffer every Visit method appends to; Translate replaces it on each call.
        /// </summary>
        private StringBuilder sb;

        internal QueryTranslator()
        {
            parts = new Stack<string>();
        }

        /// <summary>
        /// Visiting writes the source and its filters in order, while ordering fragments wait on
        /// the stack. Only after visiting are the fragments popped and appended.
        /// </summary>
        internal string Translate(Expression expression)
        {
            sb = new StringBuilder();
            this.Visit(expression);
            // The ORDER BY parts come after the source and its filters, each written once.
            while (parts.Count > 0)
            {
                sb.Append(parts.Pop());
            }
            return this.sb.ToString();
        }

        /// <summary>
        /// Queryable methods receive their lambdas wrapped in Quote nodes; this removes any number
        /// of those wrappers so the caller can cast the result to LambdaExpression.
        /// </summary>
        private static Expression StripQuotes(Expression e)
        {
            while (e.NodeType == ExpressionType.Quote)
            {
                e = ((UnaryExpression)e).Operand;
            }
            return e;
        }

        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            if (m.Method.DeclaringType == typeof(Queryable))
            {
                switch (m.Method.Name)
                {
                    // The source is visited first so the SELECT text precedes the filter. For
                    // example, Where(src, p => p.Age > 3) yields "SELECT Person WHERE Age > 3".
                    case "Where":
                        this.Visit(m.Arguments[0]);
                        sb.Append(" WHERE ");
                        LambdaExpression lambda = (LambdaExpression)StripQuotes(m.Arguments[1]);
                        this.Visit(lambda.Body);

                        return m;
                    // Everything written so far, the key included, is pushed and the builder is
                    // cleared before the inner source is visited. Trace for
                    // src.OrderBy(a).ThenBy(b): ThenBy pushes "b" and then ", ". OrderBy pushes "
                    // ORDER BY a". The source writes "SELECT T". Popping then appends " ORDER BY
                    // a", ", " and "b", giving "SELECT T ORDER BY a, b".
                    case "OrderBy":
                        sb.Append(" ORDER BY ");
                        LambdaExpression orderBy = (LambdaExpression)StripQuotes(m.Arguments[1]);
                        this.Visit(orderBy.Body);
                        parts.Push(sb.ToString());
                        sb.Remove(0, sb.Length);
                        return this.Visit(m.Arguments[0]);
                    // " DESC" is pushed before the key so that it pops, and is appended, right
                    // after it.
                    case "OrderByDescending":
                        sb.Append(" ORDER BY ");
                        LambdaExpression orderByDesc = (LambdaExpression)StripQuotes(m.Arguments[1]);
                        this.Visit(orderByDesc.Body);
                        parts.Push(" DESC");
                        parts.Push(sb.ToString());
                        sb.Remove(0, sb.Length);
                        return this.Visit(m.Arguments[0]);
                    // No ORDER BY keyword is written here. The key is pushed first and ", " last,
                    // so the comma pops before this key and separates it from the key that
                    // precedes it.
                    case "ThenBy":
                        LambdaExpression thenBy = (LambdaExpression)StripQuotes(m.Arguments[1]);
                        this.Visit(thenBy.Body);
                        parts.Push(sb.ToString());
                        parts.Push(", ");
                        sb.Remove(0, sb.Length);
                        return this.Visit(m.Arguments[0]);
                    // The push order " DESC", key, ", " pops as ", key DESC".
                    case "ThenByDescending":
                        LambdaExpression thenByDesc = (LambdaExpression)StripQuotes(m.Arguments[1]);
                        this.Visit(thenByDesc.Body);
                        parts.Push(" DESC");
                        parts.Push(sb.ToString());
                        parts.Push(", ");
                        sb.Remove(0, sb.Length);
                        return this.Visit(m.Arguments[0]);
                }
            }
            
            // Acos, Asin and Atan are renamed, and Pow becomes Power. Other Math methods keep
            // their names with comma-separated arguments, for example Math.Abs(x) becomes " Abs(x)
            // ".
            if (m.Method.DeclaringType==typeof(Math))
            {
                switch (m.Method.Name)
                {
                    case "Acos":
                        sb.Append ("Arccos(");
                        this.Visit(m.Arguments[0]);
                        sb.Append(") ");

                        return m;
                    case "Atan":
                        sb.Append("Arctan(");
                        this.Visit(m.Arguments[0]);
                        sb.Append(") ");

                        return m;
                    case "Asin":
                        sb.Append("Arcsin(");
                        this.Visit(m.Arguments[0]);
                        sb.Append(") ");

                        return m;
                    case "Log":
                        // Log(a, b) is written as Ln(a) / Ln(b).
                        sb.Append(m.Arguments.Count > 1 ? "(Ln(" : "Ln(");
                        this.Visit(m.Arguments[0]);
                        sb.Append(") ");
                        if (m.Arguments.Count > 1)
                        {
                            sb.Append("/ Ln(");
                            this.Visit(m.Arguments[1]);
                            sb.Append(")) ");
                        }

                        return m;
                    case "Pow":
                        sb.Append("Power(");
                        for (int i = 0; i < m.Arguments.Count; i++)
                        {
                            this.Visit(m.Arguments[i]);
                            if (i < m.Arguments.Count - 1)
                            {
                                sb.Append(",");
                            }
                        }
                        sb.Append(") ");

                        return m;
                    default:
                        sb.Append(string.Format(" {0}(", m.Method.Name));
                        for (int i = 0; i < m.Arguments.Count; i++)
                        {
                            this.Visit(m.Arguments[i]);
                            if (i < m.Arguments.Count - 1)
                            {
                                sb.Append(",");
                            }
                            
                        }
                        sb.Append(") ");

                        return m;
                }
            }
            // Date shifts map to AddDate(date, years, months, days) and time shifts to
            // AddTime(date, hours, minutes, seconds, milliseconds), with zeros in the unused
            // slots. For example, d.AddMonths(3) becomes "AddDate(d, 0, 3, 0)".
            if (m.Method.DeclaringType == typeof(DateTime))
            {
                switch (m.Method.Name)
                {
                    case "AddYears":
                        sb.Append("AddDate(");
                        this.Visit(m.Object);
                        sb.Append(", ");
                        this.Visit(m.Arguments[0]);
                        sb.Append(", 0, 0)");

                        return m;
                    case "AddMonths":
                        sb.Append("AddDate(");
                        this.Visit(m.Object);
                        sb.Append(", 0, ");
                        this.Visit(m.Arguments[0]);
                        sb.Append(", 0)");

                        return m;
                    case "AddDays":
                        sb.Append("AddDate(");
                        this.Visit(m.Object);
                        sb.Append(", 0, 0, ");
                        this.Visit(m.Arguments[0]);
                        sb.Append(")");

                        return m;
                    case "AddHours":
                        sb.Append("AddTime(");
                        this.Visit(m.Object);
                        sb.Append(", ");
                        this.Visit(m.Arguments[0]);
                        sb.Append(", 0, 0, 0)");

                        return m;
                    case "AddMinutes":
                        sb.Append("AddTime(");
                        this.Visit(m.Object);
                        sb.Append(", 0, ");
                        this.Visit(m.Arguments[0]);
                        sb.Append(", 0, 0)");

                        return m;
                    case "AddSeconds":
                        sb.Append("AddTime(");
                        this.Visit(m.Object);
                        sb.Append(", 0, 0, ");
                        this.Visit(m.Arguments[0]);
                        sb.Append(", 0)");

                        return m;
                    case "AddMilliseconds":
                        sb.Append("AddTime(");
                        this.Visit(m.Object);
                        sb.Append(", 0, 0, 0, ");
                        this.Visit(m.Arguments[0]);
                        sb.Append(")");

                        return m;
                    default:
                        sb.Append(string.Format(" {0}(", m.Method.Name));
                        for (int i = 0; i < m.Arguments.Count; i++)
                        {
                            this.Visit(m.Arguments[i]);
                            if (i < m.Arguments.Count - 1)
                            {
                                sb.Append(",");
                            }
                        }
                        sb.Append(") ");

                        return m;
                }
            }
            // Substring puts the instance first among the arguments: s.Substring(1, 2) becomes "
            // Substring(s,1,2)". Contains writes the instance before the call: s.Contains(x)
            // becomes "s Contains(x)". Any other string method is written with the instance as its
            // only argument.
            if (m.Method.DeclaringType == typeof(string))
            {
                switch (m.Method.Name)
                {
                    case "Substring":
                        sb.Append(string.Format(" {0}(", m.Method.Name));
                        this.Visit(m.Object);
                        sb.Append(",");
                        for (int i = 0; i < m.Arguments.Count; i++)
                        {
                            this.Visit(m.Arguments[i]);
                            if (i < m.Arguments.Count - 1)
                            {
                                sb.Append(",");
                            }
                        }
                        sb.Append(")");

                        return m;
                    case "Contains":
                        this.Visit(m.Object);
                        sb.Append(string.Format(" {0}(", m.Method.Name));
                        for (int i = 0; i < m.Arguments.Count; i++)
                        {
                            this.Visit(m.Arguments[i]);
                            if (i < m.Arguments.Count - 1)
                            {
                                sb.Append(",");
                            }
                        }
                        sb.Append(")");

                        return m;
                    default:
                        sb.Append(string.Format(" {0}(", m.Method.Name));
                        this.Visit(m.Object);
                        sb.Append(")");

                        return m;
                }
            }
            // Lambdas passed to Enumerable methods appear as plain Lambda nodes rather than Quote
            // nodes, so they are cast directly. The cast of the body to BinaryExpression throws
            // InvalidCastException when the lambda is not a comparison.
            if (m.Method.DeclaringType == typeof(Enumerable))
            {
                switch (m.Method.Name)
                {
                    case "All":
                        LambdaExpression all = (LambdaExpression)m.Arguments[1];

                        BinaryExpression allEx = (BinaryExpression)all.Body;
                        switch (allEx.NodeType.ToString())
                        {
                            // Only the right side of the comparison is written, so the element
                            // parameter has to be on the left. For example, tags.All(t => t ==
                            // "a") becomes "(tags) CONTAINS ALL ('a')".
                            case "Equal":
                                sb.Append("(");
                                this.Visit(m.Arguments[0]);
                                sb.Append(") CONTAINS ALL (");
                                this.Visit(allEx.Right);
                                sb.Append(")");

                                return m;
                            case "NotEqual":
                                sb.Append("(");
                                this.Visit(m.Arguments[0]);
                                sb.Append(") NOT CONTAINS ALL (");
                                this.Visit(allEx.Right);
                                sb.Append(")");

                                return m;
                            default:
                                sb.Append(" ALL ");
                                this.Visit(m.Arguments[0]);
                                this.Visit(m.Arguments[1]);

                                return m;
                        }

                    // For Equal, the operands are reversed compared with All: tags.Any(t => t ==
                    // "a") becomes "('a') CONTAINS ANY (tags)". NotEqual becomes "NOT ((tags)
                    // CONTAINS ALL ('a'))".
                    case "Any":
                        LambdaExpression any = (LambdaExpression)m.Arguments[1];

                        BinaryExpression anyEx = (BinaryExpression)any.Body;
                        switch (anyEx.NodeType.ToString())
                        {
                            case "Equal":
                                sb.Append("(");
                                this.Visit(anyEx.Right);
                                sb.Append(") CONTAINS ANY (");
                                this.Visit(m.Arguments[0]);
                                sb.Append(")");

                                return m;
                            case "NotEqual":
                                sb.Append("NOT ((");
                                this.Visit(m.Arguments[0]);
                                sb.Append(") CONTAINS ALL (");
                                this.Visit(anyEx.Right);
                                sb.Append("))");

                                return m;
                            default:
                                sb.Append(" ANY ");
                                this.Visit(m.Arguments[0]);
                                this.Visit(m.Arguments[1]);

                                return m;
                        }

                    // Min, Max, Average and Sum write only the source argument, for example " Max
                    // (Scores)"; a selector argument, if present, is not written.
                    case "Min":
                        sb.Append(string.Format(" {0} (", m.Method.Name));
                        this.Visit(m.Arguments[0]);
                        sb.Append(")");

                        return m;
                    case "Max":
                        sb.Append(string.Format(" {0} (", m.Method.Name));
                        this.Visit(m.Arguments[0]);
                        sb.Append(")");

                        return m;
                    case "Average":
                        sb.Append(string.Format(" {0} (", m.Method.Name));
                        this.Visit(m.Arguments[0]);
                        sb.Append(")");

                        return m;
                    case "Sum":
                        sb.Append(string.Format(" {0} (", m.Method.Name));
                        this.Visit(m.Arguments[0]);
                        sb.Append(")");

                        return m;
                    // Count is written as "Len (source)"; a predicate argument, if present, is not
                    // written.
                    case "Count":
                        sb.Append("Len (");
                        this.Visit(m.Arguments[0]);
                        sb.Append(")");

                        return m;
                    // Only the source is written.
                    case "OfType":
                        this.Visit(m.Arguments[0]);

                        return m;
                    // Any other Enumerable method is written in infix form, first argument, name,
                    // second argument: for example Contains(list, x) becomes "list Contains x".
                    default:
                        this.Visit(m.Arguments[0]);
                        sb.Append(string.Format(" {0} ", m.Method.Name));
                        this.Visit(m.Arguments[1]);

                        return m;
                }
            }

            // a.Equals(b) becomes "a = b". Any other object method returns without writing
            // anything.
            if (m.Method.DeclaringType == typeof(object))
            {
                switch (m.Method.Name)
                {
                    case "Equals":
                        this.Visit(m.Object);
                        sb.Append(" = ");
                        this.Visit(m.Arguments[0]);
                        return m;
                    default:
                        return m;
                }
            }

            // Calls whose declaring type matched none of the cases above end here.
            throw new ZentarixException(string.Format("The method '{0}' is not supported", m.Method.Name));
        }

        /// <summary>
        /// Convert writes nothing, so casts disappear from the text. Negate parenthesizes an
        /// operand that binds more loosely: for -(a + b), Rank 5 &lt; 7 gives " -(a + b)".
        /// </summary>
        protected override Expression VisitUnary(UnaryExpression u)
        {
            switch (u.NodeType)
            {
                case ExpressionType.Not:
                    sb.Append(" NOT (");
                    this.Visit(u.Operand);
                    sb.Append(")");
                    break;
                case ExpressionType.Convert:
                    this.Visit(u.Operand);
                    break;
                case ExpressionType.Negate:
                    sb.Append(" -");
                    this.VisitOperand(u.Operand, Rank(u.Operand) < Rank(u));
                    break;
                case ExpressionType.ArrayLength:
                    // The operand is written first and then wrapped in place, so arr.Length
                    // becomes "Len(arr)" at the position where the operand started.
                    int start = sb.Length;
                    this.Visit(u.Operand);
                    BackwardsWrap(sb, start, "Len");
                    break;
                default:
                    throw new ZentarixException(string.Format("The unary operator '{0}' is not supported", u.NodeType));
            }
            
            return u;
        }

        protected override Expression VisitBinary(BinaryExpression b)
        {
            // The left operand is parenthesized only when it binds strictly more loosely, and the
            // right operand also when it binds equally. This keeps left-associative grouping: (a -
            // b) - c becomes "a - b - c", while a - (b - c) keeps its parentheses. Bitwise And and
            // Or are written with the same keywords as AndAlso and OrElse.
            this.VisitOperand(b.Left, Rank(b.Left) < Rank(b));
            switch (b.NodeType)
            {
                case ExpressionType.And:
                    sb.Append(" AND ");
                    break;
                case ExpressionType.Or:
                    sb.Append(" OR ");
                    break;
                case ExpressionType.Equal:
                    sb.Append(" = ");
                    break;
                case ExpressionType.NotEqual:
                    sb.Append(" <> ");
                    break;
                case ExpressionType.LessThan:
                    sb.Append(" < ");
                    break;
                case ExpressionType.LessThanOrEqual:
                    sb.Append(" <= ");
                    break;
                case ExpressionType.GreaterThan:
                    sb.Append(" > ");
                    break;
                case ExpressionType.GreaterThanOrEqual:
                    sb.Append(" >= ");
                    break;
                case ExpressionType.AndAlso:
                    sb.Append(" AND ");
                    break;
                case ExpressionType.Add:
                    sb.Append(" + ");
                    break;
                case ExpressionType.Subtract:
                    sb.Append(" - ");
                    break;
                case ExpressionType.Multiply:
                    sb.Append(" * ");
                    break;
                case ExpressionType.Divide:
                    sb.Append(" / ");
                    break;
                case ExpressionType.OrElse:
                    sb.Append(" OR ");
                    break;
                case ExpressionType.RightShift:
                    sb.Append(" >> ");
                    break;
                case ExpressionType.LeftShift:
                    sb.Append(" << ");
                    break;
                // ArrayIndex and every operator not listed above throw.
                case ExpressionType.ArrayIndex:
                default:
                    throw new ZentarixException(string.Format("The binary operator '{0}' is not supported", b.NodeType)); 
            }

            this.VisitOperand(b.Right, Rank(b.Right) <= Rank(b));
            return b;
        }

        /// <summary>
        /// MemberName selects which field or property to read when the constant is an object
        /// holding captured variables.
        /// </summary>
        protected override Expression VisitConstant(ConstantExpression c, string MemberName)
        {
            // The root query constant becomes the SELECT clause with the element type's name, for
            // example "SELECT Person".
            IQueryable q = c.Value as IQueryable;
            if (q != null)
            {
                sb.Append("SELECT ");
                sb.Append(q.ElementType.Name);
            }
            else if (c.Value == null)
            {
                sb.Append("NULL");
            }
            else
            {
                switch (Type.GetTypeCode(c.Value.GetType()))
                {
                    // StringBuilder.Append(bool) writes "True" or "False".
                    case TypeCode.Boolean:
                        sb.Append((bool)c.Value);
                        break;
                    case TypeCode.String:
                        sb.Append("'");
                        // Single quotes are doubled inside the literal, so O'Brien becomes
                        // 'O''Brien'.
                        sb.Append(((string)c.Value).Replace("'", "''"));
                        sb.Append("'");
                        break;
                    case TypeCode.Object:
                        // Captured variables are read from the holder object as a field first and
                        // then as a property. If neither exists, nothing is written.
                        System.Reflection.FieldInfo fInfo = c.Value.GetType().GetField(MemberName, System.Reflection.BindingFlags.Instance 
                            | System.Reflection.BindingFlags.Public
                            | System.Reflection.BindingFlags.NonPublic);
                        if (fInfo != null) AppendValue(fInfo.GetValue(c.Value));
                        else
                        {
                            System.Reflection.PropertyInfo propInfo = c.Value.GetType().GetProperty(MemberName, System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.Public
                            | System.Reflection.BindingFlags.NonPublic);
                            if (propInfo != null) AppendValue(propInfo.GetValue(c.Value, null));
                        }
                        break;
                    case TypeCode.DBNull:
                        sb.Append(c.Value);
                        break;
                    default:
                        // The invariant culture keeps a decimal point under every culture, so 1.5
                        // is always written "1.5".
                        sb.Append(Convert.ToString(c.Value, System.Globalization.CultureInfo.InvariantCulture));
                        break;
                }
            }
            return c;
        }

        protected override Expression VisitMemberAccess(MemberExpression m)
        {
            if (m.Expression != null)
            {
                switch (m.Expression.NodeType)
                {
                    // A member of the lambda parameter is written as its bare name: p.Age becomes
                    // "Age".
                    case ExpressionType.Parameter:
                        sb.Append(m.Member.Name);
                        return m;
                    case ExpressionType.MemberAccess:
                        // A member named UID is written as " $ID " only when it is reached through
                        // another member, as in p.Ref.UID; p.UID takes the Parameter path and is
                        // written "UID".
                        if (m.Member.Name == "UID")
                        {
                            sb.Append(" $ID ");
                            return m;
                        }

                        // A member of a captured object is read here and written as its value.
                        Expression root = m.Expression;
                        while (root is MemberExpression) root = ((MemberExpression)root).Expression;
                        if (root is ConstantExpression)
                        {
                            // The chain starts at a constant, so the whole access is compiled and
                            // run to get its current value, which is written as a literal. For
                            // example, a captured filter.Name becomes 'Bob'.
                            AppendValue(Expression.Lambda(m).Compile().DynamicInvoke());
                            return m;
                        }

                        // The position is recorded before the inner expression is visited, so
                        // string Length can be wrapped after the fact: p.Name.Length becomes
                        // "StrLen(Name)". Any other nested member is written as "inner.Member".
                        int start = sb.Length;
                        var result = this.Visit(m.Expression);
                        if (m.Member.Name == "Length" && m.Member.DeclaringType == typeof(string))
                        {
                            BackwardsWrap(sb, start, "StrLen");
                            return result;
                        }
                        sb.Append(".");
                        sb.Append(m.Member.Name);

                        return result;
                    case ExpressionType.Constant:
                        // A captured local is a field of a compiler-generated holder constant;
                        // passing the member name makes VisitConstant write that field's value.
                        VisitConstant((ConstantExpression)m.Expression, m.Member.Name);
                        return m;
                    case ExpressionType.Call:
                        // A member of a call result is handled the same way: s.Substring(1).Length
                        // becomes "StrLen( Substring(s,1))".
                        int callStart = sb.Length;
                        var resultCall = this.Visit(m.Expression);

                        if (m.Member.Name == "Length" && m.Member.DeclaringType == typeof(string))
                        {
                            BackwardsWrap(sb, callStart, "StrLen");
                            return resultCall;
                        }

                        sb.Append(".");
                        sb.Append(m.Member.Name);

                        return resultCall;
                }
            }
            else
            {
                // Of the static members, only one named Now is supported, and it is written as
                // "today()". Every other static member falls through to the exception.
                if (m.Member.Name == "Now")
                {
                    var result = this.Visit(m.Expression);

                    sb.Append("today()");

                    return result;
                }
            }

            throw new ZentarixException(string.Format("The member '{0}' is not supported", m.Member.Name));
        }

        protected override ReadOnlyCollection<Expression> VisitExpressionList(ReadOnlyCollection<Expression> original)
        {
            List<Expression> list = null;
            // The list is written as "(a, b, c)". A new collection is built only when a visit
            // returns a different node; earlier items are copied into it at that point, and
            // otherwise the original collection is returned unchanged.
            sb.Append("(");
            for (int i = 0, n = original.Count; i < n; i++)
            {
                Expression p = this.Visit(original[i]);
                if (i != n-1)
                {
                    sb.Append(", ");
                }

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
            sb.Append(")");
            if (list != null)
            {
                return list.AsReadOnly();
            }
            return original;
        }

        /// <summary>
        /// Wraps the text written since start in a call to methodName.
        /// </summary>
        private void BackwardsWrap(StringBuilder sb, int start, string methodName)
        {
            // Example: sb holds "a = " and start is 4; visiting writes "Tags", and the insert
            // produces "a = Len(Tags)". The insert has to happen after the operand is written,
            // because the wrapper name depends on what was visited.
            sb.Insert(start, methodName + "(");
            sb.Append(")");
        }

        /// <summary>
        /// Visits an operand, in parentheses when it binds more loosely than its operator.
        /// </summary>
        private void VisitOperand(Expression operand, bool group)
        {
            if (group) sb.Append("(");
            this.Visit(operand);
            if (group) sb.Append(")");
        }

        /// <summary>
        /// Binding strength of an operator, from OR (1) up to operands and unary operators (7).
        /// </summary>
        private static int Rank(Expression e)
        {
            switch (e.NodeType)
            {
                // A cast takes the rank of its operand, matching VisitUnary, which writes casts as
                // nothing. For example, (long)(a + b) ranks 5, so it is still parenthesized inside
                // a multiplication.
                case ExpressionType.Convert:
                    return Rank(((UnaryExpression)e).Operand);
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    return 1;
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    return 2;
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                    return 3;
                case ExpressionType.LeftShift:
                case ExpressionType.RightShift:
                    return 4;
                case ExpressionType.Add:
                case ExpressionType.Subtract:
                    return 5;
                case ExpressionType.Multiply:
                case ExpressionType.Divide:
                    return 6;
                default:
                    return 7;
            }
        }

        /// <summary>
        /// Appends a value read from a captured variable the way a literal of that value is written:
        /// a string quoted with its quotes doubled, a date as a quoted string the server parses, an
        /// enum as its number, a number with a decimal point whatever the culture.
        /// </summary>
        private void AppendValue(object value)
        {
            // Enums are written with format "D" as their underlying number, and a bool falls
            // through to Convert.ToString and becomes "True" or "False".
            if (value == null) sb.Append("NULL");
            else if (value is string) sb.Append("'").Append(((string)value).Replace("'", "''")).Append("'");
            else if (value is DateTime) sb.Append("'").Append(((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture)).Append("'");
            else if (value is Enum) sb.Append(((Enum)value).ToString("D"));
            else sb.Append(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
