/*
 * Marks a service class that ComServer.Setup creates and registers once per process.
 */
using System;

namespace PRISAREN.Common.Framework.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ServiceInstanceAttribute : Attribute
    {}
}
