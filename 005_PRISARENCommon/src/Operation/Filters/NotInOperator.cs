using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Common.Operation.Filters
{
    /// <summary>
    /// Negated list membership: matches when no element of the array parameter matches, so the
    /// IN filter is run and its result negated. It cannot seek an index.
    /// </summary>
    public class NotInOperator : FilterOperatorBase
    {
        public static string OperatorCode = "*nin";

        private static readonly InOperator inOperator = new InOperator();

        public override string Code
        {
            get
            {
                return OperatorCode;
            }
        }

        public override bool Compare(JValue aproperty, JValue bproperty)
        {
            return !inOperator.Compare(aproperty, bproperty);
        }

        public override bool Filter(JsonObject item, FilterElement filterElement, PlanContext context)
        {
            return !inOperator.Filter(item, filterElement, context);
        }
    }
}
