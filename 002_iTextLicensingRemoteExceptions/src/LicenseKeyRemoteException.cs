/*
 * Defines an ITextException subtype that can be raised with a message alone or with a message and
 * the exception that caused it.
 */
using System;
using iText.Commons.Exceptions;

namespace iText.Licensing.Remote.Exceptions {
    public class LicenseKeyRemoteException : ITextException {
        public LicenseKeyRemoteException(String message)
            : base(message) {
        }

        /// <summary>
        /// Passes the cause to the base class, so the underlying failure stays attached to this
        /// exception.
        /// </summary>
        public LicenseKeyRemoteException(String message, Exception cause)
            : base(message, cause) {
        }
    }
}
