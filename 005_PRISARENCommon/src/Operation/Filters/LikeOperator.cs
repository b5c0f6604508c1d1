/*
 * Case-insensitive pattern match ("*like"), where a % at the start or end of the parameter stands
 * for any text. CompareValues holds the matching rules and is shared with InOperator and
 * NotLikeOperator. The CanSeek and CanSearchStartWith overrides tell the planner which pattern
 * shapes an index can serve.
 */
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation.Parsing;
using Newtonsoft.Json.Linq;
using System;

namespace PRISAREN.Common.Operation.Filters
{
    public class LikeOperator : FilterOperatorBase
    {
        public static string OperatorCode = "*like";
        public static char LikeChar = '%';
        public override string Code
        {
            get
            {
                return OperatorCode;
            }
        }

        public override bool ReadData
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
            return aproperty != null && bproperty != null && CompareValues(aproperty, bproperty);
        }

        /// <summary>
        /// Both values are cast to string, so callers must pass string values. If either side is
        /// empty, the result is true only when both sides are empty.
        /// </summary>
        public static bool CompareValues(JValue aproperty, JValue bproperty)
        {
            var bvalue = (string)bproperty.Value;
            var avalue = (string)aproperty.Value;
            var aIsNullOrEmpty = string.IsNullOrEmpty(bvalue);
            var bIsNullOrEmpty = string.IsNullOrEmpty(avalue);
            if (aIsNullOrEmpty || bIsNullOrEmpty)
            {
                return aIsNullOrEmpty && bIsNullOrEmpty;
            }

            avalue = avalue.ToLower();
            bvalue = bvalue.ToLower();

            // Only the first and last characters are checked for %. A % anywhere inside the
            // pattern is compared literally.
            bool startWithLike = bvalue[0] == LikeChar;
            bool endWithLike = bvalue[bvalue.Length - 1] == LikeChar;

            if (endWithLike && startWithLike)
            {
                // A wildcard at both ends means a substring test: "%bc%" matches "ABCD" after
                // lowercasing. A pattern of just "%" has length 1 and matches any non-empty value.
                return bvalue.Length < 2 || avalue.Contains(bvalue.Substring(1, bvalue.Length - 2));
            }
            if (endWithLike)
            {
                return avalue.StartsWith(bvalue.Substring(0, bvalue.Length - 1), StringComparison.Ordinal);
            }
            if (!startWithLike)
            {
                return avalue == bvalue;
            }

            // A leading % alone means a suffix test, so "%cd" matches "abcd".
            return avalue.EndsWith(bvalue.Substring(1, bvalue.Length - 1), StringComparison.Ordinal);
        }


        /// <summary>
        /// The given value is treated as a pattern. An exact index lookup is possible only when it
        /// has no wildcard at either end.
        /// </summary>
        public override bool CanSeek(JValue aproperty)
        {
            var avalue = (string)aproperty.Value;
            if (string.IsNullOrEmpty(avalue))
            {
                return false;
            }
            var endsWithLike = avalue[avalue.Length - 1] == LikeChar;
            var startsWithLike = avalue[0] == LikeChar;
            return !startsWithLike && !endsWithLike;
        }

        /// <summary>
        /// A pattern with only a trailing wildcard, such as "ab%", can be served by an index prefix
        /// search.
        /// </summary>
        public override bool CanSearchStartWith(JValue aproperty)
        {
            var avalue = (string)aproperty.Value;
            if (string.IsNullOrEmpty(avalue))
            {
                return false;
            }
            var endsWithLike = avalue[avalue.Length - 1] == LikeChar;
            var startsWithLike = avalue[0] == LikeChar;
            return !startsWithLike && endsWithLike;
        }
    }
}
