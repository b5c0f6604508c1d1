/*
 * Exact-match operator registered under "*eq". It sets Seek, so the planner may look up matching
 * rows by an index key.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;
using System;

namespace PRISAREN.Common.Operation.Filters
{
    public class EqualOperator : FilterOperatorBase
    {
        public static string OperatorCode = "*eq";

        public override string Code
        {
            get
            {
                return OperatorCode;
            }
        }

        public override bool Compare(JValue aproperty, JValue bproperty)
        {
            // A null property value matches only a null parameter value.
            if (aproperty == null)
            {
                return bproperty == null;
            }

            return aproperty.CompareTo(bproperty) == 0;
        }

        public override bool Seek
        {
            get
            {
                return true;
            }
        }

    }
}
