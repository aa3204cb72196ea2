namespace SQLParser
{
    /// <summary>
    /// Options of the expression parser, set through QueryParser.Options.
    /// </summary>
    internal class ParserOptions
    {
    }
}
