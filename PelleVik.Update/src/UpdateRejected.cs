/*
 * Exception raised when a manifest, signed envelope or build file fails a check.
 */
namespace PelleVik.Update;

public sealed class UpdateRejected(string message) : Exception(message);
