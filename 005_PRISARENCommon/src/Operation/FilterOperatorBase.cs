/*
 * Shared logic for operators that test one property of a JSON item against a query parameter, plus
 * the capability flags the planner reads to decide whether an operator can use an index. Execute
 * passes only FilterElement nodes on to Filter, which collects the property values and the
 * parameter value and calls the subclass's Compare on each pair.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Common.Operation
{
    public abstract class FilterOperatorBase : OperatorBase
    {
        public abstract bool Compare(JValue aproperty, JValue bproperty);


        /// <summary>
        /// An item matches when any property value matches any parameter value. A scalar parameter
        /// is compared with each property value, and an array parameter is compared through each of
        /// its non-null elements. For a property holding [1, 5] and a parameter [5, 9], the pair 5
        /// and 5 returns true at once. The result is false for a null item, an empty property name
        /// or a missing parameter.
        /// </summary>
        public virtual bool Filter(JsonObject item, FilterElement filterElement, PlanContext context)
        {
            if (item != null && !string.IsNullOrEmpty(filterElement.Property))
            {
                var aValues = filterElement.GetPropertyValue(item);
                var bValue = filterElement.GetValue(context.Parameters);
                if (bValue != null && aValues != null)
                {
                    foreach (var aValue in aValues)
                    {
                        if (bValue is JValue)
                        {
                            if (Compare(aValue, bValue as JValue))
                            {
                                return true;
                            }
                        }
                        else if (bValue is JArray)
                        {
                            foreach (JValue bvalue in bValue as JArray)
                            {
                                if (bvalue != null && Compare(aValue, bvalue))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        #region Capabilities

        public virtual bool Seek { get; }
        public virtual bool StartWith { get; }
        public virtual bool EndWith { get; }
        public virtual bool Include { get; }
        public virtual bool ReadData { get; }
        public virtual bool ConfigureByParameter { get; }

        #endregion Capabilities

        /// <summary>
        /// True when the operator can find rows through an index: an exact key, a range from either
        /// end, or a value set by its parameter. SearchElement uses this to choose index
        /// candidates.
        /// </summary>
        public bool CanBeExecutedByIndex
        {
            get
            {
                return this.Seek || this.StartWith || this.EndWith || this.ConfigureByParameter;
            }
        }

        public override bool Execute(JsonObject item, ElementBase element, PlanContext context)
        {
            return element != null && element is FilterElement && Filter(item, (FilterElement)element, context);
        }

        public virtual bool CanSeek(JValue aproperty)
        {
            return Seek;
        }

        public virtual bool CanSearchStartWith(JValue aproperty)
        {
            return StartWith;
        }
    }
}
