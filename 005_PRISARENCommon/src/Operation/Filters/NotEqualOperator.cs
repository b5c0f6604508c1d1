/*
 * Inequality operator ("*neq"). A null property value counts as different from any non-null
 * parameter. None of its index capability flags are set, so it is never executed by an index.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;
using System;

namespace PRISAREN.Common.Operation.Filters
{
    public class NotEqualOperator : FilterOperatorBase
    {
        public static string OperatorCode = "*neq";

        public override string Code
        {
            get
            {
                return OperatorCode;
            }
        }

        public override bool Compare(JValue aproperty, JValue bproperty)
        {
            if (aproperty == null)
            {
                return bproperty != null;
            }

            return aproperty.CompareTo(bproperty) != 0;
        }


    }
}
