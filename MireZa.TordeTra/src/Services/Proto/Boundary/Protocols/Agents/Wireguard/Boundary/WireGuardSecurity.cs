using System.Security.Cryptography;
using System.Text;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

/// <summary>
/// Session message protection, shared with the gateway:
/// - keys: HKDF-SHA256 over the activation's preshared key (base64, 32 bytes), no salt, info
///   "tordetra-wgm c2s v1" for client-to-gateway and "tordetra-wgm s2c v1" for gateway-to-client,
///   32 bytes each;
/// - messages: AES-256-GCM, a fresh 12-byte nonce per message; the bytes are nonce | ciphertext |
///   16-byte tag, over the UTF-8 text.
/// A message that fails the tag check throws CryptographicException.
/// </summary>
public class WireGuardSecurity : IWireGuardSecurity
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public (byte[] C2s, byte[] S2c) DeriveTransportKeys(string presharedKeyBase64)
    {
        var psk = Convert.FromBase64String(presharedKeyBase64);
        return (HKDF.DeriveKey(HashAlgorithmName.SHA256, psk, KeySize, info: Encoding.ASCII.GetBytes("tordetra-wgm c2s v1")),
                HKDF.DeriveKey(HashAlgorithmName.SHA256, psk, KeySize, info: Encoding.ASCII.GetBytes("tordetra-wgm s2c v1")));
    }

    public byte[] EncryptMessage(byte[] key, string message)
    {
        var plain = Encoding.UTF8.GetBytes(message);
        var output = new byte[NonceSize + plain.Length + TagSize];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, output.AsSpan(NonceSize, plain.Length), output.AsSpan(NonceSize + plain.Length));
        return output;
    }

    public string DecryptMessage(byte[] key, byte[] message)
    {
        if (message.Length < NonceSize + TagSize)
            throw new CryptographicException("Message too short");
        var plain = new byte[message.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(message.AsSpan(0, NonceSize), message.AsSpan(NonceSize, plain.Length), message.AsSpan(NonceSize + plain.Length), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
