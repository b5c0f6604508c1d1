using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;

namespace PRISAREN.Common.Operation
{
    public abstract class OperatorBase
    {
        public abstract string Code { get; }              
        public abstract bool Execute(JsonObject item, ElementBase element, PlanContext context);
    }
}
