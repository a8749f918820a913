/*
 * Pairs a send status with an optional value and detail.
 */
namespace PiperAgent.Client;

public sealed record SendResult<T>(SendStatus Status, T? Value, string? Detail = null);
