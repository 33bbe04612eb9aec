/*
 * Checks that PasswordStrength.Rate orders passwords by StrengthLevel, and that
 * PasswordGenerator.Generate returns the requested length using only the enabled character kinds.
 */
using CodeSafe.Core;
using Xunit;

namespace CodeSafe.Tests;

public class PasswordTests
{
    [Fact]
    public void Rate_WeakMediumStrong()
    {
        Assert.True(PasswordStrength.Rate("123456") < StrengthLevel.Medium);
        // Length alone does not lift the rating: twenty copies of one character still rate below
        // Medium.
        Assert.True(PasswordStrength.Rate("xxxxxxxxxxxxxxxxxxxx") < StrengthLevel.Medium);
        Assert.True(PasswordStrength.Rate("sommer") < StrengthLevel.Medium);
        Assert.Equal(StrengthLevel.Medium, PasswordStrength.Rate("Sommer2024"));
        Assert.True(PasswordStrength.Rate("k#9Vq!2mZ@7xLp$4") > StrengthLevel.Medium);
    }

    [Fact]
    public void Generate_HonoursLengthAndKinds()
    {
        var all = PasswordGenerator.Generate(24, true, true, true, true);
        Assert.Equal(24, all.Length);
        Assert.Contains(all, char.IsUpper);
        Assert.Contains(all, char.IsLower);
        Assert.Contains(all, char.IsDigit);
        Assert.Contains(all, c => !char.IsLetterOrDigit(c));

        var digits = PasswordGenerator.Generate(12, false, false, true, false);
        Assert.Equal(12, digits.Length);
        Assert.All(digits, c => Assert.True(char.IsDigit(c)));

        // With every kind switched off, the generator still returns lowercase letters rather than
        // failing.
        Assert.All(PasswordGenerator.Generate(8, false, false, false, false), c => Assert.True(char.IsLower(c)));
    }
}
