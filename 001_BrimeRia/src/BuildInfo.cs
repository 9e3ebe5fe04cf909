/*
 * Compile-time constants giving the build's version, commit identifier and default renderer
 * choices.
 */
namespace BrimeRia
{
    public static class BuildInfo
    {
        public const string Version = "0.3.1";
        public const string Commit = "0a5d897715dc";
        public const bool ModernRenderer = false;
        public const string DefaultRenderer = "godot";
    }
}
