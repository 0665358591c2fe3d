/*
 * Owns the song manager, the ambient sounds and one background effect, and advances all three from
 * Update. The background volume eases toward its target on each call. The instance is paused at
 * zero and resumed or started again above zero.
 */
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using JALVOTRO.Engine;

namespace JALVOTRO.Utility;

/// <summary>
/// Class representing a sound system. Handles mixing of out-of-world sounds
/// </summary>
public class SoundSystem : IDisposable
{
	public SongManager Song_manager
	{
		get; private set;
	}

	public AmbienceSounds Ambience
	{
		get; private set;
	}

	private SoundEffectInstance background;

	private float background_volume;
	private float background_target;

	/// <summary>
	/// A failure while creating the song manager is swallowed and leaves Song_manager null, which
	/// is why Update calls it with ?.
	/// </summary>
	public SoundSystem()
	{
		try
		{
			// Might later become null if no song device is available
			Song_manager = new();
		}
		catch
		{

		}

		Ambience = new();
	}

	public void Update( float time, GameEngineData data )
	{
		Song_manager?.Update( time );
		
		Ambience.Update( time, data );

		if( background == null )
		{
			return;
		}

		// Volume moves by time / 10 per call, so with time 1 it goes from 0 to 1 in ten calls;
		// both branches clamp so the target isn't overshot.
		float volume = time / 10;
		if( background_target > background_volume )
		{
			background_volume += volume;
			if( background_volume > background_target )
			{
				background_volume = background_target;
			}
		}
		else
		{
			background_volume -= volume;
			if( background_volume < background_target )
			{
				background_volume = background_target;
			}
		}

		background.Volume = background_volume;

		if( background_volume > 0 )
		{
			if( background.State == SoundState.Paused )
			{
				background.Resume();
			}
			else
			if( background.State == SoundState.Stopped )
			{
				background.Play();
			}
		}
		else
		{
			if( background.State != SoundState.Stopped && background.State != SoundState.Paused )
			{
				background.Pause();
			}
		}
	}

	public void SetBackgroundVolume( float volume )
	{
		background_target = volume;
	}

	public void SetBackground( SoundEffectInstance background )
	{
		this.background = background;
	}

	public void Dispose()
	{
		if( background != null )
		{
			if( background.State != SoundState.Stopped )
			{
				background.Stop();
			}
			background.Dispose();
			background = null;
		}

		Ambience.Dispose();
	}
}
