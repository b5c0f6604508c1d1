/*
 * Membership operator ("*in"). Its parameter is normally an array, and the base Filter tries each
 * element in turn, succeeding on the first hit. It can seek an index and is marked as configured
 * by its parameter.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace PRISAREN.Common.Operation.Filters
{
    public class InOperator : FilterOperatorBase
    {
        public static string OperatorCode = "*in";

        public override string Code
        {
            get
            {
                return OperatorCode;
            }
        }

        public override bool Seek
        {
            get
            {
                return true;
            }
        }

        public override bool ConfigureByParameter
        {
            get
            {
                return true;
            }
        }

        public override bool Compare(JValue aproperty, JValue bproperty)
        {
            if (aproperty != null )
            {
                // A string element that contains the % wildcard is matched by the Like rules
                // instead of equality. For example, a parameter ["abc", "x%"] accepts "xyz".
                if (bproperty != null && bproperty.Value is string && aproperty.Value is string)
                {
                    var str = (string)bproperty.Value;
                    if (str != null && str.Contains(LikeOperator.LikeChar))
                    {
                        return LikeOperator.CompareValues(aproperty, bproperty);
                    }
                }

                return aproperty.CompareTo(bproperty) == 0;
            }

            return false;
        }
    }
}
