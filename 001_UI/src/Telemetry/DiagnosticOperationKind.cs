/*
 * The operation a diagnostic was recorded during, covering boot, scene and screen changes, saving,
 * asset and voice work, placement and media. Unknown is the zero default.
 */
namespace Telemetry
{
    internal enum DiagnosticOperationKind
    {
        Unknown,
        Boot,
        SceneTransition,
        ScreenChange,
        LifecycleSave,
        RunSave,
        Recovery,
        AssetLoad,
        AssetInstantiate,
        VoiceLoad,
        VoicePlay,
        Placement,
        PivotRent,
        MapDictionary,
        VideoPlayback,
        FontLookup,
        AudioOutput,
        Save
    }
}
