/*
 * Two SQL parser enums: OperatorType sorts operators into categories from Unary to Comma, plus
 * NOP, and QueryTokenType labels each parsed query token.
 */
namespace SQLParser
{
    public enum OperatorType
    {
        Unary,
        ArithmeticMultiplicative,
        ArithmeticAdditive,
        Shift,
        Functions,
        Relational,
        Equality,
        Logical,
        ConditionalMultiplicative,
        ConditionalAdditive,
        Comma,
        NOP
    };

    public enum QueryTokenType
    {
        Operation,
        Function,
        ValueOrNamedParameter,
        Field,
        ArgumentsSplitter
    }
}
