/*
 * Builds a tree of filter groups into a JSON-like condition text plus a matching parameter array,
 * and also tests objects in memory against a group's own filters. The root owns the parameter
 * buffer and the identity counter, and children reach both through Parent. So one GetCondition
 * call on the root numbers every enabled filter in the tree 1, 2, 3 and so on, and writes all
 * their parameters into one array. Adding a filter or a child flags the change upward to every
 * ancestor.
 */
using System.Collections.Generic;
using System.Text;

namespace PRISAREN.Client.Cache
{
    public class FilterContext
    {
        public static string Jsonstart = '{'.ToString();
        public static string JsonEnd = '}'.ToString();

        List<FilterBase> _items;
        private List<FilterBase> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new List<FilterBase>();
                }
                return _items;
            }
        }


        List<FilterContext> _childContexts;
        protected List<FilterContext> ChildContexts
        {
            get
            {
                if (_childContexts == null)
                {
                    _childContexts = new List<FilterContext>();
                }
                return _childContexts;
            }
        }

        public FilterContext Parent { get; set; }


        StringBuilder _parameterCollection;
        /// <summary>
        /// Only the root's buffer is used; it stays null until a GetCondition call without a
        /// builder creates it.
        /// </summary>
        public StringBuilder ParameterCollection
        {
            get
            {
                if (Parent != null)
                {
                    return Parent.ParameterCollection;
                }
                return _parameterCollection;
            }
        }

        ConditionCollection _conditionCollection;
        bool _conditionChanged = false;
        /// <summary>
        /// Setting true also sets it on each ancestor, so the root sees changes made deep in the
        /// tree; setting false stays local.
        /// </summary>
        public bool ConditionChanged
        {
            get
            {
                return _conditionChanged;
            }
            set
            {
                _conditionChanged = value;
                if (Parent != null && _conditionChanged)
                {
                    Parent.ConditionChanged = _conditionChanged;
                }
            }
        }

        int id;

        /// <summary>
        /// Returns the root's counter and then advances it, so ids are unique across the whole
        /// tree.
        /// </summary>
        public int GetIdentity()
        {
            if (Parent != null)
            {
                return Parent.GetIdentity();
            }
            var c = id;
            id++;
            return c;
        }

        /// <summary>
        /// Only the root resets, so when nested GetCondition calls reach this, numbering keeps
        /// running instead of restarting at 1.
        /// </summary>
        void ResetIdentity()
        {
            if (Parent != null)
            {
                return;
            }
            id = 1;
        }



        /// <summary>
        /// Only a call without a builder is top-level: it starts new buffers, closes the parameter
        /// array and caches the result. Nested calls write into the caller's builder and return
        /// null, and since they never set the cache they always rebuild.
        /// </summary>
        public ConditionCollection GetCondition(StringBuilder stringBuilder = null)
        {
            if (!ConditionChanged && _conditionCollection != null)
            {
                return _conditionCollection;
            }

            StringBuilder builder = stringBuilder;
            bool firstextra = false;
            if (builder == null)
            {
                builder = new StringBuilder();
                _parameterCollection = new StringBuilder();
                // A top-level context using the OR operator code wraps all its content in an extra
                // object keyed by that operator, which is closed before the final brace.
                firstextra = !string.IsNullOrEmpty(Operator) && Operator == PRISAREN.Common.Operation.Logical.OrOperator.OperatorCode;
                ParameterCollection.Append("[");
            }
            builder.Append(Jsonstart);

            if (firstextra)
            {
                builder.Append(string.Format("{1}{0}{1} : {2}", Operator, FilterBase.FieldSplitter, Jsonstart));
            }

            bool continueChar = false;

            ResetIdentity();

            foreach (var item in Items)
            {
                if ((item.IsEnabled) && (item.HasValue))
                {
                    if (continueChar)
                    {
                        builder.Append(FilterBase.CommaChar);
                    }

                    item.Id = GetIdentity();
                    // Only the first parameter in the tree goes without a leading comma; e.g. two
                    // root filters and one child filter get ids 1, 2, 3 and give three
                    // comma-separated parameters.
                    if (item.Id > 1)
                    {
                        ParameterCollection.Append(FilterBase.CommaChar);
                    }
                    ParameterCollection.Append(item.GetParameter());

                    builder.Append(item.GetConditionWithParameter());

                    continueChar = true;
                }
            }

            List<string> keys = new List<string>();
            FilterContext deeper = null;
            foreach (var cont in ChildContexts)
            {
                // Keys must differ, so a child keyed like an earlier one goes one level down, into
                // a group with this context's operator.
                if (cont.Operator != this.Operator && keys.Contains(cont.Operator))
                {
                    // One synthetic group gathers every such repeat; since it hangs under this
                    // context, its filters keep the same numbering and parameter array.
                    deeper = deeper ?? new FilterContext() { Operator = this.Operator, Parent = this };
                    deeper.ChildContexts.Add(cont);
                    continue;
                }
                keys.Add(cont.Operator);
                StringBuilder child = new StringBuilder();
                cont.GetCondition(child);
                // A child is keyed by its operator only when that differs from this context's;
                // with the same operator its members join this object directly.
                string text = cont.Operator != this.Operator ? string.Format("{1}{0}{1} : {2}", cont.Operator, FilterBase.FieldSplitter, child) : child.ToString(1, child.Length - 2);
                // A same-operator child with no content yields empty text once its braces are
                // stripped; skipping it avoids a stray comma.
                if (text.Length == 0)
                {
                    continue;
                }
                if (continueChar)
                {
                    builder.Append(FilterBase.CommaChar);
                }
                builder.Append(text);

                continueChar = true;
            }

            if (deeper != null)
            {
                // The repeats are written last, into the same builder, under a key made from this
                // context's operator.
                builder.Append(FilterBase.CommaChar);
                builder.Append(string.Format("{1}{0}{1} : ", Operator, FilterBase.FieldSplitter));
                deeper.GetCondition(builder);
            }

            if (firstextra)
            {
                builder.Append(JsonEnd);
            }

            builder.Append(JsonEnd);

            if (stringBuilder != null)
            {
                return null;
            }
            ParameterCollection.Append("]");

            _conditionCollection = new ConditionCollection()
            {
                Condition = builder.ToString(),
                ParameterCollection = ParameterCollection.ToString()
            };

            return _conditionCollection;
        }

        public string Operator { set; get; }

        /// <summary>
        /// Returns only enabled filters that have a value, in the order they were added; child
        /// contexts are not included.
        /// </summary>
        public List<FilterBase> GetFilters()
        {
            List<FilterBase> filters_ = new List<FilterBase>();
            foreach (var item in Items)
            {
                if ((item.IsEnabled) && (item.HasValue))
                {
                    filters_.Add(item);
                }
            }
            return filters_;
        }

        /// <summary>
        /// Tests the item against this context's own enabled, valued filters as an AND. The first
        /// result that is not true (false or null) is returned. Children and Operator are not
        /// consulted, and with no active filter the result is true.
        /// </summary>
        public bool? ExecuteFilter(object item)
        {
            foreach (var filter in Items)
            {
                if ((filter.IsEnabled) && (filter.HasValue))
                {
                    var res = filter.Execute(item);
                    if (res != true)
                    {
                        return res;
                    }
                }
            }
            return true;
        }

        public FilterBase this[int index]
        {
            get { return Items[index]; }
        }

        /// <summary>
        /// Returns this context so calls can be chained.
        /// </summary>
        public FilterContext AddFilter(FilterBase filter)
        {
            Items.Add(filter);
            filter.Context = this;
            ConditionChanged = true;
            return this;
        }

        public void AddChild(FilterContext context)
        {
            // Setting Parent makes the child share this tree's parameter buffer and id counter.
            context.Parent = this;
            ChildContexts.Add(context);
            ConditionChanged = true;
        }
    }
}
