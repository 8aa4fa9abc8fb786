/*
 * Reads the override file as plain text without locking it. A missing file yields null instead of
 * an exception.
 */
using Google.Hpe.Utils;
using System.IO;
using System.Security;
using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Phenotype
{
    public class PhenotypeFlagsOverridesReaderUnencrypted : IPhenotypeFlagsOverridesReader
    {
        public string Read(string flagsOverridePath, IRecorderLogger recorderLogger)
        {
            if (!File.Exists(flagsOverridePath))
            {
                return null;
            }

            return FileUtil.ReadAllTextWithoutLocking(flagsOverridePath);
        }
    }
}
