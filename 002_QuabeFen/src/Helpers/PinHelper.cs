using System.Security.Cryptography;
using System.Text;

namespace QuabeFen.Helpers;

/// <summary>
/// Helper class for PIN hashing and verification
/// </summary>
public static class PinHelper
{
    /// <summary>
    /// Encryption key for PIN hashing (combined with PIN before hashing)
    /// </summary>
    private const string EncryptionKey = "PIN_HASH_KEY_PLACEHOLDER";

    /// <summary>
    /// Hashes a PIN using SHA-256 with encryption key
    /// </summary>
    /// <param name="pin">The PIN to hash</param>
    /// <returns>Base64 encoded hash</returns>
    public static string HashPin(string pin)
    {
        if (string.IsNullOrEmpty(pin))
            return string.Empty;

        try
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // Combine PIN with encryption key
                byte[] combinedBytes = Encoding.UTF8.GetBytes(pin + EncryptionKey);
                byte[] hashBytes = sha256.ComputeHash(combinedBytes);

                // Convert to Base64 for storage
                return Convert.ToBase64String(hashBytes);
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to hash PIN", ex);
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

        string enteredHash = HashPin(enteredPin);
        return enteredHash == storedHash;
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

        return pin.All(char.IsDigit);
    }
}
