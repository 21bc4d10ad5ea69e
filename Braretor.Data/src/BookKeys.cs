using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Konscious.Security.Cryptography;

namespace Braretor.Data;

/// <summary>
/// Ошибка расшифровки ключа: не совпал пароль или recovery-ключ.
/// </summary>
public sealed class InvalidMasterPasswordException : Exception
{
	public InvalidMasterPasswordException() : base("Неверный мастер-пароль или recovery-ключ.") { }
}

/// <summary>
/// Управление конвертом ключа шифрования базы. Случайный 256-битный ключ шифрования (<c>DataKey</c>),
/// которым открывается БД, хранится не открыто, а в <i>слотах</i> — независимых обёртках под разными
/// секретами (пароль и, при необходимости, recovery-ключ). Любого одного слота достаточно, и смена пароля
/// не перешифровывает саму базу: пересобирается лишь конверт. Файл ключей (<c>{database}.meta</c>) —
/// небольшой JSON с параметрами Argon2 и слотами.
/// </summary>
public static class BookKeys
{
	private const int KeyLength = 32;  // AES-256
	private const int SaltLength = 16;
	private const int NonceLength = 12;
	private const int TagLength = 16;

	/// <summary>Алфавит Crockford base32 для recovery-ключа: без I/L/O/U во избежание путаницы при переписывании.</summary>
	private const string RecoveryAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

	/// <summary>Путь к файлу ключей рядом с базой.</summary>
	public static string MetaPath(string dbPath) => dbPath + ".meta";

	public static bool MetaExists(string dbPath) => File.Exists(MetaPath(dbPath));

	/// <summary>Читает файл ключей. Бросает, если файла нет или он повреждён — базу без него не открыть.</summary>
	public static BookKeyMeta Load(string dbPath) =>
		JsonSerializer.Deserialize<BookKeyMeta>(File.ReadAllText(MetaPath(dbPath)))
		?? throw new InvalidDataException($"Повреждён файл ключей {MetaPath(dbPath)}.");

	/// <summary>
	/// Записывает файл ключей (JSON с отступами — чтобы резервную копию при желании можно было прочитать глазами).
	/// Существующий файл затирается.
	/// </summary>
	public static void Save(string dbPath, BookKeyMeta meta) =>
		File.WriteAllText(MetaPath(dbPath), JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));

	/// <summary>
	/// Создаёт ключ новой базы: случайный 256-битный DataKey и первый слот под пароль (плюс recovery-слот и
	/// recovery-ключ — только если политика требует).
	/// </summary>
	public static (BookKeyMeta Meta, byte[] DataKey, string? RecoveryKey) Create(
		string password, RecoveryPolicy policy, string? passwordHint, KdfParams kdf)
	{
		// The data key is random and never derived from the password, so changing the password
		// only rewraps this same key and the database itself stays untouched.
		var dataKey = RandomNumberGenerator.GetBytes(KeyLength);
		string? recoveryKey = null;
		KeySlot? recoverySlot = null;
		if (policy == RecoveryPolicy.RecoveryKey) {
			recoveryKey = GenerateRecoveryKey();
			// The recovery key is normalized before wrapping because unlocking normalizes the
			// input the same way. This means typed hyphens, spaces and lowercase still match.
			recoverySlot = Wrap(dataKey, NormalizeRecoveryKey(recoveryKey), kdf);
		}

		var meta = new BookKeyMeta {
			Kdf = kdf,
			PasswordSlot = Wrap(dataKey, password, kdf),
			RecoverySlot = recoverySlot,
			PasswordHint = policy == RecoveryPolicy.PasswordHint ? passwordHint : null,
			Policy = policy
		};
		return (meta, dataKey, recoveryKey);
	}

	/// <summary>Открывает ключ базы паролем. Бросает <see cref="InvalidMasterPasswordException"/>, если пароль не подходит.</summary>
	public static byte[] UnlockWithPassword(BookKeyMeta meta, string password) =>
		Unwrap(meta.PasswordSlot, password, meta.Kdf);

	/// <summary>Открывает ключ базы по recovery-ключу — в обход <i>текущего</i> пароля. Бросает, если слота нет или ключ не подходит.</summary>
	public static byte[] UnlockWithRecoveryKey(BookKeyMeta meta, string recoveryKey)
	{
		if (meta.RecoverySlot == null)
			throw new InvalidOperationException("Для этой базы recovery-ключ не настроен.");
		return Unwrap(meta.RecoverySlot, NormalizeRecoveryKey(recoveryKey), meta.Kdf);
	}

	/// <summary>
	/// Пересобирает конверт под новый пароль: <i>тот же</i> DataKey в новом слоте под новую соль — база не
	/// расшифровывается и не перешифровывается, меняется только файл ключей. Старый пароль перестаёт подходить.
	/// Recovery-слот и его ключ при этом не затрагиваются.
	/// </summary>
	public static BookKeyMeta WithNewPassword(BookKeyMeta meta, byte[] dataKey, string newPassword)
	{
		// The change goes into a copy, so the caller's meta stays valid until the new one is
		// saved.
		var updated = meta.Copy();
		updated.PasswordSlot = Wrap(dataKey, newPassword, meta.Kdf);
		return updated;
	}

	/// <summary>Заворачивает DataKey в слот под паролем: Argon2-байты → AES-GCM.</summary>
	private static KeySlot Wrap(byte[] dataKey, string password, KdfParams kdf)
	{
		// Each wrap gets a fresh salt and nonce. Two slots holding the same data key therefore
		// never share a wrapping key or a nonce.
		var salt = RandomNumberGenerator.GetBytes(SaltLength);
		var kek = DeriveKek(password, salt, kdf);
		var nonce = RandomNumberGenerator.GetBytes(NonceLength);
		var ciphertext = new byte[dataKey.Length];
		var tag = new byte[TagLength];
		using (var aesGcm = new AesGcm(kek, TagLength))
			aesGcm.Encrypt(nonce, dataKey, ciphertext, tag);
		// The wrapping key is wiped once encryption is done, so only the slot fields stay in
		// memory.
		CryptographicOperations.ZeroMemory(kek);
		return new KeySlot(Convert.ToBase64String(salt), Convert.ToBase64String(nonce),
			Convert.ToBase64String(ciphertext), Convert.ToBase64String(tag));
	}

	/// <summary>Открывает слот под паролем: Argon2-байты → AES-GCM. Неверный пароль даёт ошибку проверки тега.</summary>
	private static byte[] Unwrap(KeySlot slot, string password, KdfParams kdf)
	{
		// The salt is decoded before the try block. A malformed salt surfaces as a FormatException
		// rather than as a wrong password.
		var kek = DeriveKek(password, Convert.FromBase64String(slot.Salt), kdf);
		try {
			var ciphertext = Convert.FromBase64String(slot.Ciphertext);
			var plaintext = new byte[ciphertext.Length];
			using var aesGcm = new AesGcm(kek, TagLength);
			aesGcm.Decrypt(Convert.FromBase64String(slot.Nonce), ciphertext, Convert.FromBase64String(slot.Tag), plaintext);
			return plaintext;
		} catch (CryptographicException) {
			throw new InvalidMasterPasswordException();
		} finally {
			// The wrapping key is wiped on both success and failure.
			CryptographicOperations.ZeroMemory(kek);
		}
	}

	/// <summary>
	/// Argon2id (Konscious.Security.Cryptography, pure-C#): выводит ключ обёртки из пароля и соли.
	/// </summary>
	private static byte[] DeriveKek(string password, byte[] salt, KdfParams kdf)
	{
		// The password is hashed as UTF-8 bytes, so the same text always derives the same key
		// whatever the platform encoding.
		var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password)) {
			Salt = salt, MemorySize = kdf.MemoryKb, Iterations = kdf.Iterations, DegreeOfParallelism = kdf.Parallelism
		};
		using (argon2)
			return argon2.GetBytes(KeyLength);
	}

	/// <summary>Генерирует recovery-ключ: 160 бит из CSPRNG в Crockford base32 по 4 символа, через дефисы.</summary>
	internal static string GenerateRecoveryKey()
	{
		// 20 bytes is 160 bits, which is exactly 32 base32 characters of 5 bits each. No leftover
		// bits need padding.
		const int recoveryKeyBytes = 20;  // 160 бит
		var bytes = RandomNumberGenerator.GetBytes(recoveryKeyBytes);
		var sb = new StringBuilder(32);
		int buffer = 0, bitCount = 0;
		foreach (var b in bytes) {
			buffer = (buffer << 8) | b;
			bitCount += 8;
			while (bitCount >= 5) {
				bitCount -= 5;
				// Shifting by the remaining bit count takes the oldest 5 unconsumed bits. The
				// buffer keeps older high bits, but the mask of 31 discards them.
				sb.Append(RecoveryAlphabet[(buffer >> bitCount) & 31]);
			}
		}
		var raw = sb.ToString();
		// 32 characters split into 8 groups of 4 joined by 7 hyphens, giving a 39-character key.
		// The division is exact, so no tail is dropped.
		return string.Join("-", Enumerable.Range(0, raw.Length / 4).Select(i => raw.Substring(i * 4, 4)));
	}

	/// <summary>Нормализует recovery-ключ, введённый человеком: убирает дефисы и пробелы, приводит к верхнему регистру.</summary>
	internal static string NormalizeRecoveryKey(string key) =>
		new(key.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
