/*
 * Turns one raw query token into a typed token: a bracketed literal becomes a value, one-character
 * symbols and case-insensitive keywords become operations, NULL becomes a null value, and anything
 * else becomes a field reference. An optional "[c" suffix is cut off first, and the number parsed
 * from it travels into the resulting operation or function token as its culture code. The same
 * suffix on a name that is not an operation raises a query exception instead.
 * OperationToken.GetOperatorType then decides whether an operation type is wrapped as a function
 * or as an operator. Define is static and touches no fields, so calls share no state and need no
 * order.
 */
using Zentarix.Common;
using Zentarix.LogicalTable;

namespace SQLParser
{
    /// <summary>
    /// Maps one raw query token to a value, field, function or operator token; callers pass a
    /// non-empty token, since the first character is read without a length check.
    /// </summary>
    internal class TokenDefiner
    {
        /// <summary>
        /// The result comes from three exits: early returns for literals, NULL and field names, and
        /// a final wrap for operations. For example, "Name" has no suffix and is longer than one
        /// character, so it matches no keyword and becomes FieldToken("Name"). By contrast, "sum"
        /// upper-cases to "SUM" and reaches the final wrap as ArraySum.
        /// </summary>
        internal static SqlToken Define(string token)
        {
            // A leading bracket marks a literal value, so no culture suffix or keyword matching is
            // applied to it.
            if (token[0] == '[')
                return new ValueToken(token);
            // A "[c" suffix after the first character carries a culture code, as in "LIKE[c1033]";
            // the code starts two characters past the match.
            var ind = token.ToLower().IndexOf("[c");
            // Holds -1 when the token has no suffix, otherwise the value Utils.InternalParse
            // produces from the text after "[c".
            int cultureCode;

            // Index zero is excluded because a leading bracket has already returned, so only a
            // true suffix is stripped here.
            if (ind > 0)
            {
                // Parsing reads from index ind + 2 of the token before it is shortened, which is
                // why this call comes before the Substring below. For "abs[c7]", ind is 3 and
                // reading starts at index 5.
                Utils.InternalParse(token, ind + 2, out cultureCode);
                // Keyword and length checks below see only the stripped text, so "abs[c7]" is
                // matched as "ABS", and "+[c1]" is treated as the one-character "+".
                token = token.Substring(0, ind);
            }
            else cultureCode = -1;
            // Every switch branch that does not return assigns this, which satisfies definite
            // assignment before the final GetOperatorType call.
            RpnOperationType type;

            // One-character tokens are symbols; any other single character, such as a one-letter
            // name, becomes a field reference.
            if (token.Length == 1)
                switch (token[0])
                {
                    case '+': type = RpnOperationType.Add;
                        break;
                    case '-': type = RpnOperationType.Subtract;
                        break;
                    case '*': type = RpnOperationType.Multiply;
                        break;
                    case '/': type = RpnOperationType.Divide;
                        break;
                    case '%': type = RpnOperationType.Mod;
                        break;
                    // A single '~' is the unary BitwiseNot, while the two-character "~~" maps to
                    // BitwiseXor further down.
                    case '~': type = RpnOperationType.BitwiseNot;
                        break;
                    case '|': type = RpnOperationType.BitwiseOr;
                        break;
                    case '&': type = RpnOperationType.BitwiseAnd;
                        break;
                    // The symbol '!' and the keyword NOT yield the same Not operation.
                    case '!': type = RpnOperationType.Not;
                        break;
                    case '=': type = RpnOperationType.Equals;
                        break;
                    case '>': type = RpnOperationType.Greater;
                        break;
                    case '<': type = RpnOperationType.Less;
                        break;
                    // Parentheses and the comma are typed here like any operator, so they reach
                    // the same wrapping step at the end of the method.
                    case '(': type = RpnOperationType.LeftParenthesis;
                        break;
                    case ')': type = RpnOperationType.RightParenthesis;
                        break;
                    case ',': type = RpnOperationType.Comma;
                        break;
                    default:
                        // A one-character name keeps its text exactly, because the '@' and '#'
                        // rewriting only happens in the multi-character branch. For example, a
                        // lone "@" stays a field named "@".
                        return new FieldToken(token);
                }
            else
            {
                // Keywords match case-insensitively, but the unmodified token is kept for field
                // names in the default branch.
                switch (token.ToUpper())
                {
                    // "~~" and "^^" both give BitwiseXor, while the word XOR gives the logical
                    // Xor.
                    case "~~":
                        type = RpnOperationType.BitwiseXor;
                        break;
                    case "ABS":
                        type = RpnOperationType.Abs;
                        break;
                    case "ALL":
                        type = RpnOperationType.All;
                        break;
                    case "ANY":
                        type = RpnOperationType.Any;
                        break;
                    case ">>":
                        type = RpnOperationType.BitwiseRShift;
                        break;
                    case "<<":
                        type = RpnOperationType.BitwiseLShift;
                        break;
                    case "NOT":
                        type = RpnOperationType.Not;
                        break;
                    // Both spellings map to the same not-equal operator.
                    case "!=":
                    case "<>":
                        type = RpnOperationType.NotEquals;
                        break;
                    case ">=":
                        type = RpnOperationType.GreaterEquals;
                        break;
                    case "<=":
                        type = RpnOperationType.LessEquals;
                        break;
                    case "AND":
                        type = RpnOperationType.And;
                        break;
                    // The doubled symbols "&&" and "||" are logical And and Or, whereas the single
                    // '&' and '|' above are bitwise.
                    case "&&":
                        type = RpnOperationType.And;
                        break;
                    case "OR":
                        type = RpnOperationType.Or;
                        break;
                    case "||":
                        type = RpnOperationType.Or;
                        break;
                    case "XOR":
                        type = RpnOperationType.Xor;
                        break;
                    case "^^":
                        type = RpnOperationType.BitwiseXor;
                        break;
                    case "SQR":
                        type = RpnOperationType.Sqr;
                        break;
                    case "SQRT":
                        type = RpnOperationType.Sqrt;
                        break;
                    case "MAX":
                        type = RpnOperationType.Max;
                        break;
                    case "MIN":
                        type = RpnOperationType.Min;
                        break;
                    case "EXP":
                        type = RpnOperationType.Exp;
                        break;
                    case "POWER":
                        type = RpnOperationType.Power;
                        break;
                    case "LOG2":
                        type = RpnOperationType.Log2;
                        break;
                    case "LOG10":
                        type = RpnOperationType.Log10;
                        break;
                    case "LN":
                        type = RpnOperationType.Ln;
                        break;
                    case "SIN":
                        type = RpnOperationType.Sin;
                        break;
                    case "COS":
                        type = RpnOperationType.Cos;
                        break;
                    case "TAN":
                        type = RpnOperationType.Tan;
                        break;
                    case "CTN":
                        type = RpnOperationType.Ctn;
                        break;
                    case "SEC":
                        type = RpnOperationType.Sec;
                        break;
                    case "CSC":
                        type = RpnOperationType.Csc;
                        break;
                    case "ARCSIN":
                        type = RpnOperationType.Arcsin;
                        break;
                    case "ARCCOS":
                        type = RpnOperationType.Arccos;
                        break;
                    case "ARCTAN":
                        type = RpnOperationType.Arctan;
                        break;
                    case "ARCCTN":
                        type = RpnOperationType.Arcctn;
                        break;
                    case "SUBSTRING":
                        type = RpnOperationType.SubString;
                        break;
                    // STRLEN measures a string, while LEN further down maps to the array length
                    // operation.
                    case "STRLEN":
                        type = RpnOperationType.StringLength;
                        break;
                    case "LIKE":
                        type = RpnOperationType.Like;
                        break;
                    case "CONTAINS":
                        type = RpnOperationType.Contains;
                        break;
                    // Negated forms match only as one joined word. The separate tokens NOT and
                    // LIKE map to Not and Like each.
                    case "NOTLIKE":
                        type = RpnOperationType.NotLike;
                        break;
                    case "REGEX":
                        type = RpnOperationType.Regex;
                        break;
                    case "TOUPPER":
                        type = RpnOperationType.ToUpper;
                        break;
                    case "TOLOWER":
                        type = RpnOperationType.ToLower;
                        break;
                    case "BETWEEN":
                        type = RpnOperationType.Between;
                        break;
                    case "NOTBETWEEN":
                        type = RpnOperationType.NotBetween;
                        break;
                    case "IN":
                        type = RpnOperationType.In;
                        break;
                    case "NOTIN":
                        type = RpnOperationType.NotIn;
                        break;
                    // The keyword spelling matched here is EXIST; any other spelling falls to the
                    // default branch as a field name.
                    case "EXIST":
                        type = RpnOperationType.Exists;
                        break;
                    case "NOTEXIST":
                        type = RpnOperationType.NotExists;
                        break;
                    case "ALMOST":
                        type = RpnOperationType.Almost;
                        break;
                    case "TODAY":
                        type = RpnOperationType.Today;
                        break;
                    case "TRIM":
                        type = RpnOperationType.Trim;
                        break;
                    case "ADDDATE":
                        type = RpnOperationType.AddDate;
                        break;
                    case "ADDTIME":
                        type = RpnOperationType.AddTime;
                        break;
                    case "SUBDATE":
                        type = RpnOperationType.SubDate;
                        break;
                    case "SUBTIME":
                        type = RpnOperationType.SubTime;
                        break;
                    case "ARCONTAINS":
                        type = RpnOperationType.ArrayContains;
                        break;
                    case "ARRAYEQUALS":
                        type = RpnOperationType.ArrayEquals;
                        break;
                    // AVERAGE, MEDIAN, SUM and LEN all map to array operations rather than to
                    // scalar ones.
                    case "AVERAGE":
                        type = RpnOperationType.ArrayAverage;
                        break;
                    case "MEDIAN":
                        type = RpnOperationType.ArrayMedian;
                        break;
                    case "SUM":
                        type = RpnOperationType.ArraySum;
                        break;
                    case "LEN":
                        type = RpnOperationType.ArrayLen;
                        break;
                    // NULL becomes a value token holding null rather than a field named NULL.
                    case "NULL":
                        return new ValueToken(null);
                    default:
                        // A culture suffix on a name that is not an operation is rejected, because
                        // cultures apply to operations and not to fields.
                        if (ind > 0)
                            throw new QueryException(
                                QueryExceptionCode.WrongColumnSpec,
                                string.Format(Zentarix.LogicalTable.Text.CulturesShallBelongToOperationNotToTheField0, token));
                        // '@' stands for '>' and '#' for '<' inside field names, except that a
                        // name starting with '@' keeps all its '@' characters unchanged.
                        if (!token.StartsWith(@"@"))
                            token = token.Replace('@', '>');
                        // The '#' replacement applies to every multi-character name, including
                        // names that start with '@'. For example, "@a#b" becomes "@a<b", and
                        // "a@b#c" becomes "a>b<c".
                        token = token.Replace('#', '<');

                        // By this point the culture check has passed, so the field token carries
                        // no culture code, only the rewritten name.
                        return new FieldToken(token);
                }
            }

            // Functions and operators share one type enum, so the operator kind decides which
            // token class wraps it.
            if (OperationToken.GetOperatorType(type) == OperatorType.Functions)
                return new FunctionToken(type, cultureCode);
            // Every type that GetOperatorType does not report as a function lands here, including
            // parentheses and the comma. The culture code is -1 when no suffix was present.
            return new OperationToken(type, cultureCode);
        }

        /// <summary>
        /// Define is static, so an instance is never needed to call it, and this constructor does
        /// no setup.
        /// </summary>
        public TokenDefiner()
        {
        }
    }
}
