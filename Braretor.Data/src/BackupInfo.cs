/*
 * Immutable record holding a backup file's path, its local creation time and whether its checksum
 * checked out.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Braretor.Data;

public sealed record BackupInfo(string FilePath, DateTime CreatedAtLocal, bool ChecksumValid);
