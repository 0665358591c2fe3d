/*
 * Writes and reads the summary header of a save file. Save writes the player's name, colors,
 * wealth, the current UTC time, game year and month, play time, vehicle counts and logo name in a
 * fixed order. The constructor reads them back in that same order, so a change to one side needs
 * the matching change to the other. The preview and file fields are not set here.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using IXVIRO.GameWorld;
using JALVOTRO.Utility;

namespace IXVIRO.Data;

public class SaveFileInfo
{
	public string Company_name { get; private set; }

	public Color Color_main { get; private set; }

	public Color Color_secondary { get; private set; }

	public long Wealth { get; private set; }

	public int Logo { get; private set; }

	public DateTime Date { get; private set; }

	public short Game_year { get; private set; }

	public byte Game_month { get; private set; }

	public decimal Time_played { get; private set; }

	public int Road_vehicles { get; private set; }

	public int Trains { get; private set; }

	public int Planes { get; private set; }

	public int Ships { get; private set; }

	public Texture2D preview=null;

	public string file=null;

	public SaveFileInfo(ReadingStream stream)
	{
		Load(stream);
	}

	public static void Save(SavingStream stream,GameScene scene)
	{
		Company player=scene.Session.GetPlayer();
		stream+=player.Info.Name;
		stream+=player.Color_main;
		stream+=player.Color_secondary;
		stream+=player.Wealth;
		// Stored as the long from ToBinary and turned back with DateTime.FromBinary when loading.
		stream+=DateTime.UtcNow.ToBinary();
		stream+=scene.Session.Year;
		stream+=scene.Session.Month;
		stream+=scene.Time_played;
		stream+=player.Road_vehicles;
		stream+=player.Trains;
		stream+=player.Planes;
		stream+=player.Ships;
		stream+=MainData.Logos_back[player.Info.Logo].Name;
	}

	private void Load(ReadingStream stream)
	{
		Company_name=(string)stream;
		Color_main=(Color)stream;
		Color_secondary=(Color)stream;
		Wealth=(long)stream;
		Date=DateTime.FromBinary((long)stream);
		Game_year=(short)stream;
		Game_month=(byte)stream;
		Time_played=(decimal)stream;
		Road_vehicles=(int)stream;
		Trains=(int)stream;
		Planes=(int)stream;
		Ships=(int)stream;
		// The logo name is optional at the end; if it is absent or matches no logo, Logo stays 0.
		if(!((PriraVio.IO.ReadingStream)stream).End)
		{
			string name=(string)stream;
			for(int i=0;i<MainData.Logos_back.Length;i++)
			{
				if(MainData.Logos_back[i].Name==name)
				{
					Logo=i;
					break;
				}
			}
		}
	}
}
