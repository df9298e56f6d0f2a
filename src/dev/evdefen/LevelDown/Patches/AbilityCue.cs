/*
 * Lists sound cues; Jump.TrackJump passes DoubleJump to AbilityAudio.Play.
 */
namespace dev.evdefen.LevelDown.Patches
{
    public enum AbilityCue
    {
        Throw,
        Landing,
        Devour,
        Revive,
        LevelReady,
        CritEndure,
        CritGift,
        DoubleJump
    }
}
