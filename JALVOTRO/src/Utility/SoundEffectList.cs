/*
 * Merges many emitters of one ambient sound into a single playing instance. Each frame, callers
 * Register positions, strengths and speeds. Update then averages them, sets pan and a strength cap
 * from where the average lands on screen, derives pitch and volume, and clears the sums. With no
 * registrations, the target volume drops to 0.
 */
using Microsoft.Xna.Framework;
using JALVOTRO.Engine;

namespace JALVOTRO.Utility;

public class SoundEffectList
{
	public int Samples
	{
		get{ return samples; }
	}

	public bool samples_adjuct_pitch = true;

	private AmbienceSoundItem sound;

	private int samples;
	private Vector3 position;

	private float strength;
	private float speed;
	private float volume;

	private float last_speed = 1.0f;

	public SoundEffectList( GameSound sound, float volume = 1, bool loop = true )
	{
		this.sound = new AmbienceSoundItem( sound, loop );
		this.volume = volume;
	}

	public void Update( float step, Matrix camera, Vector2 screen_size, float volume, float pitch_factor = 1 )
	{
		Update( step, step, camera, screen_size, volume, pitch_factor );
	}

	public void Update( float step, float pitch_step, Matrix camera, Vector2 screen_size, float volume, float pitch_factor = 1 )
	{
		if( samples > 0 )
		{
			position /= samples;
			strength /= samples;

			CalculateDirection( camera, screen_size );
			CalculatePitchAndVolume( pitch_step, pitch_factor );
		}
		else
		{
			sound.volume_target = 0;
			last_speed = 1;
		}

		if( sound.volume_target > volume )
		{
			sound.volume_target = volume;
		}

		sound.UpdateVolume( step );
		sound.UpdateState( 0 );

		position = Vector3.Zero;
		strength = 0;
		speed = 0;
		samples = 0;
	}

	/// <summary>
	/// Registrations weaker than 0.1 are ignored and don't count as samples; speed keeps the
	/// highest value of the frame, not a sum.
	/// </summary>
	public void Register( Vector3 position, float strength, float speed )
	{
		if( strength < 0.1 )
		{
			return;
		}

		this.position += position;

		this.strength += strength;
		this.speed = MathHelper.Max( this.speed, speed );

		samples ++;
	}

	public void Stop()
	{
		samples = 0;
		sound.Stop();
	}

	private void CalculatePitchAndVolume( float step, float pitch_factor )
	{
		// Speed moves toward this frame's value by at most step per update, so going from 1 to 2
		// with step 0.25 takes four updates.
		if( last_speed > speed )
		{
			speed = MathHelper.Max( last_speed - step, speed );
		}
		else
		if( last_speed < speed )
		{
			speed = MathHelper.Min( last_speed + step, speed );
		}
		last_speed = speed;
		
		if( samples > 1 && samples_adjuct_pitch )
		{
			// Each sample past the first adds 2% to speed: three samples at speed 1 and factor 1
			// give 1.04 - 1 = 0.04, clamped to -1..0.5.
			sound.Instance.Pitch = MathHelper.Clamp( speed * ( (samples - 1) * 0.02f + 1 ) * pitch_factor - 1, -1, 0.5f );
		}
		else
		{
			sound.Instance.Pitch = MathHelper.Clamp( speed * pitch_factor - 1, -1, 0.5f );
		}

		// Below pitch -0.5, volume is scaled down; pitch -0.8 gives strength times 0.3.
		if( sound.Instance.Pitch < -0.5 )
		{
			sound.volume_target = MathHelper.Clamp( strength * ( sound.Instance.Pitch + 1 ) * 1.5f, 0, 1 ) * volume;
		}
		else
		{
			sound.volume_target = MathHelper.Clamp( strength, 0, 1 ) * volume;
		}
	}

	private void CalculateDirection( Matrix camera, Vector2 screen_size )
	{
		Vector3 center = Vector3.Transform( position, camera );
		Vector2 flat_center = new Vector2( center.X, center.Y );
		flat_center -= screen_size / 2;
		
		sound.Instance.Pan    = GetPan( flat_center, screen_size );

		float max_strength = GetMaxStrength( flat_center, screen_size );

		if( strength > max_strength )
		{
			strength = max_strength;
		}
	}

	internal static float GetPan( Vector2 center, Vector2 screen_size )
	{
		return MathHelper.Clamp( center.X / screen_size.X, -1, 1 );		
	}

	/// <summary>
	/// On 800x600, an offset of 700 from centre gives 1 - 700/1400/1.5, about 0.67, and the cap
	/// reaches 0 at 2100.
	/// </summary>
	internal static float GetMaxStrength( Vector2 center, Vector2 screen_size )
	{
		float length = center.Length();
		return MathHelper.Clamp( 1.0f - length / ( screen_size.X + screen_size.Y ) / 1.5f, 0, 1 );
	}
}
