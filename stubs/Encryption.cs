// Stand-in for the service's encryption (Google.Play.Games.Encryption, Google.Play.Games.Service.Util).
// The key file in the app data folder holds 32 random bytes, made by Initialize when missing; an
// encrypted file is a 16-byte IV followed by AES-256-CBC/PKCS7 ciphertext.
using System;
using System.IO;
using System.Security.Cryptography;
using Google.Play.Games.Encryption;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Encryption
{
    public interface IByteEncryptionManager
    {
        void Initialize();
        byte[] Decrypt(byte[] encrypted);
    }

    public static class EncryptionManager
    {
        public enum ReadErrorDescriptor
        {
            /// <summary>
            /// An unreadable key throws.
            /// </summary>
            Crash
        }
    }
}

namespace Google.Play.Games.Service.Util
{
    public sealed record AppDataPathTools(string AppDataDir);

    public static class AppInfoShared
    {
        /// <summary>
        /// Set by the host to the service's app data folder.
        /// </summary>
        public static AppDataPathTools AppDataPathTools { get; set; } = new(Path.GetTempPath());
    }

    public class EncryptionManagerWrapper(AppDataPathTools appDataPathTools, string keyFileName,
        EncryptionManager.ReadErrorDescriptor readErrorDescriptor, IRecorderLogger recorderLogger)
        : IByteEncryptionManager
    {
        private const int KeySize = 32;
        private const int IvSize = 16;
        private byte[]? _key;

        public void Initialize()
        {
            var keyPath = Path.Combine(appDataPathTools.AppDataDir, keyFileName);
            if (!File.Exists(keyPath))
            {
                Directory.CreateDirectory(appDataPathTools.AppDataDir);
                File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(KeySize));
            }

            var key = File.ReadAllBytes(keyPath);
            _key = key.Length == KeySize
                ? key
                : throw new CryptographicException($"Unreadable key {keyPath} ({readErrorDescriptor})");
        }

        public byte[] Decrypt(byte[] encrypted)
        {
            using var aes = Aes.Create();
            aes.Key = _key ?? throw new InvalidOperationException("Not initialized");
            return aes.DecryptCbc(encrypted.AsSpan(IvSize), encrypted.AsSpan(0, IvSize));
        }
    }
}
