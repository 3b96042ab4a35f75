/*
 * Builds a voice asset address by appending the id, zero-padded to three digits, to a fixed
 * prefix.
 */
namespace Sounds
{
    public static class VoicePlayerConfig
    {
        private const string Prefix = "lazy";
        private const int NumberDigits = 3;

        public static string GetAddress(int id)
        {
            // Example: 7 gives "007" after the prefix, 1234 keeps all four digits, and -5 gives
            // "-005".
            return Prefix + id.ToString($"D{NumberDigits}");
        }
    }
}
