/*
 * Plays one song at a time through the framework media player and crossfades between songs. Play
 * starts a song at once when nothing is current and otherwise queues it. Update is called with
 * elapsed time; it fades the current song out, swaps in the queued one once playback has stopped,
 * and fades back up to max_volume.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;

namespace JALVOTRO.Utility;

public class SongManager
{
	public Song Current
	{
		get{ return current; }
	}

	public bool Has_next
	{
		get{ return next != null; }
	}

	private Song current = null;
	private Song next = null;

	public float max_volume = 1.0f;

	public SongManager()
	{
		MediaPlayer.Volume = 0;
	}

	public void Update( float time )
	{
		if( MediaPlayer.State == MediaState.Paused )
		{
			return;
		}

		if( current == null && next == null )
		{
			return;
		}

		if( next != null && MediaPlayer.Volume > 0 )
		{
			MediaPlayer.Volume -= Fade_speed * time * max_volume;
			if( MediaPlayer.Volume <= 0 )
			{
				MediaPlayer.Stop();
				MediaPlayer.Volume = 0;
			}
		}
		else
		if( MediaPlayer.Volume != max_volume )
		{
			float a_volume = MediaPlayer.Volume + Fade_speed * time * max_volume;
			if( a_volume != MediaPlayer.Volume )
			{
				if( a_volume >= max_volume )
				{
					MediaPlayer.Volume = max_volume;
				}
				else
				{
					MediaPlayer.Volume = a_volume;
				}
			}
		}

		if( MediaPlayer.State == MediaState.Stopped )
		{
			current = next;
			next = null;

			if( current != null )
			{
				MediaPlayer.Play( current );
			}
		}
	}

	public void Pause()
	{
		MediaPlayer.Pause();
	}

	public void Resume()
	{
		MediaPlayer.Resume();
	}

	public void Stop()
	{
		current = null;
		next = null;
		MediaPlayer.Stop();
		MediaPlayer.Volume = 0;
	}

	public void Play( Song song, float volume, bool force = false )
	{
		MediaPlayer.Volume = volume;

		if( current == song )
		{
			return;
		}

		if( force )
		{
			Stop();
		}

		if( current == null )
		{
			current = song;
			MediaPlayer.Play( current );
			MediaPlayer.Volume = volume;
		}
		else
		{
			next = song;
		}
	}

	/// <summary>
	/// Volume change per unit of time, scaled by max_volume; at time 1 and max_volume 1, a full
	/// fade from 1 to 0 takes 60 calls.
	/// </summary>
	public static float Fade_speed = 0.4f / 24;
}
