/*
 * Exclusive upper-bound operator ("*lt"): a value passes only when it compares strictly below the
 * parameter, and a null value never passes. EndWith allows an index range bounded above, and
 * Include is false, so the bound is excluded.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;
using System;

namespace PRISAREN.Common.Operation.Filters
{
    public class LessOperator : FilterOperatorBase
    {
        public static string OperatorCode = "*lt";
        public override string Code
        {
            get
            {
                return OperatorCode;
            }
        }

        public override bool Compare(JValue aproperty, JValue bproperty)
        {
            return aproperty != null && aproperty.CompareTo(bproperty) < 0;
        }

        public override bool EndWith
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
