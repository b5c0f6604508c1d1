/*
 * Inclusive lower-bound operator ("*gte"): a non-null value passes when it compares at or above
 * the parameter. StartWith allows an index range opened from its lower end, and Include puts the
 * bound value itself inside that range.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;
using System;

namespace PRISAREN.Common.Operation.Filters
{
    public class GreaterAndEqualOperator : FilterOperatorBase
    {
        public static string OperatorCode = "*gte";

        public override string Code
        {
            get
            {
                return OperatorCode;
            }
        }

        public override bool Compare(JValue aproperty, JValue bproperty)
        {
            return aproperty != null && aproperty.CompareTo(bproperty) >= 0;
        }

        public override bool StartWith
        {
            get
            {
                return true;
            }
        }

        public override bool Include
        {
            get
            {
                return true;
            }
        }
 
    }
}
