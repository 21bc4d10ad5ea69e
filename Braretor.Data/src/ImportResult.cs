/*
 * Carries three import counts: imported rows, skipped duplicates and skipped errors.
 */
namespace Braretor.Data;

public sealed record ImportResult(
    int Imported,
    int SkippedDuplicates,
    int SkippedErrors);
