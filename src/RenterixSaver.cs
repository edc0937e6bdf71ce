/*
 * Persists queued impression reports, the last server config and an index of cached PNG images in
 * PlayerPrefs, with every key prefixed by DecorateKey. Impressions sit in numbered slot pairs with
 * a stored count, and reading them back as one JSON object also clears them. The image index is
 * three comma-terminated lists of guids, dates and sizes that must stay aligned by position:
 * CacheTexture appends to them, GetImageAge and GetTextureCacheURL read them, and PurgeOldImages
 * rewrites them. Limits and switches come from RenterixSender.s_sender's config, so that singleton
 * must be set before the methods that read it run.
 */
using UnityEngine;
using System;
using System.IO;

namespace Renterix
{
	/// <summary>
	/// Persists offline impressions and cache metadata in PlayerPrefs under "renterix_db.v1." keys.
	/// Impression slots are numbered "_0" up to num_saved-1.
	/// </summary>
	public class RenterixSaver
	{	
		/// <summary>
		/// Number of filled impression slots; it mirrors the "num_saved" pref and is also the index
		/// of the next free slot.
		/// </summary>
		int m_numSaved;
		
		public RenterixSaver()
		{
			// The fallback is the field's default of 0, so a first run starts with no slots.
			m_numSaved = PlayerPrefs.GetInt(DecorateKey("num_saved"),m_numSaved);
		}
		
		public int GetNumSaved()
		{
			return m_numSaved;	
		}
		
		public void ClearSavedImpressions()
		{
			// Only slots 0 to m_numSaved-1 are deleted, and resetting the count makes the next
			// save start again at "_0".
			for(int i=0;i<m_numSaved;i++)
			{
				string suffix = GetSuffix(i);
				PlayerPrefs.DeleteKey(DecorateKey("when"+suffix));
				PlayerPrefs.DeleteKey(DecorateKey("payload"+suffix));
			}
			
			PlayerPrefs.SetInt(DecorateKey("num_saved"),0);
			m_numSaved=0;
			
			PlayerPrefs.Save();
		}
		
		public string GetSavedImprssionJson()
		{
			// The last argument of GetJsonField is true only for the final field before the
			// closing brace. With two slots, the order is num_saved, when_0, payload_0, when_1,
			// payload_1, and only payload_1 gets true. With zero slots, only num_saved is written,
			// with false.
			string json = "{"+RenterixManager.GetJsonField("num_saved",m_numSaved+"",false);
			
			string name;
			string value;
			
			for(int i=0;i<m_numSaved;i++)
			{
				string suffix = GetSuffix(i);
				
				name = "when"+suffix;
				// A missing timestamp falls back to the current UTC time, in the same format
				// SaveImpressions writes.
				value = PlayerPrefs.GetString(DecorateKey(name),System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fff"));
				json += RenterixManager.GetJsonField(name,value,false);
				
				name = "payload"+suffix;
				value = PlayerPrefs.GetString(DecorateKey(name),"");
				json += RenterixManager.GetJsonField(name,value,i==(m_numSaved-1));
			}
			json += "}";
			
			// Reading is destructive: the slots are removed as soon as the JSON is built, so the
			// returned string is the only remaining copy.
			ClearSavedImpressions();
			return json;
		}
		
		string GetSuffix(int n)
		{
			return "_"+n;	
		}
		
		public void SaveImpressions(string json)
		{
			// Once the limit is reached, new reports are dropped rather than replacing old ones.
			// With the default of 32, slots _0 to _31 are kept and the 33rd report is discarded.
			if(m_numSaved>=RenterixSender.s_sender.GetConfig().maxSavedSummaries)
			{
				DebugCache("Discarding Summary cache becasue of limit");
				return;
			}
			
			if(RenterixSender.s_sender.GetConfig().enableImpressionCache==0)
			{
				DebugCache("Discarding disabled summary cache");
				return;
			}
			
			DebugCache("Saving Summary "+m_numSaved+json);
			
			// The suffix is taken before the increment, so the new slot's index equals the old
			// count.
			string suffix = GetSuffix(m_numSaved);
			m_numSaved++;
			
			PlayerPrefs.SetInt(DecorateKey("num_saved"),m_numSaved);
			
			PlayerPrefs.SetString(DecorateKey("when"+suffix),System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fff"));
			PlayerPrefs.SetString(DecorateKey("payload"+suffix),json);
			
			PlayerPrefs.Save();
		}
		
		string DecorateKey(string key)
		{
			return "renterix_db.v1."+key;
		}
		
		string GetFullPath(string filename)
		{
			return Application.persistentDataPath + "/renterix_image_cache_" + filename + ".png";
		}
		
		public void ClearTextureCache()
		{
			string key = DecorateKey("image_cache_list");
			
			string cache_list = PlayerPrefs.GetString(key,"");
			if(cache_list=="") return;
			
			// Each list ends with a comma, so Split yields a trailing empty element; the guid !=
			// "" check skips it.
			string[] all_guids = cache_list.Split(',');
	
			foreach(string guid in all_guids)
			{
				if(guid!="") File.Delete(GetFullPath(guid));
			}
			
			PlayerPrefs.SetString(key,"");
			PlayerPrefs.SetString(DecorateKey("image_dates_list"),"");
			PlayerPrefs.SetString(DecorateKey("image_sizes_list"),"");
			PlayerPrefs.Save();
		}
		
		public void CacheTexture(string imageGuid, Texture2D t)
		{
			if(RenterixSender.s_sender.GetConfig().enableImageCache==0)
			{
				return;
			}
			
			using FileStream file = File.Create(GetFullPath(imageGuid));
			if(file==null) return;
			
			byte[] bytes = t.EncodeToPNG();
			file.Write(bytes,0,bytes.Length);
			file.Close();
			
			string cache_key = DecorateKey("image_cache_list");
			string guids = PlayerPrefs.GetString(cache_key,"");
			
			string dates_key = DecorateKey("image_dates_list");
			string dates = PlayerPrefs.GetString(dates_key,"");
			
			string sizes_key = DecorateKey("image_sizes_list");
			string sizes = PlayerPrefs.GetString(sizes_key,"");
			
			// Index entries are appended only when the guid text is not already in the list.
			// Re-caching a known guid rewrites the file but keeps its first date and size.
			if(guids.IndexOf(imageGuid)==-1)
			{
				guids+=imageGuid+",";
				dates+=System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fff")+",";
				sizes+=bytes.Length+",";
				
				PlayerPrefs.SetString(cache_key,guids);
				PlayerPrefs.SetString(dates_key,dates);
				PlayerPrefs.SetString(sizes_key,sizes);
				PlayerPrefs.Save();
			}
			
			DebugCache("Cached image "+imageGuid);
			DebugCache("image_cache_list: "+guids);
			DebugCache("image_dates_list: "+dates);
			DebugCache("image_sizes_list: "+sizes);
		}
		
		/// <summary>
		/// A file URL is returned only when caching is on, the index has the guid, its age in
		/// seconds is at most imageCacheMaxAge and the file exists. Otherwise the result is null.
		/// </summary>
		public string GetTextureCacheURL(string imageGuid)
		{
			if(RenterixSender.s_sender.GetConfig().enableImageCache==0)
			{
				return null;
			}
			
			string fullpath = GetFullPath(imageGuid);
	
			int age = GetImageAge(imageGuid);
			if(age<0)
			{
				return null;
			}
			if(age>RenterixSender.s_sender.GetConfig().imageCacheMaxAge)
			{
				return null;	
			}
	
			if(File.Exists(fullpath))
			{
				DebugCache("Found Cached image: "+imageGuid);
				return "file:///" + fullpath;
			}
			DebugCache("Cache Miss image "+imageGuid);
			return null;
		}
		
		public void CacheConfig(string json)
		{
			PlayerPrefs.SetString(DecorateKey("server_config"),json);
			PlayerPrefs.Save();
			DebugCache("Cached config");
		}
		
		public string GetCachedConfig()
		{
			string json = PlayerPrefs.GetString(DecorateKey("server_config"),"");
			if(json=="")
			{
				return null;	
			}
			DebugCache("Found cached config");
			return json;
		}
		
		public void DebugCache(string msg)
		{
		}
		
		/// <summary>
		/// Runs only when the summed sizes exceed imageCacheSize. It then deletes the files whose
		/// guid RenterixImageData.s_imageData no longer returns data for, and rebuilds all three
		/// lists from the survivors in their original order.
		/// </summary>
		public void PurgeOldImages()
		{
			string sizes_key = DecorateKey("image_sizes_list");
			string sizes_list = PlayerPrefs.GetString(sizes_key,"");
			if(sizes_list=="") return;
			
			string[] sizes = sizes_list.Split(',');
			int sum=0;
			
			// Stopping at Length-1 skips the empty element after the trailing comma: "100,200,"
			// splits into "100", "200" and "", and the sum is 300.
			for(int i=0;i<sizes.Length-1;i++)
			{
				sum+=int.Parse(sizes[i]);	
			}
	
			if(sum<=RenterixSender.s_sender.GetConfig().imageCacheSize)
			{
				return;
			}
			
			// destroy unnedded images
			string guids_key = DecorateKey("image_cache_list");
			string dates_key = DecorateKey("image_dates_list");
			string cache_list = PlayerPrefs.GetString(guids_key,"");
			string dates_list = PlayerPrefs.GetString(dates_key,"");
	
			string[] guids = cache_list.Split(',');
			string[] dates = dates_list.Split(',');
	
			for(int i=0;i<guids.Length-1;i++)
			{
				if(RenterixImageData.s_imageData.GetImageData(guids[i])==null)
				{
					File.Delete(GetFullPath(guids[i]));	
					guids[i]="";
				}
			}
			
			cache_list="";
			dates_list="";
			sizes_list="";
			
			// The same index i is used for all three arrays, so kept guids, dates and sizes stay
			// aligned.
			for(int i=0;i<guids.Length-1;i++)
			{
				if(guids[i]!="")
				{
					cache_list += guids[i]+",";
					dates_list += dates[i]+",";
					sizes_list += sizes[i]+",";
				}
			}
			
			PlayerPrefs.SetString(guids_key,cache_list);
			PlayerPrefs.SetString(dates_key,dates_list);
			PlayerPrefs.SetString(sizes_key,sizes_list);
			PlayerPrefs.Save();
		}
		
		int GetImageAge(string guid)
		{
			string guids_key = DecorateKey("image_cache_list");
			string dates_key = DecorateKey("image_dates_list");
			string cache_list = PlayerPrefs.GetString(guids_key,"");
			string dates_list = PlayerPrefs.GetString(dates_key,"");
			// -1 means "not cached", and callers treat every negative age as a miss.
			if(cache_list=="" || dates_list=="") return -1;
			
			string[] guids = cache_list.Split(',');
			string[] dates = dates_list.Split(',');
			
			// Lists of different lengths cannot be matched by position, so the whole image cache
			// is wiped.
			if(guids.Length!=dates.Length)
			{
				RenterixManager.Warn("Image Cache Corrupted");
				ClearTextureCache();	
				return -1;
			}
			
			for(int i=0;i<guids.Length;i++)
			{
				if(guids[i]==guid)
				{
					DateTime date = System.DateTime.Parse(dates[i]);
					// The age is in whole seconds. An image cached two hours ago gives 7200, which
					// is well under the default limit of 2592000.
					return (int)(System.DateTime.UtcNow-date).TotalSeconds;
				}
			}
			return -1;
		}
	}
}
