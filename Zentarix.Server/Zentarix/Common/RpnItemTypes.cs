/*
 * Classifies Rpn items: typed constant values, null, parameters, operations, function calls and
 * culture info.
 */
using Zentarix.Client;

namespace Zentarix.Common
{
    public enum RpnItemTypes
    {
        Value,
        NumericValue,
        StringValue,
        BoolValue,
        DateTimeValue,
        ObjectValue,
        NullValue,
        Parameter,
        Operation,
        FunctionCall,
        CultureInfo,
    }
}
