using System;
using System.Linq;

namespace Messenger.Contracts;

/// <summary>
/// Канонический E.164 для номеров Кыргызстана: +996 и 9 цифр национального номера.
/// </summary>
public static class KyrgyzPhoneNumber
{
    /// <summary>Код страны; в нормализованном виде номер начинается с него.</summary>
    public const string CountryCode = "+996";

    /// <summary>Длина национального номера после +996.</summary>
    public const int NationalNumberLength = 9;

    /// <summary>
    /// Цифры национального номера без кода страны: отбрасывает префикс 996 у двенадцатизначного номера или ведущий 0
    /// у десятизначного; результат длиннее <see cref="NationalNumberLength"/> обрезается, короче — возвращается как есть.
    /// </summary>
    /// <param name="value">Значение поля телефона в нормализованном или сыром виде.</param>
    public static string NationalDigits(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Only ASCII 0-9 count; other Unicode digits and all separators are dropped rather than
        // rejected.
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        // The length is 3 + 9 = 12 digits, so "+996 555 123 456" becomes "555123456"; a 12-digit
        // number with another prefix is not stripped.
        if (digits.Length == CountryCode.Length - 1 + NationalNumberLength &&
            digits.StartsWith(CountryCode[1..], StringComparison.Ordinal))
        {
            digits = digits[(CountryCode.Length - 1)..];
        }
        else if (digits.Length == 10 && digits[0] == '0')
        {
            digits = digits[1..];
        }

        if (digits.Length <= NationalNumberLength)
        {
            return digits;
        }

        // Extra digits are cut from the end, so "5551234567" gives "555123456" instead of failing.
        return digits[..NationalNumberLength];
    }

    /// <summary>
    /// Принимает номер с необязательным ведущим +, пробелами, скобками и дефисами; false при других символах
    /// или если после отбрасывания кода страны не остаётся ровно 9 цифр.
    /// </summary>
    /// <param name="value">Введённый номер телефона.</param>
    /// <param name="normalized">Канонический номер +996XXXXXXXXX, в случае ошибки — пустая строка.</param>
    /// <returns>true, если номер удалось нормализовать.</returns>
    public static bool TryNormalize(string value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        // The trimmed length is enough because each character adds at most one digit.
        var digits = new char[trimmed.Length];
        int digitCount = 0;
        for (int index = 0; index < trimmed.Length; index++)
        {
            char ch = trimmed[index];
            if (ch is >= '0' and <= '9')
            {
                digits[digitCount++] = ch;
            }
            else if (ch == '+')
            {
                // A plus sign is only allowed as the first character after trimming, so "++996…"
                // or "996+…" fails.
                if (index != 0)
                {
                    return false;
                }
            }
            else if (ch is not ' ' and not '(' and not ')' and not '-' && !char.IsWhiteSpace(ch))
            {
                return false;
            }
        }

        var mergedDigits = new string(digits, 0, digitCount);
        if (mergedDigits.Length == CountryCode.Length - 1 + NationalNumberLength &&
            mergedDigits.StartsWith(CountryCode[1..], StringComparison.Ordinal))
        {
            mergedDigits = mergedDigits[(CountryCode.Length - 1)..];
        }
        else if (mergedDigits.Length == 10 && mergedDigits[0] == '0')
        {
            mergedDigits = mergedDigits[1..];
        }

        // Unlike NationalDigits, this rejects wrong lengths instead of truncating them.
        if (mergedDigits.Length != NationalNumberLength)
        {
            return false;
        }

        normalized = CountryCode + mergedDigits;
        return true;
    }
}
