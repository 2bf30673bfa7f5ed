/*
 * Declares turning a base64 preshared key into a pair of keys, and encrypting or decrypting
 * strings with one key.
 */
namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

public interface IWireGuardSecurity
{
    (byte[] C2s, byte[] S2c) DeriveTransportKeys(string presharedKeyBase64);
    byte[] EncryptMessage(byte[] key, string message);
    string DecryptMessage(byte[] key, byte[] message);
}
