/*
 * Marks a method that ComBase.ExecuteRequest can run. IncludeSocket makes it pass the client
 * socket after the request.
 */
using System;

namespace PRISAREN.Common.Framework.Attributes
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class ServiceMethodAttribute: Attribute
    {
        public Type ParameterType
        {
            get;
            set;
        }
        public bool IncludeSocket
        {
            get;
            set;
        }
    }
}
