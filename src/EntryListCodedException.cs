/*
 * Defines an exception that carries a machine-readable code and an optional HTTP status, which
 * InstallFailure.From copies straight into its result.
 */
using System;

namespace WelteVia.Services
{
    public class EntryListCodedException : Exception
    {
        public string Code { get; }
        public int? HttpStatus { get; }

        public EntryListCodedException(string code, string message, Exception? inner = null, int? httpStatus = null)
            : base(message, inner)
        {
            Code = code;
            HttpStatus = httpStatus;
        }
    }
}
