/*
 * Immutable record of a name, a path and an optional UTC last-opened time, which is null by
 * default.
 */
using System;

namespace Braretor.Desktop.Services;
public sealed record DatabaseEntry(string Name, string Path, DateTime? LastOpenedUtc = null);
