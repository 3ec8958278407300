/*
 * Immutable record holding an activation outcome: success flag, message, days left, expiry date.
 */
using System;
namespace WelneRio.Services
{
    /// <summary>
    /// Plan is optional and stays null when the caller omits it.
    /// </summary>
    public record ActivacionResult(
        bool Success,
        string Message,
        int DaysRemaining,
        DateTime ExpirationDate,
        string? Plan = null
    );
}
