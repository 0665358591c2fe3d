/*
 * Holds one playing effect instance at a time and ties its pan and volume to a screen position,
 * using the ambient helpers for pan and distance falloff.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace JALVOTRO.Utility;

public class SoundRequest
{
	public SoundEffectInstance Instance
	{
		get;
		private set;
	}

	/// <summary>
	/// Any earlier instance is stopped and disposed before the new one is taken over and played.
	/// </summary>
	public void PlayRequest( SoundEffectInstance instance, Vector2 position, float strength, Vector2 screen_size )
	{
		if( Instance != null )
		{
			if( Instance.State != SoundState.Stopped )
			{
				Instance.Stop( true );
			}

			Instance.Dispose();
		}

		Instance = instance;
		Instance.Play();

		Update( position, strength, screen_size, 0 );
	}

	public void Update( Vector2 position, float strength, Vector2 screen_size, float pitch )
	{
		if( IsFinished() )
		{
			return;
		}

		position -= screen_size / 2;
		Instance.Pan = SoundEffectList.GetPan( position, screen_size );
		Instance.Volume = MathHelper.Min( strength, SoundEffectList.GetMaxStrength( position, screen_size ) );
		Instance.Pitch = pitch;
	}

	public bool IsFinished()
	{
		return Instance == null || Instance.State == SoundState.Paused || Instance.State == SoundState.Stopped;
	}
}
