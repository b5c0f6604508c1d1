/*
 * Exception for validation failures that carries only a message.
 */
using System;

namespace ERP.Service.Framework
{
    public class ValidationException : Exception
    {
        public ValidationException(String message) : base(message)
        {

        }
    }
}
