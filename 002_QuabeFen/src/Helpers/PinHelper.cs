/*
 * Hashes, stores, checks and validates the PIN kept in AppSettings under SecurityPinHash. New PINs
 * use PBKDF2-SHA256 with a random 16-byte salt and are stored as base64 "salt:hash". VerifyPin
 * also accepts the older unsalted single-string form. An empty stored value means no PIN is set.
 * IsValidPinFormat is the only place the 4-6 digit rule is checked, and SavePin does not call it.
 */
using System.Security.Cryptography;
using System.Text;

namespace QuabeFen.Helpers;

/// <summary>
/// Helper class for PIN hashing and verification
/// </summary>
public static class PinHelper
{
    /// <summary>
    /// Encryption key of the unsalted PIN hashes stored before (combined with PIN before hashing)
    /// </summary>
    private const string EncryptionKey = "PIN_HASH_KEY_PLACEHOLDER";

    /// <summary>
    /// PBKDF2 (SHA-256) iterations for PIN hashing: slow enough that trying every PIN takes long
    /// </summary>
    private const int HashIterations = 100_000;

    /// <summary>
    /// Hashes a PIN using PBKDF2 (SHA-256) with a random salt
    /// </summary>
    /// <param name="pin">The PIN to hash</param>
    /// <returns>Base64 encoded salt and hash, as "salt:hash"</returns>
    public static string HashPin(string pin)
    {
        // An empty PIN yields the same empty string that SavePin stores to mean no PIN.
        if (string.IsNullOrEmpty(pin))
            return string.Empty;

        try
        {
            // A fresh salt on each call means the same PIN hashes to different strings, so stored
            // values can only be checked through VerifyPin, never compared directly.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hashBytes = Rfc2898DeriveBytes.Pbkdf2(pin, salt, HashIterations, HashAlgorithmName.SHA256, 32);

            // Convert to Base64 for storage
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hashBytes);
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to hash PIN", ex);
            // If SavePin stores this empty result, the setting reads as no PIN.
            return string.Empty;
        }
    }

    /// <summary>
    /// Verifies if an entered PIN matches the stored hash
    /// </summary>
    /// <param name="enteredPin">The PIN entered by user</param>
    /// <param name="storedHash">The stored hash to compare against</param>
    /// <returns>True if PIN matches, false otherwise</returns>
    public static bool VerifyPin(string enteredPin, string storedHash)
    {
        if (string.IsNullOrEmpty(storedHash))
            return true; // No PIN set, always allow

        // Base64 never contains ':', so a salted value splits into exactly two parts while a
        // legacy hash stays whole and takes the branch below.
        string[] parts = storedHash.Split(':');
        if (parts.Length != 2)
        {
            // Stored before salting: SHA-256 of the PIN combined with the encryption key
            string legacyHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(enteredPin + EncryptionKey)));
            // An empty entry is rejected before the comparison can count.
            return !string.IsNullOrEmpty(enteredPin) && legacyHash == storedHash;
        }

        try
        {
            byte[] storedBytes = Convert.FromBase64String(parts[1]);
            // The salt is taken from the first part and the output length from the stored hash, so
            // the derivation mirrors HashPin. A null entry is hashed as "" and then fails to
            // match.
            byte[] enteredBytes = Rfc2898DeriveBytes.Pbkdf2(enteredPin ?? "", Convert.FromBase64String(parts[0]), HashIterations, HashAlgorithmName.SHA256, storedBytes.Length);
            return CryptographicOperations.FixedTimeEquals(enteredBytes, storedBytes);
        }
        catch (FormatException)
        {
            // Malformed base64 in either part counts as a wrong PIN instead of throwing.
            return false;
        }
    }

    /// <summary>
    /// Checks if PIN protection is enabled (PIN is set)
    /// </summary>
    /// <returns>True if PIN is set, false otherwise</returns>
    public static bool IsPinEnabled()
    {
        string pinHash = AppSettings.Get("SecurityPinHash", "");
        return !string.IsNullOrEmpty(pinHash);
    }

    /// <summary>
    /// Saves a PIN (hashed) to settings
    /// </summary>
    /// <param name="pin">The PIN to save</param>
    public static void SavePin(string pin)
    {
        // Null or empty clears the setting, which makes IsPinEnabled false and lets VerifyPin
        // accept any entry.
        if (string.IsNullOrEmpty(pin))
        {
            AppSettings.Set("SecurityPinHash", "");
            Logger.Info("PIN cleared");
            return;
        }

        string pinHash = HashPin(pin);
        AppSettings.Set("SecurityPinHash", pinHash);
        Logger.Info("PIN saved (hashed)");
    }

    /// <summary>
    /// Validates that a PIN is numeric and between 4-6 digits
    /// </summary>
    /// <param name="pin">The PIN to validate</param>
    /// <returns>True if valid, false otherwise</returns>
    public static bool IsValidPinFormat(string pin)
    {
        if (string.IsNullOrEmpty(pin))
            return false;

        if (pin.Length < 4 || pin.Length > 6)
            return false;

        // char.IsDigit accepts any Unicode decimal digit, not only 0-9.
        return pin.All(char.IsDigit);
    }
}
