/*
 * Maps operator codes from a parsed query to operator instances. Filter and logical operators live
 * in two dictionaries built on first use, so every lookup of a code on one factory returns the
 * same shared instance. An unknown or empty code falls back to the defaults: Equal for filters and
 * And for logical operators.
 */
using PRISAREN.Common.Operation.Filters;
using PRISAREN.Common.Operation.Logical;
using System.Collections.Generic;

namespace PRISAREN.Common.Operation
{
    public class OperatorFactory
    {
        private Dictionary<string, FilterOperatorBase> _filterOperators;
        private Dictionary<string, LogicalOperatorBase> _logicalOperators;

        private FilterOperatorBase _defaultFilterOperator;
        private LogicalOperatorBase _defaultLogicalOperator;

        public QueryOperation Operation { get; set; }

        private Dictionary<string, FilterOperatorBase> FilterOperators
        {
            get
            {
                // Double-checked locking on the factory instance. The outer test skips the lock
                // once the dictionary is built. The inner test stops a thread that waited on the
                // lock from building a second dictionary.
                if (_filterOperators == null)
                {
                    lock (this)
                    {
                        if (_filterOperators == null)
                        {
                            // The ten registered filter codes. Any code not listed here resolves
                            // to the Equal operator.
                            _filterOperators = new Dictionary<string, FilterOperatorBase>
                            {
                                {EqualOperator.OperatorCode, new EqualOperator()},
                                {InOperator.OperatorCode, new InOperator()},
                                {NotInOperator.OperatorCode, new NotInOperator()},
                                {GreaterOperator.OperatorCode, new GreaterOperator()},
                                {GreaterAndEqualOperator.OperatorCode, new GreaterAndEqualOperator()},
                                {LessOperator.OperatorCode, new LessOperator()},
                                {LessAndEqualOperator.OperatorCode, new LessAndEqualOperator()},
                                {LikeOperator.OperatorCode, new LikeOperator()},
                                {NotLikeOperator.OperatorCode, new NotLikeOperator()},
                                {NotEqualOperator.OperatorCode, new NotEqualOperator()}
                            };
                        }
                    }
                }
                return _filterOperators;
            }
        }

        private Dictionary<string, LogicalOperatorBase> LogicalOperators
        {
            get
            {
                if (_logicalOperators == null)
                {
                    lock (this)
                    {
                        if (_logicalOperators == null)
                        {
                            _logicalOperators = new Dictionary<string, LogicalOperatorBase>
                            {
                                {AndOperator.OperatorCode, new AndOperator()},
                                {OrOperator.OperatorCode, new OrOperator()}
                            };
                        }
                    }
                }
                return _logicalOperators;
            }
        }


        public FilterOperatorBase DefaultFilterOperator
        {
            get
            {
                // This cache is filled without a lock. Concurrent callers can only store the same
                // dictionary entry, because the dictionary holds one instance per code.
                if (_defaultFilterOperator == null)
                {
                    _defaultFilterOperator = FilterOperators[EqualOperator.OperatorCode];
                }
                return _defaultFilterOperator;
            }
        }

        public LogicalOperatorBase DefaultLogicalOperator
        {
            get
            {
                if (_defaultLogicalOperator == null)
                {
                    _defaultLogicalOperator = LogicalOperators[AndOperator.OperatorCode];
                }
                return _defaultLogicalOperator;
            }
        }

        public FilterOperatorBase GetFilterOperator(string operatorName)
        {
            // A misspelled code such as "*eqq" quietly becomes an equality filter instead of
            // raising an error.
            if (!string.IsNullOrEmpty(operatorName) && FilterOperators.ContainsKey(operatorName))
            {
                return FilterOperators[operatorName];
            }
            return DefaultFilterOperator;
        }

        public LogicalOperatorBase GetLogicalOperator(string operatorName)
        {
            // In the same way, an empty or unknown logical code yields the And operator.
            if (!string.IsNullOrEmpty(operatorName) && LogicalOperators.ContainsKey(operatorName))
            {
                return LogicalOperators[operatorName];
            }
            return DefaultLogicalOperator;
        }
    }
}
