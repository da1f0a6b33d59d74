/*
 * Encrypts restart arguments for the current Windows user as base64 DPAPI data over their JSON
 * form, bound to a context string through SHA-256 entropy, and decrypts them from an update
 * request. Read passes request.HealthToken as the context, so Protect must have been given that
 * same token or Unprotect fails.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PritaZo.Update;

public static class RestartArgumentProtection
{
    public static string Protect(string[] arguments, string context)
    {
        Validate(arguments);
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(arguments);
        try
        {
            return Convert.ToBase64String(ProtectedData.Protect(plaintext, Entropy(context), DataProtectionScope.CurrentUser));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public static string[] Read(ApplyUpdateRequest request)
    {
        if (request.ProtectedRestartArguments is null)
        {
            Validate(request.RestartArguments);
            return request.RestartArguments;
        }
        // Plain and protected arguments are mutually exclusive, and the base64 text is capped at
        // 64K characters before decoding.
        if (request.RestartArguments.Length != 0 || request.ProtectedRestartArguments.Length > 64 * 1024)
            throw new UpdateSecurityException("업데이트 실행 인수가 올바르지 않습니다.");

        byte[]? plaintext = null;
        try
        {
            plaintext = ProtectedData.Unprotect(
                Convert.FromBase64String(request.ProtectedRestartArguments),
                Entropy(request.HealthToken),
                DataProtectionScope.CurrentUser);
            var arguments = JsonSerializer.Deserialize<string[]>(plaintext)
                ?? throw new UpdateSecurityException("실행 인수가 없습니다.");
            Validate(arguments);
            return arguments;
        }
        finally
        {
            // The plaintext is zeroed on every path; decoding and decryption errors propagate as
            // their own exception types.
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private static byte[] Entropy(string context)
        => SHA256.HashData(Encoding.UTF8.GetBytes("PritaZo.RestartArguments.v1:" + context));

    /// <summary>
    /// Null, more than 64 entries, a null entry or over 16K characters in total are rejected.
    /// </summary>
    private static void Validate(string[]? arguments)
    {
        if (arguments is null || arguments.Length > 64 || arguments.Any(a => a is null)
            || arguments.Sum(a => a.Length) > 16 * 1024)
        {
            throw new UpdateSecurityException("업데이트 실행 인수가 너무 깁니다.");
        }
    }
}
