// Stand-in for the game's voice chat library (DissonanceVoip): the state of one remote speaker, whose
// playback volume the game and the fixes set.
namespace Dissonance
{
    public class VoicePlayerState
    {
        public float Volume { get; set; } = 1f;
    }
}
