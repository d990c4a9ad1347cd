/*
 * Holds the app version and OS name as compile-time string constants.
 */
using System;

namespace ValbeTo.Common;
public class Constants
{
    public const String APP_VERSION = "3.0.0.0";

    public const String OS_VERSION = "MacOS";
}
