/*
 * Drives the player's Spine facial expressions and voice lip sync through a
 * PlayerSpinePresentation. Update pulls the scene's current voice playback each frame, and
 * SynchronizeVoice looks up a say_ animation only when the session or voice id changes, keeping
 * the result in _voiceAnimation. The eye, mouth, eyebrow and effect setters all go through
 * Expression, which adds the "face_ef/" prefix and passes a track index, animation name, optional
 * return name and delay to the presentation. SetAnimationState or SetPresentation must run first;
 * until then each call does nothing because _presentation is null.
 */
using Cysharp.Threading.Tasks;
using Scene;
using Sounds;
using Spine;
using Spine.Unity;
using UnityEngine;
using Animator.Spine.Momoko;

namespace Animator
{
/// <summary>
///     プレイヤーの表情用のスクリプト
///     表情の制御をこのスクリプトに集約して良いレイヤーを増やさない
/// </summary>
public class PlayerFacialAnimator : MonoBehaviour
{
    private SpineActor _playerAnimationState;
    private PlayerSpinePresentation _presentation;
    /// <summary>
    /// Last playback session and voice id seen; a change in either one triggers a new lookup of the
    /// say_ animation.
    /// </summary>
    private long _cachedSession;
    private string _cachedVoice;
    /// <summary>
    /// Animation name for the current voice, or null when the voice is not a lip-sync target or the
    /// skeleton has neither say_ variant.
    /// </summary>
    private string _voiceAnimation;
    /// <summary>
    /// Seconds that SetFaceSetOgege passes to each of its four expression calls when no duration is
    /// given.
    /// </summary>
    private const float DefaultOgegeDuration = 2f;

    public void SetAnimationState(SpineActor state)
    {
        // Builds a new presentation around the same actor; use SetPresentation to share one that
        // already exists.
        SetPresentation(state, new PlayerSpinePresentation(state));
    }

    public void SetPresentation(SpineActor state, PlayerSpinePresentation presentation)
    {
        _playerAnimationState = state;
        _presentation = presentation;
        // Clearing the cache makes the next sync with a real session or voice id run the lookup
        // against the new actor.
        _cachedSession = 0;
        _cachedVoice = null;
    }

    /// <summary>
    /// Polling every frame lets lip sync follow the scene's playback without callers pushing
    /// changes.
    /// </summary>
    void Update() => SynchronizeVoice(ZalraliaSceneManager.CurrentVoicePlayback);

    /// <summary>
    /// On disable, passes a default snapshot, no animation and advancing off to the presentation.
    /// </summary>
    void OnDisable() => _presentation?.SynchronizeVoice(default(VoicePlaybackSnapshot), null, false);

    public void SynchronizeVoice(VoicePlaybackSnapshot playback)
    {
        if (_presentation == null)
        {
            return;
        }

        // The same voice id under a new session also counts as a change, so a replayed voice
        // resolves again.
        if (_cachedSession != playback.Session || _cachedVoice != playback.VoiceId)
        {
            _cachedSession = playback.Session;
            _cachedVoice = playback.VoiceId;
            // Cleared before the check so that a voice that is not a target ends with null.
            _voiceAnimation = null;
            if (IsLipSyncTargetVoice(playback.VoiceId))
            {
                var name = "say_" + playback.VoiceId;
                // Tries the face_ef/ path first and then the bare name, e.g. lazy016 checks
                // "face_ef/say_lazy016" and then "say_lazy016". This needs _playerAnimationState,
                // which SetPresentation sets together with _presentation.
                _voiceAnimation = (_playerAnimationState.Data.FindAnimation("face_ef/" + name) ?? _playerAnimationState.Data.FindAnimation(name))?.Name;
            }
        }
        // Advancing is allowed only while this component is active and enabled and the actor
        // reports that it can advance.
        _presentation.SynchronizeVoice(playback, _voiceAnimation, isActiveAndEnabled && _playerAnimationState.CanAdvancePresentation);
    }

    public void PlayVoiceLipSync(string voiceId) => SynchronizeVoice(ZalraliaSceneManager.CurrentVoicePlayback);
    public void StopVoiceLipSync() => SynchronizeVoice(ZalraliaSceneManager.CurrentVoicePlayback);

    // CueSheet (lazy_) のうち口パクするボイスのみ true。
    // それ以外は say_ があっても再生しない。
    private static bool IsLipSyncTargetVoice(string voiceId)
    {
        // Matches are exact and case-sensitive; a null id falls to default and returns false.
        switch (voiceId)
        {
            case "lazy014_1":
            case "lazy014_2":
            case "lazy015_1":
            case "lazy015_2":
            case "lazy016":
            case "lazy017":
            case "lazy018":
            case "lazy019":
            case "lazy042":
            case "lazy043":
            case "lazy044":
            case "lazy045":
            case "lazy046":
            case "lazy047":
            case "lazy048":
            case "lazy049":
            case "lazy050":
            case "lazy051":
            case "lazy052":
            case "lazy053":
            case "lazy054":
            case "lazy055":
            case "lazy056":
            case "lazy057":
            case "lazy058":
            case "lazy059":
            case "lazy060":
            case "lazy061":
            case "lazy062":
            case "lazy063":
            case "lazy064":
            case "lazy068":
            case "lazy069":
            case "lazy070":
            case "lazy071":
            case "lazy072":
            case "lazy073":
            case "lazy074":
            case "lazy075":
                return true;
            default:
                return false;
        }
    }



    /// <summary>
    /// All four tracks get the same duration. When it is positive, each call also passes its return
    /// animation.
    /// </summary>
    public void SetFaceSetOgege(float durationToDefault = DefaultOgegeDuration)
    {
        SetMouthAwawa(durationToDefault);
        SetEyeClose(durationToDefault);
        SetEffectBad(durationToDefault);
        SetEffectShade(durationToDefault);
    }

    /// <summary>
    /// Both names get the "face_ef/" prefix, while a null return name stays null. The track enum is
    /// sent as its int value.
    /// </summary>
    private void Expression(PlayerAnimationController.PlayerSpineTrack track, string name, string returnName,
        float delay) =>
        _presentation?.Expression((int)track, "face_ef/" + name, returnName == null ? null : "face_ef/" + returnName, delay);

    public void SetEffectBad(float delayToOff)
    {
        Expression(PlayerAnimationController.PlayerSpineTrack.EffBad,
            "effect_bad_on",
            delayToOff > 0 ? "effect_bad_off" : null,
            delayToOff);
    }

    public void SetEffectShade(float delayToOff)
    {
        Expression(PlayerAnimationController.PlayerSpineTrack.EffShade,
            "effect_shade_on",
            delayToOff > 0 ? "effect_shade_off" : null,
            delayToOff);
    }

    // -------------------------------------------目-------------------------------------------------------------------#
    private void Eye(string name, float duration)
    {
        // e.g. SetEyeClose(1.5) sends "face_ef/eye_close" with return "face_ef/eye_default" and
        // delay 1.5. A duration of 0 sends no return name.
        Expression(PlayerAnimationController.PlayerSpineTrack.Eye, "eye_" + name, duration > 0 ? "eye_default" : null, duration);
    }

    public void SetEyeClose(float durationToDefault = 0) => Eye("close", durationToDefault);

    public void SetEyeDefault(float durationToDefault = 0) => Eye("default", durationToDefault);

    public void SetEyeDoya(float durationToDefault = 0) => Eye("doya", durationToDefault);

    public void SetEyeGrin(float durationToDefault = 0) => Eye("grin", durationToDefault);

    public void SetEyeScared(float durationToDefault = 0) => Eye("scared", durationToDefault);

    // -------------------------------------------口-------------------------------------------------------------------#

    private void Mouth(string name, float duration)
    {
        Expression(PlayerAnimationController.PlayerSpineTrack.Mouth, "mouth_" + name, duration > 0 ? "mouth_default" : null, duration);
    }

    public void SetMouthAwawa(float durationToDefault = 0)
    {
        Mouth("awawa", durationToDefault);
    }

    public void SetMouthDefault(float durationToDefault = 0)
    {
        Mouth("default", durationToDefault);
    }

    public void SetMouthSmile(float durationToDefault = 0)
    {
        Mouth("smile", durationToDefault);
    }
    
    // -------------------------------------------眉-------------------------------------------------------------------#

    public void SetEyebrowV(float durationToDefault)
    {
        // Unlike the eye and mouth helpers, this passes eyebrow_v_off as the return name even when
        // the duration is 0.
        Expression(PlayerAnimationController.PlayerSpineTrack.Eyebrow, "eyebrow_v_on", "eyebrow_v_off", durationToDefault);
    }

    public void SetEyebrowDefault()
    {
        // Delay 0 and no return name, so eyebrow_default is set with nothing to follow it.
        Expression(PlayerAnimationController.PlayerSpineTrack.Eyebrow, "eyebrow_default", null, 0);
    }
}
} 
