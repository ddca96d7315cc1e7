/*
 * Creates and uses P-256 device keys stored as base64 PKCS#8 strings. Thumbprint and Sign import
 * the string into a fresh ECDsa and dispose it within the call, so no key object outlives it.
 * Thumbprint hashes the public JWK. Sign builds a compact ES256 DPoP JWT over method, URI, time
 * and a unique id. Hash and Encode give the unpadded base64url SHA-256 form used for PKCE
 * challenges, thumbprints and the ath claim.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Galvolia.Api;

internal static class NativeProofKey
{
    public static string Create()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Convert.ToBase64String(key.ExportPkcs8PrivateKey());
    }

    public static string Thumbprint(string privateKey)
    {
        using ECDsa key = Import(privateKey);
        // The JWK members are declared crv, kty, x, y, the lexicographic order a JWK thumbprint
        // requires.
        return Hash(JsonSerializer.Serialize<object>(PublicKey(key)));
    }

    public static string Sign(string privateKey, HttpMethod method, Uri uri, string? accessToken = null)
    {
        using ECDsa key = Import(privateKey);
        string header = Encode(JsonSerializer.SerializeToUtf8Bytes(new { typ = "dpop+jwt", alg = "ES256", jwk = PublicKey(key) }));
        var claims = new Dictionary<string, object?>
        {
            ["htm"] = method.Method,
            ["htu"] = new UriBuilder(uri) { Query = "", Fragment = "" }.Uri.AbsoluteUri,
            ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["jti"] = Guid.NewGuid().ToString("N")
        };
        if (accessToken is not null) claims["ath"] = Hash(accessToken);
        string payload = Encode(JsonSerializer.SerializeToUtf8Bytes(claims));
        string signingInput = header + "." + payload;
        // IEEE P1363 yields the fixed 64-byte r-then-s form that JWS ES256 expects instead of DER.
        byte[] signature = key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signingInput + "." + Encode(signature);
    }

    public static string Hash(string value) => Encode(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Base64url without padding; for example, 32 bytes give 43 characters.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> value) => Convert.ToBase64String(value, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static ECDsa Import(string privateKey)
    {
        var key = ECDsa.Create();
        try
        {
            byte[] bytes = Convert.FromBase64String(privateKey);
            try
            {
                key.ImportPkcs8PrivateKey(bytes, out int consumed);
                // Rejects trailing bytes and keys that are not 256-bit. The decoded bytes are
                // zeroed whether or not the import succeeds.
                if (consumed != bytes.Length || key.KeySize != 256)
                {
                    throw new CryptographicException("Invalid device key.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    private static object PublicKey(ECDsa key)
    {
        var parameters = key.ExportParameters(false);
        return new { crv = "P-256", kty = "EC", x = Encode(parameters.Q.X!), y = Encode(parameters.Q.Y!) };
    }
}
