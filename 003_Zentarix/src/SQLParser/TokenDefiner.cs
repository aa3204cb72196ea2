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
        internal static SqlToken Define(string token)
        {
            // A leading bracket marks a literal value, so no culture suffix or keyword matching is
            // applied to it.
            if (token[0] == '[')
                return new ValueToken(token);
            // A "[c" suffix after the first character carries a culture code, as in "LIKE[c1033]";
            // the code starts two characters past the match.
            var ind = token.ToLower().IndexOf("[c");
            int cultureCode;

            // Index zero is excluded because a leading bracket has already returned, so only a
            // true suffix is stripped here.
            if (ind > 0)
            {
                Utils.InternalParse(token, ind + 2, out cultureCode);
                token = token.Substring(0, ind);
            }
            else cultureCode = -1;
            RpnOperationType type;
            var l = token.Length;

            // One-character tokens are symbols; any other single character, such as a one-letter
            // name, becomes a field reference.
            if (l == 1)
                switch (token[0])
                {
                    case '+': type = RpnOperationType.OpAddition;
                        break;
                    case '-': type = RpnOperationType.OpSubstraction;
                        break;
                    case '*': type = RpnOperationType.OpMult;
                        break;
                    case '/': type = RpnOperationType.OpDiv;
                        break;
                    case '%': type = RpnOperationType.OpMod;
                        break;
                    case '~': type = RpnOperationType.OpBitwiseComplement;
                        break;
                    case '|': type = RpnOperationType.OpBitwiseOr;
                        break;
                    case '&': type = RpnOperationType.OpBitwiseAnd;
                        break;
                    case '!': type = RpnOperationType.OpNot;
                        break;
                    case '=': type = RpnOperationType.OpEqual;
                        break;
                    case '>': type = RpnOperationType.OpGreater;
                        break;
                    case '<': type = RpnOperationType.OpLess;
                        break;
                    case '(': type = RpnOperationType.OpInputBracket;
                        break;
                    case ')': type = RpnOperationType.OpOutputBracket;
                        break;
                    case ',': type = RpnOperationType.OpCommaDelimeter;
                        break;
                    default:
                        return new FieldToken(token);
                }
            else
            {
                // Keywords match case-insensitively, but the unmodified token is kept for field
                // names in the default branch.
                var s = token.ToUpper();

                switch (s)
                {
                    case "~~":
                        type = RpnOperationType.OpBitwiseXor;
                        break;
                    case "ABS":
                        type = RpnOperationType.OpAbs;
                        break;
                    case "ALL":
                        type = RpnOperationType.OpAll;
                        break;
                    case "ANY":
                        type = RpnOperationType.OpAny;
                        break;
                    case ">>":
                        type = RpnOperationType.OpRightShift;
                        break;
                    case "<<":
                        type = RpnOperationType.OpLeftShift;
                        break;
                    case "NOT":
                        type = RpnOperationType.OpNot;
                        break;
                    // Both spellings map to the same not-equal operator.
                    case "!=":
                    case "<>":
                        type = RpnOperationType.OpNotEqual;
                        break;
                    case ">=":
                        type = RpnOperationType.OpGreaterEqual;
                        break;
                    case "<=":
                        type = RpnOperationType.OpLessEqual;
                        break;
                    case "AND":
                        type = RpnOperationType.OpAnd;
                        break;
                    case "&&":
                        type = RpnOperationType.OpAnd;
                        break;
                    case "OR":
                        type = RpnOperationType.OpOr;
                        break;
                    case "||":
                        type = RpnOperationType.OpOr;
                        break;
                    case "XOR":
                        type = RpnOperationType.OpXor;
                        break;
                    case "^^":
                        type = RpnOperationType.OpBitwiseExclusiveOr;
                        break;
                    case "SQR":
                        type = RpnOperationType.OpSqr;
                        break;
                    case "SQRT":
                        type = RpnOperationType.OpSqrt;
                        break;
                    case "MAX":
                        type = RpnOperationType.OpMax;
                        break;
                    case "MIN":
                        type = RpnOperationType.OpMin;
                        break;
                    case "EXP":
                        type = RpnOperationType.OpExp;
                        break;
                    case "POWER":
                        type = RpnOperationType.OpPow;
                        break;
                    case "LOG2":
                        type = RpnOperationType.OpLog2;
                        break;
                    case "LOG10":
                        type = RpnOperationType.OpLog1O;
                        break;
                    case "LN":
                        type = RpnOperationType.OpLn;
                        break;
                    case "SIN":
                        type = RpnOperationType.OpSin;
                        break;
                    case "COS":
                        type = RpnOperationType.OpCos;
                        break;
                    case "TAN":
                        type = RpnOperationType.OpTan;
                        break;
                    case "CTN":
                        type = RpnOperationType.OpCotan;
                        break;
                    case "SEC":
                        type = RpnOperationType.OpSec;
                        break;
                    case "CSC":
                        type = RpnOperationType.OpCsec;
                        break;
                    case "ARCSIN":
                        type = RpnOperationType.OpArcSin;
                        break;
                    case "ARCCOS":
                        type = RpnOperationType.OpArcCos;
                        break;
                    case "ARCTAN":
                        type = RpnOperationType.OpArcTan;
                        break;
                    case "ARCCTN":
                        type = RpnOperationType.OpArcCotan;
                        break;
                    case "SUBSTRING":
                        type = RpnOperationType.OpSubstring;
                        break;
                    case "STRLEN":
                        type = RpnOperationType.OpStrlen;
                        break;
                    case "LIKE":
                        type = RpnOperationType.OpLike;
                        break;
                    case "CONTAINS":
                        type = RpnOperationType.OpContains;
                        break;
                    case "NOTLIKE":
                        type = RpnOperationType.OpNotLike;
                        break;
                    case "REGEX":
                        type = RpnOperationType.OpRegEx;
                        break;
                    case "TOUPPER":
                        type = RpnOperationType.OpToupper;
                        break;
                    case "TOLOWER":
                        type = RpnOperationType.OpTolower;
                        break;
                    case "BETWEEN":
                        type = RpnOperationType.OpBetween;
                        break;
                    case "NOTBETWEEN":
                        type = RpnOperationType.OpNotBetween;
                        break;
                    case "IN":
                        type = RpnOperationType.OpIn;
                        break;
                    case "NOTIN":
                        type = RpnOperationType.OpNotIn;
                        break;
                    case "EXIST":
                        type = RpnOperationType.OpExist;
                        break;
                    case "NOTEXIST":
                        type = RpnOperationType.OpNotExist;
                        break;
                    case "ALMOST":
                        type = RpnOperationType.OpApproximately;
                        break;
                    case "TODAY":
                        type = RpnOperationType.OpToday;
                        break;
                    case "TRIM":
                        type = RpnOperationType.OpTrim;
                        break;
                    case "ADDDATE":
                        type = RpnOperationType.OpDateAdd;
                        break;
                    case "ADDTIME":
                        type = RpnOperationType.OpTimeAdd;
                        break;
                    case "SUBDATE":
                        type = RpnOperationType.OpDateSubtract;
                        break;
                    case "SUBTIME":
                        type = RpnOperationType.OpTimeSubtract;
                        break;
                    case "ARCONTAINS":
                        type = RpnOperationType.OpArContains;
                        break;
                    case "ARRAYEQUALS":
                        type = RpnOperationType.OpArrayEquals;
                        break;
                    case "AVERAGE":
                        type = RpnOperationType.OpAvr;
                        break;
                    case "MEDIAN":
                        type = RpnOperationType.OpMedian;
                        break;
                    case "SUM":
                        type = RpnOperationType.OpSum;
                        break;
                    case "LEN":
                        type = RpnOperationType.OpLength;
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
                        token = token.Replace('#', '<');
                        var ft = new FieldToken(token);

                        return ft;
                }
            }

            // Functions and operators share one type enum, so the operator kind decides which
            // token class wraps it.
            if (OperationToken.IsOperation(type) == OperatorType.Functions)
                return new FunctionToken(type, cultureCode);
            return new OperationToken(type, cultureCode);
        }

        public TokenDefiner()
        {
        }
    }
}
