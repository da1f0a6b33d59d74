/*
 * Raised when an update, its paths or its arguments fail a safety check.
 */
namespace PritaZo.Update;

public sealed class UpdateSecurityException(string message) : Exception(message);
