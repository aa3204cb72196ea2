/*
 * Defines the operator items of an RPN expression and two small matching helpers. RpnOperation
 * carries an operation type, an optional culture and optional integer Params. It prints a short
 * label for dumps and can flip a comparison when its operands swap sides. The two regex subclasses
 * report DynamicRegex or StaticRegex as their base type and keep the LIKE, NOT LIKE or plain regex
 * choice in SubOperation. The dynamic one builds its Regex on every isMatch call from a pattern
 * passed in then, while the static one compiles its pattern once in the constructor. Almost
 * supplies Levenshtein-based string matching and absolute-difference numeric matching.
 */
using System;
using System.Threading;
using System.Globalization;
using Zentarix.Common;

namespace LogicalTableSearch
{
    /// <summary>
    /// Class represents all kinds of operations applied for the two arguments
    /// </summary>
    internal class RpnOperation : RpnItem
    {
        /// <summary>
        /// Type of operation
        /// </summary>
        public RpnOperationType OperationType { get; set; }

        /// <summary>
        /// The culture of this operation.
        /// </summary>
        public CultureInfo Culture { get; set; }

        /// <summary>
        /// Optional integer arguments of the operation, null unless assigned. Clone gives the copy
        /// its own array, so later changes to one do not reach the other.
        /// </summary>
        public int[] Params = null;

        /// <summary>
        /// Leaves Culture null, unlike the regex subclasses, whose short constructors take the
        /// current thread's culture.
        /// </summary>
        public RpnOperation(RpnOperationType operation) :
            this(operation, null) { }

        /// <summary>
        /// Creates item of RPN expression and initializes it with <param>operation</param>
        /// </summary>
        /// <param name="operation">Type of operation</param>
        public RpnOperation(RpnOperationType operation, CultureInfo culture)
        {
            // ItemType in the RpnItem base tags this item as an operation rather than a value or
            // parameter.
            ItemType = RpnItemTypes.Operation;
            OperationType = operation;
            Culture = culture;
        }

        /// <summary>
        /// Text shown for the operation in expression dumps. Several types share a label (ArrayMin
        /// and Min both print "MIN", Subtract and UnaryMinus both print "-", Regex and StaticRegex
        /// both print "REGEX/LIKE"), so the text alone cannot tell them apart. Unlisted types print
        /// "OPERATION".
        /// </summary>
        public override string ToString()
        {
            switch (OperationType)
            {
                case RpnOperationType.Abs:
                    return "ABS";

                case RpnOperationType.Add:
                    return "+";

                case RpnOperationType.Almost:
                    return "ALMOST";

                case RpnOperationType.And:
                    return "AND";

                case RpnOperationType.Arccos:
                    return "ARCCOS";

                case RpnOperationType.Arcctn:
                    return "ARCCTN";

                case RpnOperationType.Arcsin:
                    return "ARCSIN";

                case RpnOperationType.Arctan:
                    return "ARCTAN";

                case RpnOperationType.ArrayContains:
                    return "ARRAYCONTAINS";

                case RpnOperationType.All:
                    return "ALL";

                case RpnOperationType.Any:
                    return "ANY";

                case RpnOperationType.ArrayMin:
                    return "MIN";

                case RpnOperationType.ArrayAverage:
                    return "AVERAGE";

                case RpnOperationType.ArrayLen:
                    return "LEN";

                case RpnOperationType.ArrayMax:
                    return "MAX";

                case RpnOperationType.ArrayMedian:
                    return "MEDIAN";

                case RpnOperationType.ArraySum:
                    return "SUM";

                case RpnOperationType.Between:
                    return "BETWEEN";

                case RpnOperationType.BitwiseAnd:
                    return "&";

                case RpnOperationType.BitwiseLShift:
                    return "<<";

                case RpnOperationType.BitwiseNot:
                    return "~";

                case RpnOperationType.BitwiseOr:
                    return "|";

                case RpnOperationType.BitwiseRShift:
                    return ">>";

                case RpnOperationType.BitwiseXor:
                    return "^";

                case RpnOperationType.Cos:
                    return "COS";

                case RpnOperationType.Csc:
                    return "CSC";

                case RpnOperationType.Ctn:
                    return "CTN";

                case RpnOperationType.Divide:
                    return "/";

                case RpnOperationType.DynamicRegex:
                    return "Regex/like";

                case RpnOperationType.Contains:
                    return "CONTAINS";

                case RpnOperationType.Equals:
                    return "=";

                case RpnOperationType.Exists:
                    return "EXSIST";

                case RpnOperationType.Exp:
                    return "EXP";

                case RpnOperationType.Greater:
                    return ">";

                case RpnOperationType.GreaterEquals:
                    return ">=";

                case RpnOperationType.In:
                    return "IN";

                case RpnOperationType.LeftParenthesis:
                    return "(";

                case RpnOperationType.Less:
                    return "<";

                case RpnOperationType.LessEquals:
                    return "<=";

                case RpnOperationType.Like:
                    return "LIKE";

                case RpnOperationType.Ln:
                    return "LN";

                case RpnOperationType.Log10:
                    return "LOG10";

                case RpnOperationType.Log2:
                    return "LOG2";

                case RpnOperationType.Max:
                    return "MAX";

                case RpnOperationType.Min:
                    return "MIN";

                case RpnOperationType.Mod:
                    return "%";

                case RpnOperationType.Multiply:
                    return "*";

                case RpnOperationType.Not:
                    return "NOT";

                case RpnOperationType.NotBetween:
                    return "NOTBETWEEN";

                case RpnOperationType.NotEquals:
                    return "!=";

                case RpnOperationType.NotExists:
                    return "NOT EXSIST";

                case RpnOperationType.NotIn:
                    return "NOT IN";

                case RpnOperationType.NotLike:
                    return "NOT LIKE";

                case RpnOperationType.Or:
                    return "OR";

                case RpnOperationType.Power:
                    return "POWER";

                case RpnOperationType.Regex:
                    return "REGEX/LIKE";

                case RpnOperationType.RightParenthesis:
                    return ")";

                case RpnOperationType.Sec:
                    return "SEC";

                case RpnOperationType.Sin:
                    return "SIN";

                case RpnOperationType.Sqr:
                    return "SQR";

                case RpnOperationType.Sqrt:
                    return "SQRT";

                case RpnOperationType.StaticRegex:
                    return "REGEX/LIKE";

                case RpnOperationType.StringLength:
                    return "STRLEN";

                case RpnOperationType.SubString:
                    return "SUBSTRING";

                case RpnOperationType.Subtract:
                    return "-";

                case RpnOperationType.Tan:
                    return "TAN";

                case RpnOperationType.ToLower:
                    return "TOLOWER";

                case RpnOperationType.ToUpper:
                    return "TOUPPER";

                case RpnOperationType.UnaryMinus:
                    return "-";

                case RpnOperationType.Today:
                    return "TODAY";

                case RpnOperationType.Trim:
                    return "TRIM";

                case RpnOperationType.AddDate:
                    return "ADDDATE";

                case RpnOperationType.AddTime:
                    return "ADDTIME";

                case RpnOperationType.SubDate:
                    return "SUBDATE";

                case RpnOperationType.SubTime:
                    return "SUBTIME";
            }
            return "OPERATION";
        }

        /// <summary>
        /// Returns the comparison to use when the two operands swap sides, so "a &lt; b" becomes "b
        /// &gt; a". Equals maps to itself, and any type not listed, including NotEquals, comes back
        /// unchanged.
        /// </summary>
        public static RpnOperationType reverseBoolOperation(RpnOperationType type)
        {
            switch (type)
            {
                case RpnOperationType.Less: return RpnOperationType.Greater;
                case RpnOperationType.LessEquals: return RpnOperationType.GreaterEquals;
                case RpnOperationType.Equals: return RpnOperationType.Equals;
                case RpnOperationType.Greater: return RpnOperationType.Less;
                case RpnOperationType.GreaterEquals: return RpnOperationType.LessEquals;
            }
            return type;
        }

        public override RpnItem Clone()
        {
            // Built through the one-argument constructor, so Culture is copied afterwards. The
            // regex subclasses override Clone to keep their own fields as well.
            var ret = new RpnOperation(this.OperationType);
            ret.Culture = this.Culture;
            if (this.Params != null)
            {
                // Array.Clone on an int array copies every element, so the copy's Params is
                // independent of this one's.
                ret.Params = (int[])this.Params.Clone();
            }
            return ret;
        }
    }

    /// <summary>
    /// Regex operation whose pattern is supplied with each match call. OperationType is always
    /// DynamicRegex, and SubOperation decides whether the pattern is read as LIKE text and whether
    /// the result is inverted.
    /// </summary>
    internal sealed class RpnDynamicRegexOperation : RpnOperation
    {
        public RpnOperationType SubOperation { get; private set; }

        /// <summary>
        /// Culture defaults to the current thread's culture at the moment of construction.
        /// </summary>
        public RpnDynamicRegexOperation(RpnOperationType subOperation) :
            this(subOperation, Thread.CurrentThread.CurrentCulture)
        {

        }

        public RpnDynamicRegexOperation(RpnOperationType subOperation, CultureInfo culture) :
            base(RpnOperationType.DynamicRegex, culture)
        {
            this.SubOperation = subOperation;
        }

        /// <summary>
        /// Holds the Regex built by the most recent isMatch call and is replaced on each call.
        /// </summary>
        private System.Text.RegularExpressions.Regex Pattern = null;
        public bool isMatch(string pattern, string str)
        {
            if (SubOperation == RpnOperationType.Like ||
                SubOperation == RpnOperationType.NotLike)
            {
                // Only LIKE and NOT LIKE patterns go through Utils.LikeToRegExPattern; any other
                // sub-operation uses the text as a regular expression as it is.
                pattern = Utils.LikeToRegExPattern(pattern);
            }
            // A new, uncompiled Regex is built on every call, because the pattern arrives with the
            // call; building and matching are both paid each time.
            Pattern = new System.Text.RegularExpressions.Regex(pattern);
            // Only NotLike inverts the result; Like and any other sub-operation return the plain
            // match. Example: with NotLike, a pattern that matches str gives false.
            if (SubOperation == RpnOperationType.NotLike)
            {
                return !Pattern.IsMatch(str);                
            }
            else
            {
                return Pattern.IsMatch(str);                                
            }
        }

        public override RpnItem Clone()
        {
            // Carries over the last built Regex, though the clone's next isMatch replaces it.
            return new RpnDynamicRegexOperation(this.SubOperation, this.Culture) 
            {
                Pattern = this.Pattern
            };
        }
    }

    /// <summary>
    /// Regex operation whose pattern is fixed when the item is built. The pattern is compiled once
    /// with RegexOptions.Compiled, trading construction time for faster repeated matching.
    /// </summary>
    internal sealed class RpnStaticRegexOperation : RpnOperation
    {
        public RpnOperationType SubOperation { get; private set; }

        /// <summary>
        /// The pattern text exactly as passed in, before any LIKE conversion; Pattern holds the
        /// converted, compiled form.
        /// </summary>
        public string StrPattern = null;

        /// <summary>
        /// Culture defaults to the current thread's culture at construction time.
        /// </summary>
        public RpnStaticRegexOperation(RpnOperationType subOperation, string pattern) : 
            this(subOperation, pattern, Thread.CurrentThread.CurrentCulture)
        {
        }

        public RpnStaticRegexOperation(RpnOperationType subOperation, string pattern, CultureInfo culture) :
            base(RpnOperationType.StaticRegex, culture)
        {
            this.StrPattern = pattern;
            this.SubOperation = subOperation;
            // LIKE conversion applies only to Like and NotLike, the same rule as in the dynamic
            // variant.
            if (SubOperation == RpnOperationType.Like ||
                SubOperation == RpnOperationType.NotLike)
            {
                pattern = Utils.LikeToRegExPattern(pattern);
            }
            Pattern = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.Compiled);
        }

        /// <summary>
        /// Used only by Clone, which fills every field itself, so no pattern is compiled here.
        /// </summary>
        private RpnStaticRegexOperation():
            base(RpnOperationType.StaticRegex)
        { }

        private System.Text.RegularExpressions.Regex Pattern = null;
        /// <summary>
        /// Matches against the Regex compiled in the constructor; only NotLike negates the result.
        /// </summary>
        public bool isMatch(string str)
        {
            if (SubOperation == RpnOperationType.NotLike)
            {
                return !Pattern.IsMatch(str);
            } else {
                return Pattern.IsMatch(str);
            }
        }

        public override RpnItem Clone()
        {
            // The clone shares the same compiled Regex instance instead of compiling the pattern
            // again.
            return new RpnStaticRegexOperation()
            {
                SubOperation = this.SubOperation,
                StrPattern = this.StrPattern,
                Culture = this.Culture,
                Pattern = this.Pattern
            };
        }
    }

    /// <summary>
    /// Helpers for approximate matching: strings within a Levenshtein distance, and numbers within
    /// a strict delta.
    /// </summary>
    internal sealed class Almost
    {
        /// <summary>
        /// Computes match of two strings
        /// </summary>
        /// <param name="a">the first string</param>
        /// <param name="b">the second string</param>
        /// <param name="distance">the Levenshtein Distance</param>
        /// <returns></returns>
        public static bool isMatch(String a, String b, int distance)
        {
            // True when the edit distance is at most the limit. Example: "kitten" and "sitting"
            // are 3 edits apart, so a limit of 3 matches and a limit of 2 does not. Null arguments
            // throw through getDistance.
            if (getDistance(a,b)>distance)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Return the Levenshtein Distance between two strings
        /// </summary>
        public static int getDistance(string a, string b)
        {
            if (a == null)
            {
                throw new Zentarix.Client.ZentarixException(Zentarix.LogicalTable.Text.AIsNull );
            }
            if (b == null)
            {
                throw new Zentarix.Client.ZentarixException(Zentarix.LogicalTable.Text.BIsNull);
            }

            int cost;
            // Full (a.Length+1) by (b.Length+1) table, where d[i,j] is the distance between the
            // first i characters of a and the first j of b. Memory grows with the product of the
            // two lengths.
            int[,] d = new int[a.Length + 1, b.Length + 1];
            // Turning a prefix into the empty string takes one deletion per character, and
            // building b's prefix from nothing takes one insertion per character.
            for(int i = 0; i<=a.Length; i++)
            {
                d[i, 0]=i;
            }
            for (int j = 0; j <= b.Length; j++)
            {
                d[0, j] = j;
            }
            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                {
                    cost= a[i - 1] == b[j - 1] ? 0 : 1;
                    // Cheapest of deleting a[i-1], inserting b[j-1], or keeping or substituting at
                    // cost 0 or 1. Example: "ab" to "b" gives d[1,1]=1 ('a' vs 'b') and
                    // d[2,1]=min(2, 3, d[1,0]+0)=1.
                    d[i,j]=Math.Min(Math.Min(d[i-1,j]+1,d[i,j-1]+1),d[i-1,j-1]+cost);
                }
            }
            // Characters are compared by char with no culture or case folding, so 'A' against 'a'
            // counts as one edit.
            return d[a.Length, b.Length];
        }
        /// <summary>
        /// Computes match of two decimal values
        /// </summary>
        /// <param name="a">the first value</param>
        /// <param name="b">the second value</param>
        /// <param name="delta">the maximum value of the separation</param>
        /// <returns></returns>
        public static bool isMatch(Double a, Double b, Double delta)
        {
            // The bound is strict: a=1.0, b=1.5, delta=0.5 gives 0.5 < 0.5, so there is no match,
            // and a delta of zero or less never matches.
            if (Math.Abs(a-b) < delta)
            {
                return true;
            }
            return false;
        }
    }
}
