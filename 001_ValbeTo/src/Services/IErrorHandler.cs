/*
 * Defines the hook for reporting an exception.
 */
using ValbeTo.Common;
using System;

namespace ValbeTo.Services;

public interface IErrorHandler
{
    void HandleError(Exception ex);
}
