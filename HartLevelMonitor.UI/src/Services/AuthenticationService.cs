/*
 * Authenticates a login and password for a device kind against accounts stored in a JSON users
 * file, and returns an AuthenticationResult with the stored login, role and device definition or
 * an error message. The constructor writes default accounts when the file is missing and keeps
 * them in memory in case that write fails. Every check re-reads the file, and falls back to the
 * built-in accounts when the file is absent, empty or unreadable. Failed logins share one counter
 * that lengthens the response delay until a success resets it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Shell;

namespace HartLevelMonitor.UI.Services;

/// <summary>
/// Immutable outcome of a login attempt, built only through Ok or Fail; on failure Login is empty,
/// Role is User and Device is null.
/// </summary>
public sealed class AuthenticationResult
{
	private AuthenticationResult(bool success, string login, UserRole role, IDeviceDefinition? device, string? errorMessage)
	{
		Success = success;
		Login = login;
		Role = role;
		Device = device;
		ErrorMessage = errorMessage;
	}

	public bool Success { get; }
	public string Login { get; }
	public UserRole Role { get; }
	public IDeviceDefinition? Device { get; }
	public string? ErrorMessage { get; }

	public static AuthenticationResult Ok(string login, UserRole role, IDeviceDefinition device) =>
		new(true, login, role, device, null);

	public static AuthenticationResult Fail(string errorMessage) =>
		new(false, string.Empty, UserRole.User, null, errorMessage);
}

public sealed class AuthenticationService
{
	private const string UsersFileName = "users.json";
	/// <summary>
	/// Delay grows by this step per consecutive failure: 1 failure waits 500 ms, 2 wait 1000 ms,
	/// and 6 or more are capped at MaxDelayMs.
	/// </summary>
	private const int DelayPerFailedAttemptMs = 500;
	private const int MaxDelayMs = 3_000;
	private const string Pbkdf2Prefix = "PBKDF2$";
	private const int Pbkdf2Iterations = 100_000;
	private const int Pbkdf2SaltSize = 16;
	private const int Pbkdf2HashSize = 32;

	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true,
		Converters = { new JsonStringEnumConverter() }
	};

	private readonly DeviceRegistry _deviceRegistry;
	private readonly string _usersFilePath;
	/// <summary>
	/// Set only when the constructor had to create the defaults; if the file already existed,
	/// LoadUsers hashes fresh defaults on each fallback.
	/// </summary>
	private List<UserRecord>? _fallbackUsers;
	/// <summary>
	/// Counts consecutive failures across all logins; only a successful AuthenticateAsync resets
	/// it.
	/// </summary>
	private int _failedAttempts;

	public AuthenticationService(DeviceRegistry deviceRegistry)
		: this(deviceRegistry, GetDefaultUsersFilePath())
	{
	}

	public AuthenticationService(DeviceRegistry deviceRegistry, string usersFilePath)
	{
		_deviceRegistry = deviceRegistry ?? throw new ArgumentNullException(nameof(deviceRegistry));
		_usersFilePath = usersFilePath ?? throw new ArgumentNullException(nameof(usersFilePath));
		EnsureUsersFile();
	}

	public string UsersFilePath => _usersFilePath;

	public async Task<AuthenticationResult> AuthenticateAsync(DeviceKind deviceKind, string login, string password)
	{
		// An unknown device kind fails at once, with no delay and no change to the failure
		// counter.
		var device = _deviceRegistry.Find(deviceKind);
		if (device is null)
		{
			return AuthenticationResult.Fail("Устройство не поддерживается.");
		}

		// A whitespace-only login is rejected, but a password is rejected only when empty, so
		// spaces in it are kept and checked.
		if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password))
		{
			await ApplyFailureDelayAsync();
			return AuthenticationResult.Fail("Введите логин и пароль.");
		}

		var users = LoadUsers();
		// The typed login is trimmed and matched case-insensitively; if several records match, the
		// first one in file order wins.
		var stored = users.FirstOrDefault(u => string.Equals(u.Login, login.Trim(), StringComparison.OrdinalIgnoreCase));
		var expectedHash = stored?.PasswordHash;

		if (stored is null || !VerifyPassword(password, expectedHash))
		{
			await ApplyFailureDelayAsync();
			return AuthenticationResult.Fail("Неверный логин или пароль.");
		}

		_failedAttempts = 0;
		// Returns the login as spelled in the file, not as typed.
		return AuthenticationResult.Ok(stored.Login, stored.Role, device);
	}

	/// <summary>Переключение из User в Service: проверяем пароль сервисного пользователя без задержки при провале.</summary>
	public bool VerifyPasswordForRole(UserRole role, string password)
	{
		if (string.IsNullOrEmpty(password))
		{
			return false;
		}

		var users = LoadUsers();
		// Succeeds if any account with that role accepts the password; unlike AuthenticateAsync it
		// neither delays nor touches the failure counter.
		return users.Any(u => u.Role == role && VerifyPassword(password, u.PasswordHash));
	}

	private async Task ApplyFailureDelayAsync()
	{
		_failedAttempts++;
		await Task.Delay(Math.Min(_failedAttempts * DelayPerFailedAttemptMs, MaxDelayMs));
	}

	private List<UserRecord> LoadUsers()
	{
		try
		{
			if (File.Exists(_usersFilePath))
			{
				var json = File.ReadAllText(_usersFilePath);
				var file = JsonSerializer.Deserialize<UsersFile>(json, JsonOptions);
				// A file whose Users list is empty or missing counts as absent and leads to the
				// built-in accounts.
				if (file?.Users is { Count: > 0 })
				{
					return file.Users;
				}
			}
		}
		catch
		{
			// Повреждённый JSON — встроенные учётные записи
		}

		return _fallbackUsers ?? CreateDefaultUsers();
	}

	private void EnsureUsersFile()
	{
		// An existing file is neither parsed nor validated here; LoadUsers handles bad content
		// later.
		if (File.Exists(_usersFilePath))
		{
			return;
		}

		var defaults = CreateDefaultUsers();
		_fallbackUsers = defaults;
		try
		{
			var dir = Path.GetDirectoryName(_usersFilePath);
			// A bare file name has no directory part, so nothing is created and the file lands in
			// the current directory.
			if (!string.IsNullOrEmpty(dir))
			{
				Directory.CreateDirectory(dir);
			}

			var file = new UsersFile { Users = defaults };
			var json = JsonSerializer.Serialize(file, JsonOptions);
			File.WriteAllText(_usersFilePath, json);
		}
		catch
		{
			// Каталог Program Files и т.п.; вход через встроенные учётные записи
		}
	}

	private static List<UserRecord> CreateDefaultUsers() =>
	[
		new UserRecord
		{
			Login = "user",
			PasswordHash = HashPassword("user"),
			Role = UserRole.User
		},
		new UserRecord
		{
			Login = "service",
			PasswordHash = HashPassword("SERVICE_PASSWORD_PLACEHOLDER"),
			Role = UserRole.Service
		}
	];

	private static string GetDefaultUsersFilePath()
	{
		// A Config folder beside the executable is used only if the users file already exists
		// there; otherwise the file lives in the writable config directory.
		var next = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", UsersFileName);
		if (File.Exists(next))
		{
			return next;
		}

		return Path.Combine(AppPaths.GetWritableConfigDirectory(), UsersFileName);
	}

	private static string ComputeHash(string password)
	{
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes(password));
		return Convert.ToHexString(hash);
	}

	private static string HashPassword(string password)
	{
		var salt = RandomNumberGenerator.GetBytes(Pbkdf2SaltSize);
		// The stored form is "PBKDF2$100000$<base64 salt>$<base64 hash>", a 16-byte salt and a
		// 32-byte SHA-256 derived key.
		var hash = new Rfc2898DeriveBytes(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256).GetBytes(Pbkdf2HashSize);
		return Pbkdf2Prefix
			+ Pbkdf2Iterations.ToString(CultureInfo.InvariantCulture) + "$"
			+ Convert.ToBase64String(salt) + "$"
			+ Convert.ToBase64String(hash);
	}

	private static bool VerifyPassword(string password, string? storedHash)
	{
		if (string.IsNullOrEmpty(storedHash))
		{
			return false;
		}

		// Comparison is ordinal per character, and ComputeHash emits uppercase hex, so legacy
		// entries match only when written in uppercase.
		if (!storedHash.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
		{
			// Записи прежнего формата: SHA-256 в hex
			return ConstantTimeEquals(storedHash, ComputeHash(password));
		}

		var parts = storedHash.Split('$');
		// Splitting on '$' yields the prefix, iterations, salt and hash; NumberStyles.None rejects
		// signs and spaces in the count.
		if (parts.Length != 4
			|| !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations)
			|| iterations <= 0)
		{
			return false;
		}

		try
		{
			var salt = Convert.FromBase64String(parts[2]);
			var expected = Convert.FromBase64String(parts[3]);
			if (expected.Length == 0)
			{
				return false;
			}

			// Uses the iteration count stored in the entry and derives as many bytes as the stored
			// hash holds, so older entries with other parameters still verify.
			var actual = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256).GetBytes(expected.Length);
			return CryptographicOperations.FixedTimeEquals(actual, expected);
		}
		catch (FormatException)
		{
			return false;
		}
	}

	private static bool ConstantTimeEquals(string? a, string? b)
	{
		// Unequal lengths return early; only equal-length strings are compared in full.
		if (a is null || b is null || a.Length != b.Length)
		{
			return false;
		}

		var result = 0;
		for (var i = 0; i < a.Length; i++)
		{
			// Differences are OR-ed together with no early exit, so the loop always runs over the
			// whole string.
			result |= a[i] ^ b[i];
		}

		return result == 0;
	}

	private sealed class UsersFile
	{
		public List<UserRecord> Users { get; set; } = [];
	}

	private sealed class UserRecord
	{
		public string Login { get; set; } = string.Empty;
		public string PasswordHash { get; set; } = string.Empty;
		public UserRole Role { get; set; }
	}
}
