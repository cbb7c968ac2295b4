/*
 * Reads the crane hook JSON beside the assembly on the first `Get`, validates it, and caches the
 * result for all later calls. A missing file or a failed check throws from that first call.
 * `Lazy<T>` caches the exception, so later calls throw it again.
 */
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Config
{
    public static class CraneHookConfigProvider
    {
        private const string ConfigRelativePath = @"Config\CraneHookConfig.json";
        private static readonly Lazy<CraneHookConfig> CachedConfig = new(LoadCore);

        public static CraneHookConfig Get() => CachedConfig.Value;

        private static CraneHookConfig LoadCore()
        {
            var assemblyDir = Path.GetDirectoryName(typeof(CraneHookConfigProvider).Assembly.Location) ?? AppContext.BaseDirectory;
            var path = Path.Combine(assemblyDir, ConfigRelativePath);
            if (!File.Exists(path))
                throw new FileNotFoundException("Missing crane hook configuration file.", path);

            var config = ObjectMapper.Deserialize<CraneHookConfig>(File.ReadAllText(path));
            Validate(config);
            return config;
        }

        private static void Validate(CraneHookConfig config)
        {
            if (string.IsNullOrWhiteSpace(config.BlockName) ||
                string.IsNullOrWhiteSpace(config.BlockFileName) ||
                string.IsNullOrWhiteSpace(config.Folder))
                throw new InvalidOperationException("Crane hook configuration must define blockName, blockFileName and folder.");

            // Each offset must be strictly greater than zero. An offset of 0 on any axis is
            // rejected just as a negative one is.
            if (config.HookPointOffsetXMm <= 0 || config.HookPointOffsetYMm <= 0 || config.HookPointOffsetZMm <= 0)
                throw new InvalidOperationException("Crane hook configuration offsets must be positive.");
        }
    }
}
