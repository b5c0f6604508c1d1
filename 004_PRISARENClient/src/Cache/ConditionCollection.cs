/*
 * Holds a generated condition text with its parameter array text, compares holders by those two
 * strings, and hands out one shared empty holder.
 */
using System;

namespace PRISAREN.Client.Cache
{
    public class ConditionCollection
    {
        public static string EmptyJson = "{}";
        public static string EmptyJsonArray = "[]";

        private static ConditionCollection _emptyInstance;
        /// <summary>
        /// Creates the holder on the first call and returns that same object afterwards, so its
        /// settable properties are shared by every caller.
        /// </summary>
        public static ConditionCollection GetEmpty()
        {
            if (_emptyInstance == null)
            {
                _emptyInstance = new ConditionCollection()
                {
                    Condition = EmptyJson,
                    ParameterCollection = EmptyJsonArray
                };
            }
            return _emptyInstance;
        }

        public string Condition { set; get; }
        public string ParameterCollection { set; get; }

        public override bool Equals(object obj)
        {
            if ((obj != null) && (obj is ConditionCollection))
            {
                return (Condition == (obj as ConditionCollection).Condition) && (ParameterCollection == (obj as ConditionCollection).ParameterCollection);
            }
            // Null or any object that is not a ConditionCollection falls back to reference
            // equality, which gives false here.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Hashes the same two strings that Equals compares, so equal holders hash alike;
            // unchecked lets the multiply by 31 wrap on overflow.
            unchecked
            {
                int hash = (Condition == null) ? 0 : Condition.GetHashCode();
                return (hash * 31) + ((ParameterCollection == null) ? 0 : ParameterCollection.GetHashCode());
            }
        }
    }
}
