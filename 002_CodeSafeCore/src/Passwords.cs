namespace CodeSafe.Core;

public enum StrengthLevel { VeryWeak, Weak, Medium, Strong, VeryStrong }

public static class PasswordStrength
{
    public static StrengthLevel Rate(string password) => throw new NotImplementedException();
}

public static class PasswordGenerator
{
    public static string Generate(int length, bool upper, bool lower, bool digits, bool symbols) => throw new NotImplementedException();
}
