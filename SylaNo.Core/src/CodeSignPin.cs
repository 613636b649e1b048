using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SylaNo.Core;

/// <summary>
/// Закреплённый (pinned) сертификат подписи кода BRITEREX. Проверка НИКОГДА не обращается
/// к Windows-хранилищу доверия и не спрашивает «кому доверять» — только совпадение с этими
/// отпечатками и цепочка до закреплённого корня.
/// </summary>
public static class CodeSignPin
{
    public const string RootThumbprint = "FC07B5F8B44F5DF397EFE756641D0E7F5BB91919";
    public const string LeafThumbprint = "369FBFE091C280DF00B350A51D40555A4D9E720D";

    private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";

    /// <summary>
    /// Only the first argument has spaces removed, so a thumbprint copied with spaces must be
    /// passed as a. A null or empty a never matches, even if b is also empty.
    /// </summary>
    public static bool SameThumbprint(string? a, string? b)
        => !string.IsNullOrEmpty(a) && string.Equals(a.Replace(" ", ""), b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Лист — НАШ (закреплённый) и цепочка из него доходит до ЗАКРЕПЛЁННОГО корня через
    /// ExtraStore; вершина цепочки сверяется с закреплённым отпечатком корня.
    /// </summary>
    public static bool LeafIsOurs(X509Certificate2? leaf, X509Certificate2? root, out string why)
    {
        why = "";
        if (leaf == null) { why = "нет сертификата подписи"; return false; }
        if (!SameThumbprint(leaf.Thumbprint, LeafThumbprint))
        {
            why = $"подписан чужим сертификатом {leaf.Thumbprint}";
            return false;
        }
        // Supplying the root is not enough on its own. It must be the pinned root, because the
        // chain built below must end at it.
        if (root == null || !SameThumbprint(root.Thumbprint, RootThumbprint))
        {
            why = "нет закреплённого корня BRITEREX";
            return false;
        }

        // Лист обязан быть сертификатом подписи кода (EKU 1.3.6.1.5.5.7.3.3).
        var codeSigning = false;
        // A leaf with no EKU extension at all fails this check. It is not treated as valid for
        // every usage.
        foreach (var ext in leaf.Extensions)
        {
            if (ext is X509EnhancedKeyUsageExtension eku)
                foreach (Oid oid in eku.EnhancedKeyUsages)
                    if (oid.Value == CodeSigningOid) codeSigning = true;
        }
        if (!codeSigning) { why = "сертификат не для подписи кода"; return false; }

        // Цепочка доверия ТОЛЬКО до закреплённого корня.
        try
        {
            using var chain = new X509Chain();
            // The pinned root is given as an extra store and an unknown root is allowed; revocation
            // checks are off. The chain's top is then compared with the pin below.
            chain.ChainPolicy.ExtraStore.Add(root);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (!chain.Build(leaf))
            {
                var names = new List<string>();
                foreach (var st in chain.ChainStatus) names.Add(st.Status.ToString());
                why = "цепочка до корня BRITEREX не сошлась: " + string.Join(",", names);
                return false;
            }
            // Even after a successful build, the last element is compared with the pin again. The
            // result then does not depend on how the platform chose the anchor.
            var top = chain.ChainElements[^1].Certificate;
            if (!SameThumbprint(top.Thumbprint, RootThumbprint))
            {
                why = "цепочка ведёт не к нашему корню";
                return false;
            }
        }
        catch (Exception ex)
        {
            why = "цепочка: " + ex.Message;
            return false;
        }

        why = "подпись BRITEREX (закреплённый сертификат)";
        return true;
    }

    /// <summary>
    /// Полная проверка автообновления: лист — наш по отпечатку и цепочке до закреплённого корня
    /// (без Windows-хранилища доверия), затем криптографическая проверка отсоединённой подписи RSA-SHA256.
    /// </summary>
    public static bool VerifyDetached(byte[] data, byte[] signature, X509Certificate2? leaf,
                                      X509Certificate2? root, out string why)
    {
        // Null data, a null signature or an empty signature is rejected before the certificate
        // checks run.
        if (data == null || signature == null || signature.Length == 0)
        {
            why = "нет подписи";
            return false;
        }
        if (!LeafIsOurs(leaf, root, out why)) return false;

        try
        {
            // GetRSAPublicKey returns null for a non-RSA key. That case reports a mismatch, the
            // same as a bad signature.
            using var rsa = leaf!.GetRSAPublicKey();
            if (rsa != null && rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                why = "подпись пакета BRITEREX цела";
                return true;
            }
            why = "подпись пакета не сошлась";
            return false;
        }
        catch (Exception ex)
        {
            why = "подпись пакета: " + ex.Message;
            return false;
        }
    }

    /// <summary>Отпечатки корня и листа, которые убираются из Windows-хранилищ доверия.</summary>
    public static readonly string[] RemoveFromTrustStores = new[] { RootThumbprint, LeafThumbprint };
}
