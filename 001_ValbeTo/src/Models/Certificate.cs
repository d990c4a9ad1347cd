/*
 * Holds a simple certificate description for display.
 */
using System;

namespace ValbeTo.Models;

public class Certificate
{
    public string Title { get; set; } = string.Empty;
    public DateTime ValidTo { get; set; }
    public string Issuer { get; set; } = string.Empty;
}
