/*
 * Wraps a named sound that is resolved from engine data either at construction or later through
 * Find. A name starting with "ambience" makes it an ambience sound; any other name makes it a UI
 * sound. Play scales the volume by the sound's own volume, the master setting and the setting for
 * its type.
 */
using System;
using JALVOTRO;
using JALVOTRO.Engine;

namespace IXVIRO.Data;

public class SoundLink
{
	public enum SoundType
	{
		UI,
		Ambience
	}

	private string name;

	private TimeSpan last_play;

	public GameSound Sound { get; private set; }

	public SoundType Sound_type { get; private set; }

	public SoundLink(GameEngineData data,string name)
	{
		if(name==null)
		{
			return;
		}
		this.name=name;
		if(data!=null)
		{
			Find(data);
		}
	}

	public void Find(GameEngineData data)
	{
		if(Sound!=null||name==null)
		{
			return;
		}
		Sound=data.GetLoadData(name) as GameSound;
		Sound_type=(name.StartsWith("ambience") ? SoundType.Ambience : SoundType.UI);
		if(Sound==null&&name!=null)
		{
			throw new NullReferenceException("Sound "+name+" is null");
		}
	}

	public void Play(float volume=1f)
    {
		if(Sound==null||!Sound.Can_play)
			return;
		volume*=Sound.Volume*Main.Settings.audio;
		if(Sound_type==SoundType.UI)
		{
			volume*=Main.Settings.audio_ui;
		}
		else
		{
			volume*=Main.Settings.ambience;
		}
		// A zero or NaN volume also stops here, because the negated comparison is true for NaN.
		if(!(volume>0f))
		{
			return;
		}
		// Plays that come within 64 ms of the last one from this link are dropped.
		if((GameEngine.Last.Metrics.Time_played-last_play).TotalMilliseconds>64.0)
		{
			Sound.Get().Play(volume,0f,0f);
			Sound.MarkPlayed();
			last_play=GameEngine.Last.Metrics.Time_played;
		}
	}

	public void SetAmbience(float amount)
	{
		if(Sound!=null)
		{
			GameEngine.Last.Sound_system.Ambience.SetVolume(Sound,amount);
		}
	}
}
