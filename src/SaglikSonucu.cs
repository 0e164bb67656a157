/*
 * Result of a server check: a success flag, error text and the origin that answered.
 */
namespace Galvotec.Masaustu;

public sealed record SaglikSonucu(bool Basarili, string? Hata, string? SonKoken = null);
