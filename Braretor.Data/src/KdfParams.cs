/*
 * Key-derivation cost settings; Default uses 65536 KB memory, three iterations, parallelism two.
 */
namespace Braretor.Data;

public sealed record KdfParams(int MemoryKb, int Iterations, int Parallelism)
{
    public static KdfParams Default { get; } = new(65536, 3, 2);
}
