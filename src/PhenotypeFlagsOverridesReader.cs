/*
 * Reads an encrypted override file and returns its decrypted content as UTF-8 text. Each call
 * builds and initializes a new encryption manager using a key file in the app data path, reads the
 * file's bytes without locking it, then decrypts them.
 */
using System.Text;
using Google.Hpe.Utils;
using Google.Play.Games.Encryption;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.Util;

namespace Google.Play.Games.Service.Phenotype
{
    public class PhenotypeFlagsOverridesReader : IPhenotypeFlagsOverridesReader
    {
        private const string EncryptionKeyFileName = "phenotype_encryption_key";

        public string Read(string flagsOverridePath, IRecorderLogger recorderLogger)
        {
            IByteEncryptionManager encryptionManager = new EncryptionManagerWrapper(
                AppInfoShared.AppDataPathTools,
                EncryptionKeyFileName,
                EncryptionManager.ReadErrorDescriptor.Crash,
                recorderLogger);

            // Must run before Decrypt so the key is loaded.
            encryptionManager.Initialize();
            var readTextBytes = FileUtil.ReadAllBytesWithoutLocking(flagsOverridePath);
            var decryptedText = encryptionManager.Decrypt(readTextBytes);
            return Encoding.UTF8.GetString(decryptedText);
        }
    }
}
