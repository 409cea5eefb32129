using Xunit;

public class VaultTests
{
    [Fact]
    public void Verifier_accepts_the_password_it_was_made_from()
    {
        // The same salt must go to both CreateVerifier and VerifyPassword.
        var salt = PasswordHashingUtility.CreateSalt();
        var verifier = PasswordHashingUtility.CreateVerifier("correct horse", salt);

        Assert.True(PasswordHashingUtility.VerifyPassword("correct horse", salt, verifier));
    }

    [Fact]
    public void Verifier_rejects_a_wrong_password()
    {
        var salt = PasswordHashingUtility.CreateSalt();
        var verifier = PasswordHashingUtility.CreateVerifier("correct horse", salt);

        // Differs only in the case of the first letter, so the comparison must be case-sensitive.
        Assert.False(PasswordHashingUtility.VerifyPassword("Correct horse", salt, verifier));
    }

    /// <summary>
    /// The cases pin the thresholds: "Password1" is Fair and adding "!" makes it Good, while a
    /// seven-character password with all four classes is still Weak.
    /// </summary>
    [Theory]
    [InlineData("Ab1!xyz", SignalStrength.Weak)]
    [InlineData("password", SignalStrength.Weak)]
    [InlineData("Password1", SignalStrength.Fair)]
    [InlineData("correcthorsebatterystaple", SignalStrength.Fair)]
    [InlineData("Password1!", SignalStrength.Good)]
    [InlineData("Password1234", SignalStrength.Good)]
    [InlineData("Correct-Horse-Battery-1", SignalStrength.Strong)]
    public void Strength_follows_length_and_character_classes(string password, SignalStrength expected)
    {
        Assert.Equal(expected, PasswordStrengthCalculator.Calculate(password));
    }
}
