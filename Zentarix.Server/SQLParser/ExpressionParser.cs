using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using LogicalTableSearch;
using Zentarix.Client;
using Zentarix.Common;

namespace SQLParser
{
    /// <summary>
    /// Turns the text of a WHERE clause, of one ORDER BY key or of a JOIN condition into the RPN
    /// chain that Condition holds and RpnCalculator evaluates. The text is cut into tokens,
    /// TokenDefiner makes each one a value, field, function or operation token, and the operations
    /// are ordered by their OperatorType (shunting-yard).
    /// </summary>
    /// <remarks>
    /// The chain follows the way RpnCalculator pops its stack:
    /// operands come in the order of the text, the operation after them ("a + b * c" gives
    /// a b c * +, "x BETWEEN a AND b" gives x a b BETWEEN, a function gets its arguments in the
    /// order written). IN, NOTIN, a CONTAINS between lists and the variadic array functions take a
    /// count value right before the operation: the number of items of the left list in bits 8-15
    /// and the number of all items in the low byte ("x IN (1, 2)" gives x 1 2 0x103 IN).
    /// LIKE, NOTLIKE and REGEX with a string constant become an RpnStaticRegexOperation holding the
    /// pattern, after the tested value alone; with any other pattern an RpnDynamicRegexOperation
    /// after the tested value and the pattern. ANY and ALL before an operand set the
    /// ArraySearcherMethod of its field, and after IN or CONTAINS the way the lists are compared.
    /// </remarks>
    internal static class ExpressionParser
    {
        /// <summary>
        /// A culture tag put before an ORDER BY key, such as [cen-US]; the group culture is the
        /// culture name. Operations take their culture as a number instead, as in LIKE[c1033].
        /// </summary>
        internal static readonly Regex CulturePattern =
            new Regex(@"\[c(?<culture>[a-zA-Z]{2,3}(-[a-zA-Z0-9]+)*)\]", RegexOptions.Compiled);

        /// <summary>
        /// A string constant in single quotes, where two quotes stand for one.
        /// </summary>
        internal static readonly Regex StringPattern =
            new Regex(@"(?<string>\'(('')|[^\'])*\')", RegexOptions.Compiled);

        // One token a call, after any white space: a culture tag for the token before it, a
        // constant already put aside ("[s1"), a number, a name or an operator.
        private static readonly Regex TokenPattern = new Regex(
            @"\G\s*((?<culture>\[c\d+\])|(?<constant>\[[sdb]\d+)|(?<number>\d+(\.\d+)?([eE][-+]?\d+)?)|(?<name>[\w$@#][\w$@#.]*)|(?<op>&&|\|\||<<|>>|~~|\^\^|!=|<>|>=|<=|==|[-+*/%~|&!=<>(),]))",
            RegexOptions.Compiled);

        private const int UnaryPrecedence = 100;
        private const int NotPrecedence = 25;

        /// <summary>
        /// Not read by the parser yet; kept for QueryParser.Options.
        /// </summary>
        internal static ParserOptions Options { get; set; }

        /// <summary>
        /// Parses an expression into its RPN chain.
        /// </summary>
        /// <param name="expression">The expression text</param>
        /// <param name="normalizedText">The tokens of the expression, one space apart, with the
        /// constants as their " [sN" style placeholders</param>
        /// <param name="stringValues">The string constants the caller has already put aside as
        /// " [sN " in the text, by N; null when the text still holds its quoted strings</param>
        /// <param name="normalized">True when the expression uses ALMOST, whose distances are
        /// sorted on</param>
        internal static List<RpnItem> Parse(string expression, out string normalizedText,
            Dictionary<int, RpnStringValue> stringValues, out bool normalized)
        {
            var strings = stringValues ?? new Dictionary<int, RpnStringValue>();
            int stringCount = 0;
            foreach (int key in strings.Keys)
            {
                if (key > stringCount)
                    stringCount = key;
            }
            string text = StringPattern.Replace(expression, delegate(Match stringConst)
            {
                string s = stringConst.Value;
                strings[++stringCount] = new RpnStringValue(s.Substring(1, s.Length - 2).Replace("''", "'"));
                return string.Format(" [s{0} ", stringCount);
            });

            var constants = new Dictionary<int, RpnValueItem>();
            List<string> tokens = Tokenize(text, constants, expression);
            normalizedText = string.Join(" ", tokens.ToArray());

            var builder = new RpnBuilder(expression, tokens, strings, constants);
            List<RpnItem> result = builder.Build();
            normalized = builder.Normalized;
            return result;
        }

        /// <summary>
        /// Writes the C# name of a generic argument type, such as int, as the CLR type name
        /// (Int32) under which the type is registered; other names are returned unchanged.
        /// </summary>
        internal static string GenericTypeConversion(string typeName)
        {
            switch (typeName)
            {
                case "bool":
                    return "Boolean";
                case "byte":
                    return "Byte";
                case "sbyte":
                    return "SByte";
                case "char":
                    return "Char";
                case "short":
                    return "Int16";
                case "ushort":
                    return "UInt16";
                case "int":
                    return "Int32";
                case "uint":
                    return "UInt32";
                case "long":
                    return "Int64";
                case "ulong":
                    return "UInt64";
                case "float":
                    return "Single";
                case "double":
                    return "Double";
                case "decimal":
                    return "Decimal";
                case "string":
                    return "String";
                case "object":
                    return "Object";
                default:
                    return typeName;
            }
        }

        private static QueryException SyntaxError(string expression)
        {
            return new QueryException(QueryExceptionCode.SyntaxError,
                string.Format(Zentarix.LogicalTable.Text.SyntaxOf0IsCorrupted, expression.Trim()));
        }

        /// <summary>
        /// Cuts the text into the tokens TokenDefiner takes. Numbers and the words TRUE and FALSE
        /// are put into constants and replaced by "[dN" and "[bN"; a culture tag is joined to the
        /// token before it.
        /// </summary>
        private static List<string> Tokenize(string text, Dictionary<int, RpnValueItem> constants, string expression)
        {
            var tokens = new List<string>();
            int position = 0;
            Match match;
            while ((match = TokenPattern.Match(text, position)).Success)
            {
                position = match.Index + match.Length;
                if (match.Groups["culture"].Success)
                {
                    if (tokens.Count == 0)
                        throw SyntaxError(expression);
                    tokens[tokens.Count - 1] += match.Groups["culture"].Value;
                }
                else if (match.Groups["number"].Success)
                {
                    constants[constants.Count + 1] = ParseNumber(match.Groups["number"].Value);
                    tokens.Add("[d" + constants.Count);
                }
                else if (match.Groups["name"].Success)
                {
                    string name = match.Groups["name"].Value;
                    if (name.Equals("true", StringComparison.OrdinalIgnoreCase) || name.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        constants[constants.Count + 1] = new RpnBoolValue(name.Length == 4);
                        tokens.Add("[b" + constants.Count);
                    }
                    else
                        tokens.Add(name);
                }
                else if (match.Groups["constant"].Success)
                    tokens.Add(match.Groups["constant"].Value);
                else
                    tokens.Add(match.Groups["op"].Value == "==" ? "=" : match.Groups["op"].Value);
            }
            if (text.Substring(position).Trim().Length != 0)
                throw SyntaxError(expression);
            return tokens;
        }

        private static RpnNumericValue ParseNumber(string number)
        {
            long longValue;
            ulong ulongValue;
            if (long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out longValue))
                return new RpnNumericValue(longValue);
            if (ulong.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out ulongValue))
                return new RpnNumericValue(ulongValue);
            return new RpnNumericValue(double.Parse(number, NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        private enum PendingKind
        {
            Operator,
            Prefix,
            Searcher,
            Bracket
        }

        /// <summary>
        /// An entry of the operator stack: an operation waiting for its operands, ANY or ALL
        /// waiting for its field, or an open bracket.
        /// </summary>
        private sealed class Pending
        {
            public PendingKind Kind;
            public RpnOperation Operation;
            public int Precedence;
            // brackets: the function whose arguments they hold, and the number of those read
            public FunctionToken Function;
            public int Arguments;
            // BETWEEN before its AND
            public bool AwaitsAnd;
            // ANY or ALL, for Searcher entries and for IN and CONTAINS
            public ArraySearcher Searcher;
            // NOT CONTAINS
            public bool Negated;
        }

        /// <summary>
        /// An operand of the chain being built: where its items start in the output and how many
        /// values it stands for (more than one for a list in brackets).
        /// </summary>
        private struct Operand
        {
            public int Start;
            public int Size;

            public Operand(int start, int size)
            {
                Start = start;
                Size = size;
            }
        }

        private sealed class RpnBuilder
        {
            private readonly string expression;
            private readonly List<string> tokens;
            private readonly Dictionary<int, RpnStringValue> strings;
            private readonly Dictionary<int, RpnValueItem> constants;
            private readonly List<RpnItem> output = new List<RpnItem>();
            private readonly Stack<Pending> pending = new Stack<Pending>();
            private readonly Stack<Operand> operands = new Stack<Operand>();

            internal bool Normalized;

            internal RpnBuilder(string expression, List<string> tokens, Dictionary<int, RpnStringValue> strings,
                Dictionary<int, RpnValueItem> constants)
            {
                this.expression = expression;
                this.tokens = tokens;
                this.strings = strings;
                this.constants = constants;
            }

            internal List<RpnItem> Build()
            {
                bool expectOperand = true;
                bool negateNext = false;
                // the operator pushed by the token just before, which ANY or ALL may follow
                Pending lastOperator = null;

                for (int i = 0; i < tokens.Count; i++)
                {
                    string raw = tokens[i];
                    Pending justPushed = null;
                    if (negateNext && !IsOperation(raw, RpnOperationType.Contains))
                        throw SyntaxError(expression);

                    if (raw == "(")
                    {
                        if (!expectOperand)
                            throw SyntaxError(expression);
                        pending.Push(new Pending { Kind = PendingKind.Bracket, Arguments = 1 });
                    }
                    else if (raw == ")")
                    {
                        Pending bracket = PopToBracket();
                        pending.Pop();
                        int arguments = tokens[i - 1] == "(" ? 0 : bracket.Arguments;
                        if (expectOperand && (arguments != 0 || bracket.Function == null))
                            throw SyntaxError(expression);
                        if (bracket.Function != null)
                            EmitFunction(bracket.Function, arguments);
                        else if (arguments > 1)
                            MergeList(arguments);
                        expectOperand = false;
                    }
                    else if (raw == ",")
                    {
                        if (expectOperand)
                            throw SyntaxError(expression);
                        PopToBracket().Arguments++;
                        expectOperand = true;
                    }
                    else
                    {
                        SqlToken token = TokenDefiner.Define(raw);
                        switch (token.TokenType)
                        {
                            case QueryTokenType.ValueOrNamedParameter:
                                if (!expectOperand)
                                    throw SyntaxError(expression);
                                PushOperand(GetValue((ValueToken)token));
                                expectOperand = false;
                                break;
                            case QueryTokenType.Field:
                                if (!expectOperand)
                                    throw SyntaxError(expression);
                                PushOperand(token.Value);
                                expectOperand = false;
                                break;
                            case QueryTokenType.Function:
                                var function = (FunctionToken)token;
                                if (!expectOperand)
                                    throw SyntaxError(expression);
                                if (function.FunctionType == RpnOperationType.Any || function.FunctionType == RpnOperationType.All)
                                {
                                    ArraySearcher searcher = function.FunctionType == RpnOperationType.Any
                                                                 ? ArraySearcher.Any
                                                                 : ArraySearcher.All;
                                    if (lastOperator != null)
                                        lastOperator.Searcher = searcher;
                                    else
                                        pending.Push(new Pending { Kind = PendingKind.Searcher, Precedence = UnaryPrecedence, Searcher = searcher });
                                    break;
                                }
                                if (!function.IsFunction)
                                    throw SyntaxError(expression);
                                SetCulture(function.Function, function.CultureNo);
                                if (i + 1 < tokens.Count && tokens[i + 1] == "(")
                                {
                                    pending.Push(new Pending { Kind = PendingKind.Bracket, Arguments = 1, Function = function });
                                    i++;
                                }
                                else if (function.ArgumentNums == 0)
                                {
                                    EmitFunction(function, 0);
                                    expectOperand = false;
                                }
                                else
                                    throw SyntaxError(expression);
                                break;
                            case QueryTokenType.Operation:
                                var operation = (OperationToken)token;
                                RpnOperationType type = operation.Operation.OperationType;
                                SetCulture(operation.Operation, operation.CultureNo);
                                if (expectOperand)
                                {
                                    if (type == RpnOperationType.Subtract)
                                    {
                                        // a number right after the sign is taken as negative
                                        if (i + 1 < tokens.Count && tokens[i + 1].StartsWith("[d"))
                                        {
                                            int index = int.Parse(tokens[i + 1].Substring(2));
                                            constants[index] = ((RpnNumericValue)constants[index]).UnaryMinus;
                                        }
                                        else
                                            pending.Push(new Pending { Kind = PendingKind.Prefix, Precedence = UnaryPrecedence,
                                                                       Operation = new RpnOperation(RpnOperationType.UnaryMinus) });
                                    }
                                    else if (type != RpnOperationType.Add)
                                    {
                                        if (operation.Type != OperatorType.Unary)
                                            throw SyntaxError(expression);
                                        pending.Push(new Pending { Kind = PendingKind.Prefix, Operation = operation.Operation,
                                                                   Precedence = type == RpnOperationType.Not ? NotPrecedence : UnaryPrecedence });
                                    }
                                    break;
                                }
                                if (type == RpnOperationType.Not)
                                {
                                    negateNext = true;
                                    break;
                                }
                                int precedence = Precedence(operation);
                                if (precedence < 0)
                                    throw SyntaxError(expression);
                                if (type == RpnOperationType.And && CloseBetween())
                                {
                                    expectOperand = true;
                                    break;
                                }
                                PopWhile(precedence);
                                justPushed = new Pending
                                {
                                    Kind = PendingKind.Operator,
                                    Operation = operation.Operation,
                                    Precedence = precedence,
                                    AwaitsAnd = type == RpnOperationType.Between || type == RpnOperationType.NotBetween,
                                    Negated = negateNext
                                };
                                pending.Push(justPushed);
                                negateNext = false;
                                expectOperand = true;
                                break;
                            default:
                                throw SyntaxError(expression);
                        }
                    }
                    lastOperator = justPushed != null && IsListOperation(justPushed.Operation.OperationType) ? justPushed : null;
                }

                if (expectOperand || negateNext)
                    throw SyntaxError(expression);
                while (pending.Count > 0)
                {
                    Pending top = pending.Pop();
                    if (top.Kind == PendingKind.Bracket || top.AwaitsAnd)
                        throw SyntaxError(expression);
                    Emit(top);
                }
                if (operands.Count != 1 || operands.Peek().Size != 1)
                    throw SyntaxError(expression);
                return output;
            }

            private bool IsOperation(string raw, RpnOperationType type)
            {
                if (raw == "(" || raw == ")" || raw == ",")
                    return false;
                SqlToken token = TokenDefiner.Define(raw);
                return token.TokenType == QueryTokenType.Operation && OperationToken.EqualsOperation(token, type);
            }

            private static bool IsListOperation(RpnOperationType type)
            {
                return type == RpnOperationType.In || type == RpnOperationType.NotIn || type == RpnOperationType.Contains;
            }

            /// <summary>
            /// Binding strength of a binary operator, higher binding tighter; -1 for a token that
            /// is no binary operator. The word operators of the Logical class bind NOT before AND
            /// before XOR before OR.
            /// </summary>
            private static int Precedence(OperationToken operation)
            {
                switch (operation.Operation.OperationType)
                {
                    case RpnOperationType.And:
                        return 20;
                    case RpnOperationType.Xor:
                        return 15;
                    case RpnOperationType.Or:
                        return 10;
                }
                switch (operation.Type)
                {
                    case OperatorType.ArithmeticMultiplicative:
                        return 90;
                    case OperatorType.ArithmeticAdditive:
                        return 80;
                    case OperatorType.Shift:
                        return 70;
                    case OperatorType.Relational:
                        return 60;
                    case OperatorType.Equality:
                        return 50;
                    case OperatorType.ConditionalMultiplicative:
                        return 40;
                    case OperatorType.ConditionalAdditive:
                        return 30;
                    case OperatorType.Logical:
                        return 20;
                    default:
                        return -1;
                }
            }

            private void SetCulture(RpnOperation operation, int cultureNo)
            {
                if (cultureNo < 0)
                    return;
                try
                {
                    operation.Culture = new CultureInfo(cultureNo);
                }
                catch (ArgumentException)
                {
                    throw SyntaxError(expression);
                }
            }

            private RpnItem GetValue(ValueToken token)
            {
                // NULL comes with its value; the others name a constant put aside by the tokenizer
                if (token.index >= 0)
                {
                    if (token.TypeOfValue == RpnItemTypes.StringValue)
                    {
                        RpnStringValue value;
                        if (!strings.TryGetValue(token.index, out value))
                            throw SyntaxError(expression);
                        token.constValue = value;
                    }
                    else
                        token.constValue = constants[token.index];
                }
                return token.Value;
            }

            private void PushOperand(RpnItem item)
            {
                operands.Push(new Operand(output.Count, 1));
                output.Add(item);
            }

            private Operand PopOperand()
            {
                if (operands.Count == 0)
                    throw SyntaxError(expression);
                return operands.Pop();
            }

            /// <summary>
            /// Pops the operands of a plain operation, which are single values, and returns where
            /// the first of them starts.
            /// </summary>
            private int PopOperands(int count)
            {
                int start = output.Count;
                for (int k = 0; k < count; k++)
                {
                    Operand operand = PopOperand();
                    if (operand.Size != 1)
                        throw SyntaxError(expression);
                    start = operand.Start;
                }
                return start;
            }

            private void EmitOperation(RpnOperation operation, int count)
            {
                int start = PopOperands(count);
                output.Add(operation);
                operands.Push(new Operand(start, 1));
            }

            /// <summary>
            /// Emits an operation on two lists with the count value before it.
            /// </summary>
            private void EmitListOperation(RpnOperation operation, int[] parameters)
            {
                Operand right = PopOperand();
                Operand left = PopOperand();
                if (left.Size + right.Size > 255)
                    throw SyntaxError(expression);
                operation.Params = parameters;
                output.Add(new RpnNumericValue(((long)left.Size << 8) | (long)(left.Size + right.Size)));
                output.Add(operation);
                operands.Push(new Operand(left.Start, 1));
            }

            private void MergeList(int count)
            {
                int size = 0;
                int start = output.Count;
                for (int k = 0; k < count; k++)
                {
                    Operand operand = PopOperand();
                    size += operand.Size;
                    start = operand.Start;
                }
                operands.Push(new Operand(start, size));
            }

            private void EmitFunction(FunctionToken function, int arguments)
            {
                RpnOperation operation = function.Function;
                RpnOperationType type = function.FunctionType;
                if ((type == RpnOperationType.Min || type == RpnOperationType.Max) && arguments == 1)
                {
                    // MIN and MAX of one array
                    var arrayOperation = new RpnOperation(type == RpnOperationType.Min ? RpnOperationType.ArrayMin : RpnOperationType.ArrayMax);
                    arrayOperation.Culture = operation.Culture;
                    EmitOperation(arrayOperation, 1);
                    return;
                }
                if (function.ArgumentNums == Int32.MaxValue)
                {
                    // ARCONTAINS(array, v1, ...), ARRAYEQUALS(array, v1, ...): the first argument
                    // is the left list
                    if (arguments < 2)
                        throw SyntaxError(expression);
                    MergeList(arguments - 1);
                    EmitListOperation(operation, new int[] { (int)ArraySearcher.Default, 0 });
                    return;
                }
                if (arguments != function.ArgumentNums)
                    throw SyntaxError(expression);
                if (type == RpnOperationType.Almost)
                    Normalized = true;
                EmitOperation(operation, arguments);
            }

            /// <summary>
            /// Emits LIKE, NOTLIKE or REGEX as the regex operation RpnCalculator runs.
            /// </summary>
            private void EmitPattern(RpnOperation operation)
            {
                Operand pattern = PopOperand();
                Operand value = PopOperand();
                if (pattern.Size != 1 || value.Size != 1)
                    throw SyntaxError(expression);
                RpnItem first = output[pattern.Start];
                if (output.Count - pattern.Start == 1 && first.ItemType == RpnItemTypes.Value
                    && ((RpnValueItem)first).ItemSubType == RpnItemTypes.StringValue && ((RpnValueItem)first).IsConstant)
                {
                    output.RemoveAt(pattern.Start);
                    try
                    {
                        output.Add(new RpnStaticRegexOperation(operation.OperationType, ((RpnStringValue)first).Value, operation.Culture));
                    }
                    catch (ArgumentException)
                    {
                        throw SyntaxError(expression);
                    }
                }
                else
                {
                    output.Add(new RpnDynamicRegexOperation(operation.OperationType, operation.Culture));
                }
                operands.Push(new Operand(value.Start, 1));
            }

            private void Emit(Pending entry)
            {
                switch (entry.Kind)
                {
                    case PendingKind.Prefix:
                        EmitOperation(entry.Operation, 1);
                        return;
                    case PendingKind.Searcher:
                        Operand operand = PopOperand();
                        if (operand.Size != 1 || output.Count - operand.Start != 1
                            || output[operand.Start].ItemType != RpnItemTypes.Parameter)
                            throw SyntaxError(expression);
                        ((RpnParameter)output[operand.Start]).ArraySearcherMethod = entry.Searcher;
                        operands.Push(operand);
                        return;
                }
                RpnOperation operation = entry.Operation;
                ArraySearcher searcher = entry.Searcher == ArraySearcher.NoneArray ? ArraySearcher.Default : entry.Searcher;
                switch (operation.OperationType)
                {
                    case RpnOperationType.In:
                    case RpnOperationType.NotIn:
                        EmitListOperation(operation, new int[] { 0, (int)searcher });
                        return;
                    case RpnOperationType.Contains:
                        // a CONTAINS with ANY or ALL, or between lists, compares lists
                        Operand right = PopOperand();
                        bool lists = right.Size > 1 || operands.Count > 0 && operands.Peek().Size > 1;
                        operands.Push(right);
                        if (entry.Searcher != ArraySearcher.NoneArray || lists)
                        {
                            var arrayContains = new RpnOperation(RpnOperationType.ArrayContains, operation.Culture);
                            EmitListOperation(arrayContains, new int[] { (int)searcher, entry.Negated ? 1 : 0 });
                        }
                        else
                        {
                            operation.Params = new int[] { entry.Negated ? 1 : 0 };
                            EmitOperation(operation, 2);
                        }
                        return;
                    case RpnOperationType.Like:
                    case RpnOperationType.NotLike:
                    case RpnOperationType.Regex:
                        EmitPattern(operation);
                        return;
                    case RpnOperationType.Between:
                    case RpnOperationType.NotBetween:
                        EmitOperation(operation, 3);
                        return;
                    default:
                        EmitOperation(operation, 2);
                        return;
                }
            }

            private void PopWhile(int precedence)
            {
                while (pending.Count > 0 && pending.Peek().Kind != PendingKind.Bracket && pending.Peek().Precedence >= precedence)
                {
                    if (pending.Peek().AwaitsAnd)
                        throw SyntaxError(expression);
                    Emit(pending.Pop());
                }
            }

            /// <summary>
            /// Ends the lower bound of the BETWEEN nearest in the current brackets that is waiting
            /// for its AND; false when there is none.
            /// </summary>
            private bool CloseBetween()
            {
                foreach (Pending entry in pending)
                {
                    if (entry.Kind == PendingKind.Bracket)
                        return false;
                    if (entry.AwaitsAnd)
                    {
                        while (pending.Peek() != entry)
                            Emit(pending.Pop());
                        entry.AwaitsAnd = false;
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Emits the operations inside the innermost open bracket and returns that bracket,
            /// still on the stack.
            /// </summary>
            private Pending PopToBracket()
            {
                while (pending.Count > 0 && pending.Peek().Kind != PendingKind.Bracket)
                {
                    if (pending.Peek().AwaitsAnd)
                        throw SyntaxError(expression);
                    Emit(pending.Pop());
                }
                if (pending.Count == 0)
                    throw SyntaxError(expression);
                return pending.Peek();
            }
        }
    }
}
