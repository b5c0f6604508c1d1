/*
 * Holds one candidate execution tree for a search: a root plan item, the query it serves and an
 * optional parent plan. AddRelatedPlans and GetRelatedPlan both forward up the ParentPlan chain,
 * so nested plans share the top-most plan's registry of related plan collections. CalculateCost
 * builds a fresh PlanContext and stores the root item's estimation in it. Execute runs the root
 * item against a context that carries the response.
 */
using System.Collections.Generic;
using System.Linq;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Operation.Parsing;

namespace PRISAREN.Common.Operation
{
    public class OperationPlan
    {
        #region "Variables"
        /// <summary>
        /// Keyed by plan item. An entry can hold several collections, and GetRelatedPlan tells them
        /// apart by their element's ElementId.
        /// </summary>
        Dictionary<Plan.PlanItemBase, List<OperationPlanCollection>> _relatedPlans;
        #endregion

        #region "Properties"
        public OperationPlan ParentPlan { get; set; }
        public SearchElement Query { get; set; }
        public Plan.PlanItemBase RootPlanItem { get; set; }

        Dictionary<Plan.PlanItemBase, List<OperationPlanCollection>> RelatedPlans
        {
            get
            {
                if(_relatedPlans == null)
                {
                    _relatedPlans = new Dictionary<Plan.PlanItemBase, List<OperationPlanCollection>>();
                }
                return _relatedPlans;
            }
        }
        #endregion

        #region "Methods"

        public void AddRelatedPlans(Plan.PlanItemBase planItem, OperationPlanCollection operations)
        {
            // Work is delegated to the parent, so only the root plan's dictionary is ever filled.
            if(ParentPlan != null)
            {
                ParentPlan.AddRelatedPlans(planItem, operations);
            }
            else
            {
                // Adding again for the same plan item appends rather than replaces, so a later
                // lookup returns the earliest collection whose ElementId matches.
                if (!RelatedPlans.ContainsKey(planItem))
                {
                    RelatedPlans[planItem] = new List<OperationPlanCollection>();
                }

                RelatedPlans[planItem].Add(operations);
            }
        }

        public OperationPlanCollection GetRelatedPlan(Plan.PlanItemBase planItem, SearchElement element)
        {
            if(ParentPlan != null)
            {
                return ParentPlan.GetRelatedPlan(planItem, element);
            }
            else
            {
                if (RelatedPlans.ContainsKey(planItem))
                {
                    // Returns null when no stored collection has an element with the same
                    // ElementId.
                    return RelatedPlans[planItem].FirstOrDefault(r => r.Element.ElementId == element.ElementId);
                }
                return null;
            }
        }

        public Cahcing.DataCollection Collection { get { return Query.DataCollection; } }

        /// <summary>
        /// Maliyetini Ölçmek İçin Gereken Operasyonu Çalışıtırır.
        /// </summary>
        public PlanContext CalculateCost(QueryParameterCollection parameters)
        {
            PlanContext context = new PlanContext() { Parameters = parameters, Plan = this };
            // The root estimation stored here is what OperationPlanCollection.GetOptimumPlan
            // compares across plans.
            context.RootEstimation = RootPlanItem.CalculateCost(context);

            return context;
        }

        /// <summary>
        /// Operasyonu Çalıştırır.
        /// </summary>
        /// <param name="result"></param>
        public PlanItemContext Execute(CollectionResponseBase result)
        {
            if (result == null) return null;

            // An invalid request sets the response status to NotValid and returns null, just as a
            // null response does, so callers must read the status to tell the two cases apart.
            if (!result.RequestValid())
            {
                result.Status = ResponseStatus.NotValid;
                return null;
            }
            else
            {
                // The new context carries only the Response; Parameters and Plan stay unset on
                // this path.
                return Execute(new PlanContext() { Response = result });
            }
        }

        public PlanItemContext Execute(PlanContext context)
        {
            if (context == null) return null;
        
            return RootPlanItem.Execute(context);
        }
        #endregion
    }
}
