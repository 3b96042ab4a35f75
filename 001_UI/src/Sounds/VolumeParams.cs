/*
 * Provides a shared table of default volumes, each 1, keyed by seven named volume parameters. Only
 * the field is readonly, so a caller that writes to the dictionary changes the defaults
 * everywhere.
 */
using System.Collections.Generic;

namespace Sounds
{
    public static class VolumeParams
    {
        public static readonly Dictionary<string, float> DEFAULT_VOLUMES = new()
        {
            {"MasterVolume",   1f},
            {"SEVolume",       1f},
            {"UIVolume",       1f},
            {"MapObjectsVolume",       1f},
            {"PlayerVolume",   1f},
            {"BGMVolume",      1f},
            {"VoiceVolume",    1f},
        };
    }
}
