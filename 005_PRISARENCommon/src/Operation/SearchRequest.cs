/*
 * Holds one search as received: the target collection name, the condition text and its parameters.
 * The resolved definition and plan context are filled in later. IsValid and CanBeExecuted report
 * whether the definition and condition, or the plan, are in place.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;

namespace PRISAREN.Common.Operation
{
    public class SearchRequest
    {
        private string _condition;
        private JObject _jsonObject;
        public void Load(SearchRequestBase requestBase)
        {
            CollectionName = requestBase.CollectionName;
            Condition = requestBase.Condition;
            Parameters = new QueryParameterCollection();
            // When the parameter collection loads successfully, the condition as received is
            // treated as already parameterized.
            if (Parameters.Load(requestBase.ParameterCollection))
            {
                ParameterizedCondition = Condition;
            }
        }

        public string CollectionName { get; set; }

        public string Condition
        {
            get { return _condition ?? string.Empty; }
            set { _condition = value; }
        }

        public JObject JsonObject
        {
            get
            {
                // Parsed once on first access and then cached, so a later change to Condition is
                // not reflected.
                if (_jsonObject == null)
                {
                    _jsonObject = JObject.Parse(Condition);
                }
                return _jsonObject;
            }
        }

        public string ParameterizedCondition { get; set; }

        public void SetParameterizedCondition()
        {
            // Fallback for when Load did not set it: the parsed condition is re-serialized with
            // JObject.ToString.
            if (string.IsNullOrEmpty(ParameterizedCondition))
            {
                ParameterizedCondition = JsonObject.ToString();
            }
        }

        public CollectionDefinition Definition { get; set; }

        public QueryParameterCollection Parameters { get; private set; }
        public PlanContext PlanContext { get; set; }

        public bool IsValid
        {
            get
            {
                return Definition != null && !string.IsNullOrEmpty(Condition);
            }
        }

        public bool CanBeExecuted
        {
            get
            {
                return PlanContext != null && PlanContext.Plan != null;
            }
        }

    }
}
