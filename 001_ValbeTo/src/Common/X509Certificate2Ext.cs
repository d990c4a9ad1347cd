/*
 * Wraps a certificate together with the signature library that owns it, so bindings can show its
 * fields.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using ValbeTo.Shared.Signing;

using CommunityToolkit.Mvvm.ComponentModel;

namespace ValbeTo.Common;

public class X509Certificate2Ext : ObservableObject
{
    public X509Certificate2Ext(X509Certificate2 certificate, ISignatureLibrary signatureLibrary)
    {
        Certificate = certificate;
        SignatureLibrary = signatureLibrary;
    }

    public X509Certificate2 Certificate { get; set; }

    /// <summary>
    /// Each property returns null when Certificate is null.
    /// </summary>
    public virtual string Issuer => Certificate?.Issuer;

    public virtual string Subject => Certificate?.Subject;

    public virtual string Thumbprint => Certificate?.Thumbprint;

    public virtual DateTime? NotAfter => Certificate?.NotAfter;

    public ISignatureLibrary SignatureLibrary { get; set; }
}
