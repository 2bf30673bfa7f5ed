using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TordeTra.Shared;
using MitaZo.TordeTra.Update.Domain.Models;

namespace MitaZo.TordeTra.Update.Domain;

/// <summary>
/// Checks a signed manifest against the trusted key that its key id names. The manifest comes as
/// {"manifest": text, "signature": base64, "key_id": id}; the signature is ECDSA P-256 with
/// SHA-256 over the UTF-8 text, and each key's Value is its base64 SubjectPublicKeyInfo.
/// </summary>
public class ManifestVerifier
{
    private readonly Logger _logger;
    private readonly IReadOnlyList<ApiKey> _keys;

    public ManifestVerifier(Logger logger, IReadOnlyList<ApiKey> keys)
    {
        _logger = logger;
        _keys = keys;
    }

    /// <summary>
    /// Returns the manifest text once its signature is verified.
    /// </summary>
    /// <exception cref="ManifestNotVerifiedException">No signature, or no trusted key with its id</exception>
    /// <exception cref="ManifestSignatureVerificationException">The signature does not verify</exception>
    public string Verify(string signedManifest)
    {
        var envelope = JsonSerializer.Deserialize<SignedManifest>(signedManifest);
        if (envelope?.Manifest == null || string.IsNullOrEmpty(envelope.Signature))
            throw new ManifestNotVerifiedException("Manifest carries no signature");

        var key = _keys.FirstOrDefault(k => k.Identifier == envelope.KeyId)
                  ?? throw new ManifestNotVerifiedException($"Manifest signed with unknown key {envelope.KeyId}");

        bool valid;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.Value), out _);
            valid = ecdsa.VerifyData(Encoding.UTF8.GetBytes(envelope.Manifest),
                Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new ManifestSignatureVerificationException("Manifest signature could not be checked", ex);
        }

        if (!valid)
            throw new ManifestSignatureVerificationException($"Manifest signature does not match key {key.Identifier}");

        _logger.Debug($"Manifest signature verified with key {key.Identifier}");
        return envelope.Manifest;
    }

    private class SignedManifest
    {
        [JsonPropertyName("manifest")] public string? Manifest { get; set; }
        [JsonPropertyName("signature")] public string? Signature { get; set; }
        [JsonPropertyName("key_id")] public string? KeyId { get; set; }
    }
}
