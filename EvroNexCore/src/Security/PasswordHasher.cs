namespace EvroNex.Core.Security;

/// <summary>Bağlantı şifresinin kuralı: en az 10 karakter, harf/rakam/sembolden en az iki tür.</summary>
public static class PasswordHasher
{
    public const int MinLength = 10;

    /// <summary>Şifre uygunsa null; değilse kullanıcıya gösterilecek sebep.</summary>
    public static string? Validate(string password)
    {
        if (password.Length < MinLength) return $"Şifre en az {MinLength} karakter olmalı.";
        int kinds = (password.Any(char.IsLetter) ? 1 : 0)
                  + (password.Any(char.IsDigit) ? 1 : 0)
                  + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
        return kinds < 2 ? "Şifre en az iki tür içermeli (harf, rakam, sembol)." : null;
    }
}
