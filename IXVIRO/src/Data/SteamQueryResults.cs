/*
 * Turns a completed Steam UGC query into parallel arrays of file ids, preview icons and metadata,
 * indexed by result position. Metadata is parsed from each item's metadata string, falls back to
 * an empty array, and always receives the item title as "name". Icons come from the engine's
 * sprite cache or are downloaded on a background worker into a SteamCache folder. A static list of
 * in-flight URLs, shared by all instances, lets only one task fetch a URL while the others wait.
 * An icon slot stays null until its download finishes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using Microsoft.Xna.Framework;
using JALVOTRO.Engine;
using JALVOTRO.UI;
using PriraVio.DefReader;
using PriraVio.Utility;
using Steamworks;

namespace IXVIRO.Data;

public class SteamQueryResults
{
	private PublishedFileId_t[] ids;

	private ISpriteUI[] icons;

	private DefValueArray[] metadata;

	/// <summary>
	/// Every access takes a lock on this list; the first instance creates it.
	/// </summary>
	private static GrowArray<string> downloading;

	public int Count => ids.Length;

	public SteamQueryResults(SteamUGCQueryCompleted_t result)
	{
		if(downloading==null)
		{
			downloading=new GrowArray<string>(8);
		}
		ids=new PublishedFileId_t[result.m_unNumResultsReturned];
		icons=new ISpriteUI[ids.Length];
		metadata=new DefValueArray[ids.Length];
		GatherData(result);
	}

	public DefValueArray GetMetadata(int index)
	{
		return metadata[index];
	}

	public PublishedFileId_t GetId(int index)
	{
		return ids[index];
	}

	public ISpriteUI GetIcon(int index)
	{
		return icons[index];
	}

	private void GatherData(SteamUGCQueryCompleted_t result)
	{
		if(!Directory.Exists(Main.GetAppDataPath()+"SteamCache"))
		{
			Directory.CreateDirectory(Main.GetAppDataPath()+"SteamCache");
		}
		for(uint i=0u;i<result.m_unNumResultsReturned;i++)
		{
			SteamUGCDetails_t pDetails;
			SteamUGC.GetQueryUGCResult(result.m_handle,i,out pDetails);
			ids[i]=pDetails.m_nPublishedFileId;
			if(SteamUGC.GetQueryUGCPreviewURL(result.m_handle,i,out string pchURL,(uint)pDetails.m_nPreviewFileSize))
			{
				icons[i]=GameEngine.Last.Data.GetSprite(pchURL) as GameSprite;
				if(icons[i]==null)
					DownloadImage(i,pchURL);
			}
			else
			{
				// An item with no preview URL shows the close icon.
				icons[i]=MainData.Icon_close;
			}
			try
			{
				if(SteamUGC.GetQueryUGCMetadata(result.m_handle,i,out string pchMetadata,1024u))
				{
					metadata[i]=(DefValueArray)DefValueParser.Get(pchMetadata,"metadata");
				}
			}
			catch
			{

			}
			if(metadata[i]==null)
				metadata[i]=new DefValueArray();
			metadata[i].AddOrReplaceValue(new DefValue("name",pDetails.m_rgchTitle),true,true);
		}
	}

	private void DownloadImage(uint index,string url)
	{
		Main.Workers.background_tasks.Add(() => DownlaodImageBackground(index,url));
	}

	private void DownlaodImageBackground(uint index,string url)
	{
		// The cache file is named after the URL's last directory segment, so ".../abc/xyz" becomes
		// "abc.jpg".
		string local_file=Path.GetFileName(Path.GetDirectoryName(url));
		local_file=Main.GetAppDataPath()+"SteamCache"+Path.DirectorySeparatorChar+local_file+".jpg";
		bool start_downloading=true;
		lock(downloading)
		{
			if(downloading.Contains(url))
			{
				start_downloading=false;
			}
			else
			{
				downloading.Add(url);
				// A stale cached file is deleted so that the wait loop below only sees the new
				// download.
				if(File.Exists(local_file))
				{
					File.Delete(local_file);
				}
			}
		}
		if(start_downloading)
			using(HttpClient httpClient=new HttpClient())
			{
				var file=httpClient.GetByteArrayAsync(url);
				try
				{
					file.Wait();
				}
				catch
				{

					lock(downloading)
						downloading.Remove(url);
					icons[index]=MainData.Panel_empty;
					return;
				}
				// The write is tried up to 10 times, one second apart; if it never succeeds, the
				// URL is removed so that waiting tasks give up.
				for(int i=0;i<10;i++)
				{
					try
					{
						File.WriteAllBytes(local_file,file.Result);
						break;
					}
					catch
					{
						Thread.Sleep(1000);
					}
				}
				if(!File.Exists(local_file))
					lock(downloading)
						downloading.Remove(url);
			}
		// A task that found the URL already downloading waits here for the other task's file; if
		// that task fails, this shows the empty panel instead.
		while(!File.Exists(local_file))
		{
			lock(downloading)
			{
				if(!downloading.Contains(url))
				{
					icons[index]=MainData.Panel_empty;
					return;
				}
			}
			Thread.Sleep(10);
		}
		icons[index]=new GameSprite(url,local_file,"main_atlas",Vector2.Zero,GameEngine.Last);
	}
}
