using System.Security.Cryptography;
using System.Text;
using SOLVOTRA.ScannerAgent.Tray.Storage;

namespace SOLVOTRA.ScannerAgent.Tray.Configuration;

/// <summary>
/// Keeps named secrets (the agent API key, the access token) as DPAPI-protected files, readable only
/// by the Windows user who stored them. Nothing here logs or returns a secret other than GetSecret.
/// </summary>
internal sealed class ProtectedSecretStore
{
	private readonly string _secretsDirectory;

	public ProtectedSecretStore(AppPaths paths)
	{
		_secretsDirectory = Path.Combine(paths.RootDirectory, "secrets");
	}

	/// <summary>
	/// Null when the secret was never stored or can no longer be unprotected (another user, another
	/// machine, a damaged file).
	/// </summary>
	public string? GetSecret(string name)
	{
		var filePath = GetSecretFilePath(name);
		if (!File.Exists(filePath))
		{
			return null;
		}

		try
		{
			var protectedBytes = File.ReadAllBytes(filePath);
			var plainBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
			return Encoding.UTF8.GetString(plainBytes);
		}
		catch (Exception exception) when (exception is CryptographicException || AppPaths.IsRecoverableFileSystemException(exception))
		{
			return null;
		}
	}

	public void SetSecret(string name, string value)
	{
		Directory.CreateDirectory(_secretsDirectory);
		var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
		File.WriteAllBytes(GetSecretFilePath(name), protectedBytes);
	}

	public void DeleteSecret(string name)
	{
		var filePath = GetSecretFilePath(name);
		if (File.Exists(filePath))
		{
			File.Delete(filePath);
		}
	}

	private string GetSecretFilePath(string name)
	{
		return Path.Combine(_secretsDirectory, ScannedFileStore.ToSafeFileName(name) + ".bin");
	}
}
