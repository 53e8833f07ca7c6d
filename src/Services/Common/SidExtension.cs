using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;

namespace DevCertManager.Services.Common;

/// <summary>
/// Microsoft's NTDS_OBJECTSID extension (1.3.6.1.4.1.311.25.2), encoded as DER: an
/// extension sequence wrapping "1.3.6.1.4.1.311.25.2.1" (sid) and an inner octet-string
/// holding the string form of the SID. Decodes the same way on read.
/// </summary>
internal static class SidExtension
{
    /// <summary>Builds the NTDS SID extension for <paramref name="sid"/>'s string representation.</summary>
    public static X509Extension Create(SecurityIdentifier sid)
    {
        // The bytes become the extension value, so the outer SEQUENCE is the whole extnValue and
        // TryRead must unwrap it in the same order.
        var der = new AsnWriter(AsnEncodingRules.DER);
        using (der.PushSequence())                               // SEQUENCE
        using (der.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true))) // [0] constructed
        {
            der.WriteObjectIdentifier(CertificateNames.NtdsObjectSidOid);
            // A second [0] wraps the octet string inside the first; TryRead reads the same two
            // levels, so changing one tag breaks reading certificates made by the other.
            using (der.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true))) // then [0] again
                der.WriteOctetString(Encoding.ASCII.GetBytes(sid.Value));
        }

        // The SID extension object id is 1.3.6.1.4.1.311.25.2 (the NTDS SID extension).
        return new X509Extension(CertificateNames.NtdsCaSecurityExtensionOid, der.Encode(), critical: false);
    }

    /// <summary>Reads the SID back out of a certificate's SID extension, or null if there is none.</summary>
    public static string? TryRead(X509Certificate2 certificate)
    {
        var ext = certificate.Extensions[CertificateNames.NtdsCaSecurityExtensionOid];
        return ext is null ? null : TryRead(ext.RawData);
    }

    /// <summary>Reads the SID back out of an extension's raw bytes, or null if not an SID extension.</summary>
    public static string? TryRead(byte[] rawData)
    {
        try
        {
            // Only the first element of each level is read; trailing data after the OID and value
            // is not checked.
            var root = new AsnReader(rawData, AsnEncodingRules.DER)
                .ReadSequence()
                .ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true));

            // A different inner OID means another SAN-style entry, so it yields null rather than a
            // wrong SID.
            if (root.ReadObjectIdentifier() != CertificateNames.NtdsObjectSidOid)
                return null;

            var inner = root.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true));
            // ASCII round-trips the SID string form written by Create, which contains only digits,
            // dashes and the letter S.
            return Encoding.ASCII.GetString(inner.ReadOctetString());
        }
        catch (Exception ex) when (ex is AsnContentException or CryptographicException)
        {
            // Malformed DER yields null like a missing extension, so callers cannot tell "absent"
            // from "corrupt".
            return null;
        }
    }
}
