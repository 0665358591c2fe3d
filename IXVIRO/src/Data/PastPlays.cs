/*
 * Keeps a capped list of past company setups in a text file in the user data folder, loading it on
 * first use. Save records a company's colors, logo name and hub country unless an entry with those
 * same four values already exists, then rewrites the whole file. GetPastPlay offers one stored
 * entry whose name no company in the session uses.
 */
using System.IO;
using Microsoft.Xna.Framework;
using IXVIRO.GameWorld;
using JALVOTRO;
using JALVOTRO.Utility;
using PriraVio.DefReader;
using PriraVio.IO;
using PriraVio.Utility;

namespace IXVIRO.Data;

public static class PastPlays
{
	/// <summary>
	/// Null until the first Load, then shared by every call.
	/// </summary>
	private static DefValueArray history=null;

	public static DefValueArray GetPastPlay(Session session,CHash16Bit hash)
	{
		Load();
		int a=hash.NextInt();
		for(int i=0;i<history.Children.Count;i++)
		{
			// Scans each entry once from a hash-chosen start and wraps around; with 5 entries and
			// a=7 it tries 2, 3, 4, 0, 1.
			int index=(i+a)%history.Children.Count;
			if(NameValid(history.Children[index].Name,session))
			{
				return history.Children[index];
			}
		}
		// Null when the list is empty or every stored name is taken.
		return null;
	}

	private static bool NameValid(string name,Session session)
	{
		for(int i=0;i<session.Companies.Count;i++)
		{
			if(session.Companies[i].Info.Name==name)
			{
				return false;
			}
		}
		return true;
	}

	public static void Save(Company company,GameScene scene)
	{
		Load();
		string color1=ColorUtility.GetHex(company.Info.Color_main);
		string color2=ColorUtility.GetHex(company.Info.Color_secondary);
		string icon=MainData.Logos_front[company.Info.Logo].Name;
		string country=scene.Cities[(int)company.GetHub(0).City].GetCountry(scene).ISO3166_1;
		for(int i=0;i<history.Children.Count;i++)
		{
			if(history.Children[i].GetValue("color_main").value==color1&&history.Children[i].GetValue("color_secondary").value==color2&&
				history.Children[i].GetValue("icon").value==icon&&history.Children[i].GetValue("country").value==country)
			{
				return;
			}
		}
		DefValueArray array=new DefValueArray("",0,company.Info.Name);
		history.Children.Add(array);
		array.AddOrReplaceValue(new DefValue
		{
			name="color_main",
			value=color1
		},true,true);
		array.AddOrReplaceValue(new DefValue
		{
			name="color_secondary",
			value=color2
		},true,true);
		array.AddOrReplaceValue(new DefValue
		{
			name="icon",
			value=icon
		},true,true);
		array.AddOrReplaceValue(new DefValue
		{
			name="country",
			value=country
		},true,true);
		// New entries go last, so dropping index 0 keeps the newest 100.
		if(history.Children.Count>100)
		{
			history.Children.RemoveAt(0);
		}
		Save();
	}

	private static void Load()
	{
		if(history!=null)
		{
			return;
		}
		// A missing or unparsable file gives an empty list.
		try
		{
			if(File.Exists(Path()))
			{
				history=(DefValueArray)DefValueParser.Get(Path());
				return;
			}
		}
		catch
		{

		}
		history=new DefValueArray();
	}

	private static void Save()
	{
		DefValueWriter writer=new DefValueWriter();
		writer.Write(history);
		writer.Save(Path());
	}

	private static string Path()
	{
		return Main.GetUserDataPath()+"past_plays.txt";
	}
}
