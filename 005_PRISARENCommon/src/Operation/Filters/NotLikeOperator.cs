/*
 * Negated Like operator ("*nlike"): a value passes when it does not fit the pattern under
 * LikeOperator.CompareValues. A null on either side fails instead of passing, and ReadData is its
 * only capability flag.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Common.Operation.Filters
{
    public class NotLikeOperator : FilterOperatorBase
    {
        public static string OperatorCode = "*nlike";

        public override string Code
        {
            get
            {
                return OperatorCode;
            }
        }

        public override bool ReadData
        {
            get
            {
                return true;
            }
        }

        public override bool Compare(JValue aproperty, JValue bproperty)
        {
            return aproperty != null && bproperty != null && !LikeOperator.CompareValues(aproperty, bproperty);
        }
    }
}
