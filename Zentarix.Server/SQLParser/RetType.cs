/*
 * Result record from parsing a field expression, holding its alias, a wasParsed flag and an only
 * flag.
 */
namespace SQLParser
{
    internal struct RetType
    {
        public string alias;// алиас поля/результата, может быть null
        //флаг указывает нам, прошла ли функция узнавания полей в запросе, если да то она вернет true и мы должны точно знать что нужно просто вернуть этот полигон
        public bool wasParsed;
        public bool only;
    }
}
