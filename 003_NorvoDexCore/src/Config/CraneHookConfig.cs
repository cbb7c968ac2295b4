/*
 * Settings for the crane hook block: which block and file to use, the folder it sits in, and the
 * hook point offsets in millimetres.
 */
namespace NorvoDex.Core.Config
{
    public sealed class CraneHookConfig
    {
        public string BlockName { get; set; } = string.Empty;
        public string BlockFileName { get; set; } = string.Empty;
        public string Folder { get; set; } = string.Empty;
        public double HookPointOffsetXMm { get; set; }
        public double HookPointOffsetYMm { get; set; }
        public double HookPointOffsetZMm { get; set; }
    }
}
