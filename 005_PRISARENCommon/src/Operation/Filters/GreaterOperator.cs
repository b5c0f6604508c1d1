/*
 * Exclusive lower-bound operator ("*gt"): a value passes only when it compares strictly above the
 * parameter, and a null value never passes. StartWith allows an index range from the lower end,
 * while Include is false, so the bound itself is left out.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;
using System;

namespace PRISAREN.Common.Operation.Filters
{
    public class GreaterOperator : FilterOperatorBase
    {
        public static string OperatorCode = "*gt";

        public override string Code
        {
            get
            {
                return OperatorCode;
            }
        }

        public override bool Compare(JValue aproperty, JValue bproperty)
        {
            return aproperty != null && aproperty.CompareTo(bproperty) > 0;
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
                return false;
            }
        }

    }
}
