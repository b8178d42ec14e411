/*
 * Exception that carries a numeric status with its message; catch sites read the public Status
 * field.
 */
using System;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace DranoNia.CoreShield
{
    internal class ApiException : Exception
    {
        public readonly int Status;
        public ApiException(int status, string message) : base(message) { Status = status; }
    }
}
