/*
 * Holds the state of one planning and execution pass over an OperationPlan: the response and
 * parameters it runs with, one PlanItemEstimation and one PlanItemContext per plan item id, cached
 * filter outcomes, and the sets of element ids already executed or costed. Estimations come first
 * through CreatePlanItemEstimation, and a result can only be created for an item that already has
 * one. Related plans for join elements get their own child PlanContext, picked by
 * AddRelatedEstimation and keyed by element id, which ExecuteNode later runs with the parent's
 * Response. The lazily created collections are built with double-checked locking on the instance,
 * and several readers and writers lock on it too.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Operation.Parsing;
using PRISAREN.Common.Framework;

namespace PRISAREN.Common.Operation
{
    public class PlanContext
    {
        #region properties
        public const string ChildPrefix = "---> ";
        public PlanContext Parent { get; set; }
        public CollectionResponseBase Response { get; set; }
        public QueryParameterCollection Parameters { get; set; }

        /// <summary>
        /// Root of the estimation tree. GetRootResult and CreatePlanItemResult match on its
        /// PlanItem's id to find the root result, so it must be set before results are created.
        /// </summary>
        public PlanItemEstimation RootEstimation { get; set; }
        public PlanItemContext RootPlanResult { get; private set; }

        public OperationPlan Plan { get; set; }

        public Cahcing.DataCollection Collection
        {
            get
            {
                return Plan?.Collection;
            }
        }
        /// <summary>
        /// Reads through Response.Request, so it needs Response to be set, which Execute does.
        /// </summary>
        public Guid? TransactionId
        {
            get
            {
                return this.Response.Request.TransactionId;
            }
        }
        #endregion


        #region temp datas
        private HashSet<Guid> _executedElements;
        /// <summary>
        /// Created on first use with a double-checked lock on the instance, and the methods that
        /// add to it or query it take the same lock.
        /// </summary>
        private HashSet<Guid> ExecutedElements
        {
            get
            {
                if (this._executedElements == null)
                {
                    lock (this)
                    {
                        if (this._executedElements == null)
                        {
                            this._executedElements = new HashSet<Guid>();
                        }
                    }
                }
                return this._executedElements;
            }
        }
        private HashSet<Guid> _calculatedElements;
        private HashSet<Guid> CalculatedElements
        {
            get
            {
                if (this._calculatedElements == null)
                {
                    lock (this)
                    {
                        if (this._calculatedElements == null)
                        {
                            this._calculatedElements = new HashSet<Guid>();
                        }
                    }
                }
                return this._calculatedElements;
            }
        }
        /// <summary>
        /// Maps an element id to a dictionary from an int id to that element's cached filter
        /// outcome. It is read and written only through GetFilterResult and AddFilterResult.
        /// </summary>
        private Dictionary<Guid, Dictionary<int, bool>> _filterResultHash;
        private Dictionary<Guid, Dictionary<int, bool>> FilterResultHash
        {
            get
            {
                if (this._filterResultHash == null)
                {
                    lock (this)
                    {
                        if (this._filterResultHash == null)
                        {
                            this._filterResultHash = new Dictionary<Guid, Dictionary<int, bool>>();
                        }
                    }
                }
                return this._filterResultHash;
            }
        }
        /// <summary>
        /// Returns the cached outcome, or null when none was stored; an empty inner dictionary is
        /// created for an unseen element even on this read. The instance lock covers only finding
        /// or adding the inner dictionary, and a second lock on that dictionary guards the entry,
        /// so lookups for different elements do not wait on each other once their dictionaries
        /// exist.
        /// </summary>
        public bool? GetFilterResult(Guid elementId, int id)
        {
            Dictionary<int, bool> item = null;
            lock (this)
            {
                if (this.FilterResultHash.ContainsKey(elementId) == false)
                {
                    item = new Dictionary<int, bool>();
                    this.FilterResultHash.Add(elementId, item);
                }
                else
                {
                    item = this.FilterResultHash[elementId];
                }

            }
            lock (item)
            {
                if (item.ContainsKey(id))
                {
                    return item[id];
                }

            }
            return null;
        }
        /// <summary>
        /// Stores or overwrites the outcome for the pair, with the same two-step locking as
        /// GetFilterResult.
        /// </summary>
        public void AddFilterResult(Guid elementId, int id, bool value)
        {
            Dictionary<int, bool> item = null;
            lock (this)
            {
                if (this.FilterResultHash.ContainsKey(elementId) == false)
                {
                    item = new Dictionary<int, bool>();
                    this.FilterResultHash.Add(elementId, item);
                }
                else
                {
                    item = this.FilterResultHash[elementId];
                }

            }
            lock (item)
            {
                item[id] = value;
            }
        }
        public void AddExecutedElements(Guid elementId)
        {
            lock (this)
            {
                this.ExecutedElements.Add(elementId);
            }
        }
        public bool IsElementExecuted(Guid elementId)
        {
            lock (this)
            {
                return this.ExecutedElements.Contains(elementId);
            }
        }
        public bool IsCostCalculated(Guid elementId)
        {
            return this.CalculatedElements.Contains(elementId);
        }
        public void AddCostCalculatedElements(Guid elementId)
        {
            lock (this)
            {
                this.CalculatedElements.Add(elementId);
            }
        }
        /// <summary>
        /// One estimation per plan item id, filled by CreatePlanItemEstimation;
        /// CreatePlanItemResult refuses items that are not found here.
        /// </summary>
        private Dictionary<Guid, PlanItemEstimation> _planItemEstimationByItemId;
        private Dictionary<Guid, PlanItemEstimation> PlanItemEstimationByItemId
        {
            get
            {
                if (this._planItemEstimationByItemId == null)
                {
                    lock (this)
                    {
                        if (this._planItemEstimationByItemId == null)
                        {
                            this._planItemEstimationByItemId = new Dictionary<Guid, PlanItemEstimation>();
                        }
                    }
                }
                return this._planItemEstimationByItemId;
            }
        }
        /// <summary>
        /// One execution result per plan item id; it is a ConcurrentDictionary, so single-entry
        /// lookups and stores need no extra lock.
        /// </summary>
        private ConcurrentDictionary<Guid, PlanItemContext> _planItemResults;
        private ConcurrentDictionary<Guid, PlanItemContext> PlanItemResults
        {
            get
            {
                if (this._planItemResults == null)
                {
                    lock (this)
                    {
                        if (this._planItemResults == null)
                        {
                            this._planItemResults = new ConcurrentDictionary<Guid, PlanItemContext>();
                        }
                    }
                }
                return this._planItemResults;
            }

        }

        /// <summary>
        /// Child contexts of related plans, keyed by the search element they were created for.
        /// </summary>
        private Dictionary<Guid, PlanContext> _childsByElementId;
        private Dictionary<Guid, PlanContext> ChildsByElementId
        {
            get {
                if(this._childsByElementId == null)
                {
                    lock (this)
                    {
                        if (this._childsByElementId == null)
                        {
                            this._childsByElementId = new Dictionary<Guid, PlanContext>();
                        }
                    }
                }
                return this._childsByElementId;
            }
        }

        /// <summary>
        /// Setting Parent keeps Execute from making the child the response's ExecutionPlan; a
        /// second child for the same element id replaces the first.
        /// </summary>
        private void AddChild(PlanContext childContext, Guid elementId)
        {
            childContext.Parent = this;
            this.ChildsByElementId[elementId] = childContext;
        }

        private PlanContext GetChild(Guid elementId)
        {
            if (this.ChildsByElementId.ContainsKey(elementId))
            {
                return this.ChildsByElementId[elementId];
            }
            return null;
        }
        /// <summary>
        /// Null when no child was registered for the element or the child has no root result yet.
        /// </summary>
        public PlanItemContext GetChildRootResult(Guid elementId)
        {
            var child = this.GetChild(elementId);
            if(child != null)
            {
                return child.GetRootResult();
            }
            return null;
        }
        
        /// <summary>
        /// Null until CreatePlanItemResult has made a result for the root estimation's plan item.
        /// </summary>
        public PlanItemContext GetRootResult()
        {
            PlanItemContext result = null;
            if(this.RootEstimation != null && this.RootEstimation.PlanItem != null 
                && this.PlanItemResults.TryGetValue(this.RootEstimation.PlanItem.PlanItemId, out result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Returns the existing result for the item, or creates one bound to this context and the
        /// item's estimation; returns null when CreatePlanItemEstimation was not called for the
        /// item first.
        /// </summary>
        public PlanItemContext CreatePlanItemResult(Plan.PlanItemBase planItem)
        {
            PlanItemEstimation estimation;
            if(this.PlanItemEstimationByItemId.TryGetValue(planItem.PlanItemId, out estimation) && this.PlanItemResults != null)
            {
                PlanItemContext result;
                if (!this.PlanItemResults.TryGetValue(planItem.PlanItemId, out result))
                {
                    result = new PlanItemContext() { Context = this, Estimation = estimation };
                    this.PlanItemResults[planItem.PlanItemId]=result;
                    // When the item is the root estimation's item, the result is also kept in
                    // RootPlanResult, which GetPlanDetails prefers over the estimation tree.
                    if(RootEstimation.PlanItem.PlanItemId == planItem.PlanItemId)
                    {
                        this.RootPlanResult = result;
                    }
                }
                return result;
            }
            return null;
        }

        public PlanItemContext GetPlanItemResult(Plan.PlanItemBase planItem)
        {
            if (PlanItemResults != null && PlanItemResults.ContainsKey(planItem.PlanItemId))
            {
                return PlanItemResults[planItem.PlanItemId];
            }
            return null;
        }

        /// <summary>
        /// Returns the existing estimation for the item or creates and registers one, so each plan
        /// item id gets at most one estimation per context.
        /// </summary>
        public PlanItemEstimation CreatePlanItemEstimation(Plan.PlanItemBase planItem)
        {
            PlanItemEstimation result = null;
            if (!this.PlanItemEstimationByItemId.TryGetValue(planItem.PlanItemId, out result))
            {
                result = new PlanItemEstimation() { PlanItem = planItem, Context = this };
                this.PlanItemEstimationByItemId[planItem.PlanItemId] = result;
            }
            return result;
        }

        /// <summary>
        /// Asks the plan for a related plan of the item and element, picks its optimum context
        /// using this context's parameters, registers that context as the element's child and hangs
        /// its root estimation under the item's estimation. Returns null when there is no related
        /// plan.
        /// </summary>
        public PlanContext AddRelatedEstimation(PlanItemEstimation item, SearchElement element)
        {
            var relatedPlan = Plan.GetRelatedPlan(item.PlanItem, element);
            if(relatedPlan != null)
            {
                var context = relatedPlan.GetOptimumPlan(this.Parameters);
                AddChild(context, element.ElementId);
                item.AddChild(context.RootEstimation);
                return context;
            }
            return null;
        }
        
        /// <summary>
        /// Runs the child that AddRelatedEstimation registered for the element, writing into this
        /// context's Response.
        /// </summary>
        public void ExecuteNode(SearchElement element)
        {
            var context = GetChild(element.ElementId);
            context.Execute(this.Response);
        }
        /// <summary>
        /// Returns false without changes for a null response, and marks an invalid request
        /// NotValid. Otherwise it binds the response and plan, lets the plan execute against this
        /// context, and reports success by whether the response still has an ExecutionPlan
        /// afterwards.
        /// </summary>
        public bool Execute(CollectionResponseBase result)
        {
            if (result == null)
            {
                return false;
            }
            if (!result.RequestValid())
            {
                result.Status = ResponseStatus.NotValid;
                return false;
            }
            this.Response = result;
            this.Response.Plan = this.Plan;
            // Only the root context becomes the response's ExecutionPlan; children keep the one
            // their parent set.
            if (Parent == null)
            {
                this.Response.ExecutionPlan = this;
            }
            Plan.Execute(this);
            return Response.ExecutionPlan != null;
        }

        #endregion

        #region helper methods
        /// <summary>
        /// Writes the query text and the parameters. It then writes the tree of results when the
        /// root has a result, otherwise the tree of estimations, starting at depth 0.
        /// </summary>
        public StringBuilder GetPlanDetails(bool includequeryText = true, bool includeParameters = true)
        {
            var sb = new StringBuilder();
            sb.AppendLine(this.Plan.Query.Value?.ToString());
            sb.AppendLine(this.Parameters.ToString());
            if (this.RootPlanResult != null)
            {
                this.RootPlanResult.GetDefinition(this, sb, 0);
            }
            else if (this.RootEstimation != null)
            {
                this.RootEstimation.GetDefinition(this, sb, 0);
            }
            return sb;
        }
        #endregion
    }

}
