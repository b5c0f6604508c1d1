/*
 * Base class for plan steps, which form a tree whose children are held in ResourcePlans. Public
 * CalculateCost builds estimations bottom-up: children first, then the subclass hook. Public
 * Execute runs the children in parallel and then the subclass's own step. Results are stored in
 * the PlanContext, so a step whose result is already Completed is not run again. Subclasses mark
 * themselves unusable by clearing Available in Validate.
 */
using PRISAREN.Common.Operation.Logical;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace PRISAREN.Common.Operation.Plan
{
    public abstract class PlanItemBase
    {
        private Guid _planItemId;
        private List<PlanItemBase> _resourcePlans;
        /// <summary>
        /// Created on first read and stable afterwards. It identifies this step in the plan
        /// context.
        /// </summary>
        public Guid PlanItemId {
            get
            {
                if (_planItemId == Guid.Empty)
                {
                    _planItemId = Guid.NewGuid();
                }
                return _planItemId;
            }
        }
        public SearchElement Element { get; set; }
        private bool _available = true;
        /// <summary>
        /// Children are estimated before the subclass hook runs, so hooks such as MergePlanItem's
        /// can read ChildItems.
        /// </summary>
        public PlanItemEstimation CalculateCost(PlanContext planContext)
        {
            var result= planContext.CreatePlanItemEstimation(this);
            foreach (var resource in ResourcePlans)
            {
                result.AddChild(resource.CalculateCost(planContext));
            }
            CalculateCost(result);
            return result;
        }
        public bool JoinCollection => Element!=null && Element is JoinElement;
        public virtual bool IsElementResult => false;
        public List<PlanItemBase> ResourcePlans {
            get {
                if (_resourcePlans == null)
                {
                    _resourcePlans =new List<PlanItemBase>();
                }
                return _resourcePlans;
            }
        }


        private List<SearchElement> _parentElements;
        public List<SearchElement> ParentElements
        {
            get
            {
                if (_parentElements==null)
                {
                    _parentElements = new List<SearchElement>();
                }
                return _parentElements;
            }
        }

        public void AddResource(PlanItemBase planItem)
        {
            ResourcePlans.Add(planItem);
        }
        public bool Available
        {
            get => _available;
            protected set => _available = value;
        }

        public virtual void Validate()
        {

        }
        /// <summary>
        /// A step shared by several parents runs once: a result that is already Completed is
        /// returned as is. Each child stores its own result in the context, and the subclass
        /// Execute reads it back with GetPlanItemResult. TotalDuration is the children's time plus
        /// this step's own Duration.
        /// </summary>
        public PlanItemContext Execute(PlanContext context)
        {
            var result = context.CreatePlanItemResult(this);
            if (result.Completed)
            {
                return result;
            }
            var stwatch = new Stopwatch();
            stwatch.Start();
            if (ResourcePlans.Count>0)
            {
               var paralelResult= Parallel.ForEach(ResourcePlans, item =>
                {
                    item.Execute(context);

                });
                var compeleted =paralelResult.IsCompleted;
            }
            stwatch.Stop();
            result.TotalDuration = stwatch.ElapsedMilliseconds;
            stwatch.Restart();
            Execute(result);

            stwatch.Stop();
            result.Duration=stwatch.ElapsedMilliseconds;
            result.TotalDuration = result.TotalDuration+result.Duration;
            result.Completed = true;
            return result;
        }

        protected abstract void CalculateCost(PlanItemEstimation context);
        protected abstract void Execute(PlanItemContext result);
        /// <summary>
        /// Null items, items deleted in this transaction, and items the element's filter rejects
        /// are skipped. The filter sees the transaction's view of the JSON.
        /// </summary>
        public void AddItem(PlanItemContext result, Cahcing.DataItem item)
        {
            if (item != null && !item.IsDeleted(result.Context.TransactionId) && Element.FilterItem(item.GetJObject(result.Context.TransactionId), result.Context))
            {
                result.AddItem(item);
            }
        }
        public virtual string GetDefinition()
        {
            return $"{this.Element.Collection.Name} - {this.GetType().Name}";
        }
    }
}
