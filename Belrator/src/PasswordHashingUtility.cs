using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The vault password verifier kept in SettingsEncryption.PasswordVerifier: PBKDF2-SHA256 of the
/// password over the base64 salt. The vault key is Argon2id over the same salt, so the verifier is
/// never the key.
/// </summary>
public static class PasswordHashingUtility
{
    private const int SaltSize = 32;
    private const int VerifierSize = 32;
    private const int Iterations = 100000;

    /// <summary>A fresh random salt, base64, as SetEncryptionPassword expects it.</summary>
    public static string CreateSalt()
    {
        var salt = new byte[SaltSize];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(salt);
        return Convert.ToBase64String(salt);
    }

    public static string CreateVerifier(string password, string salt)
    {
        using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? string.Empty), Convert.FromBase64String(salt), Iterations, HashAlgorithmName.SHA256))
            return Convert.ToBase64String(kdf.GetBytes(VerifierSize));
    }

    /// <summary>True when <paramref name="password"/> derives the stored verifier.</summary>
    public static bool VerifyPassword(string password, string salt, string verifier)
    {
        var expected = Convert.FromBase64String(verifier);
        var actual = Convert.FromBase64String(CreateVerifier(password, salt));
        // Compared in constant time over the whole length.
        var diff = expected.Length ^ actual.Length;
        for (var i = 0; i < Math.Min(expected.Length, actual.Length); i++)
            diff |= expected[i] ^ actual[i];
        return diff == 0;
    }
}

public enum SignalStrength
{
    Weak,
    Fair,
    Good,
    Strong
}

/// <summary>
/// Rates a password: under 8 characters is weak; otherwise one point per character class (lower,
/// upper, digit, other) and one each for reaching 12 and 16 characters. Up to 2 points weak, 3 fair,
/// 4 good, 5 or more strong.
/// </summary>
public static class PasswordStrengthCalculator
{
    public static SignalStrength Calculate(string password)
    {
        if (password.Length < 8)
            return SignalStrength.Weak;

        var score = (password.Any(char.IsLower) ? 1 : 0)
            + (password.Any(char.IsUpper) ? 1 : 0)
            + (password.Any(char.IsDigit) ? 1 : 0)
            + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0)
            + (password.Length >= 12 ? 1 : 0)
            + (password.Length >= 16 ? 1 : 0);

        if (score <= 2) return SignalStrength.Weak;
        if (score == 3) return SignalStrength.Fair;
        return score == 4 ? SignalStrength.Good : SignalStrength.Strong;
    }

    public static string GetLabel(SignalStrength strength)
    {
        switch (strength)
        {
            case SignalStrength.Weak: return "Weak password";
            case SignalStrength.Fair: return "Fair password";
            case SignalStrength.Good: return "Good password";
            default: return "Strong password";
        }
    }
}
