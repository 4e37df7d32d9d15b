/*
 * Turns command-line arguments into batch settings, but only when the first argument is
 * "--auto-batch". It returns null if the source folder or the result file is missing, makes the
 * paths absolute, and defaults and clamps the parallel count.
 */
using System;
using System.IO;

namespace RaldeLor
{
    internal sealed class AutomaticBatchOptions
    {
        public string SourceFolder { get; private set; }
        public string ResultFile { get; private set; }
        public string ManifestFile { get; private set; }
        public int ParallelCount { get; private set; }

        public static AutomaticBatchOptions TryParse(string[] args)
        {
            if (args == null || args.Length == 0) return null;
            if (!string.Equals(args[0], "--auto-batch", StringComparison.OrdinalIgnoreCase)) return null;
            string source = GetValue(args, "--auto-batch");
            string result = GetValue(args, "--result");
            string manifest = GetValue(args, "--manifest");
            int parallel;
            if (!int.TryParse(GetValue(args, "--parallel"), out parallel)) parallel = 6;
            // A missing or non-integer value falls back to 6, then is clamped to 1..16; 40 becomes
            // 16, 0 becomes 1.
            parallel = Math.Max(1, Math.Min(16, parallel));
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(result)) return null;
            // The manifest is optional and becomes an empty string, not null, when it is absent.
            return new AutomaticBatchOptions
            {
                SourceFolder = Path.GetFullPath(source),
                ResultFile = Path.GetFullPath(result),
                ManifestFile = string.IsNullOrWhiteSpace(manifest) ? string.Empty : Path.GetFullPath(manifest),
                ParallelCount = parallel
            };
        }

        private static string GetValue(string[] args, string name)
        {
            // The loop stops one short of the end, so a flag in the last position has no value and
            // yields an empty string; the first match wins.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            }
            return string.Empty;
        }
    }
}
