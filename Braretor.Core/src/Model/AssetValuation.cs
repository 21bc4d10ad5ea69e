/*
 * Pairs a decimal value with a date and an optional comment, in a record compared by value.
 */
namespace Braretor.Core.Model;

public sealed record AssetValuation(DateOnly Date, decimal Value, string? Comment = null);
