// Stand-in for the Collabrary COM audio output (Speaker), which cannot be had here; written from
// its callers. It takes the settings and plays nothing.
namespace Collabrary
{
	/// <summary>A block of sound samples.</summary>
	public interface IWaveform
	{
	}

	public interface Speaker
	{
		float Buffering { get; set; }
		float ResyncTimeout { get; set; }
		void Play( IWaveform waveform );
	}

	public class SpeakerClass : Speaker
	{
		public float Buffering { get; set; }
		public float ResyncTimeout { get; set; }

		public void Play( IWaveform waveform )
		{
		}
	}
}
