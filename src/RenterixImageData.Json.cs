/*
 * Holds a JSON description of images, clips, drag and drop nodes and cued video clips, and answers
 * lookups into it by guid. SetJson stores the text and re-parses it only when the text changes.
 * Parsing caches the five arrays from the first element of the parsed root, and every getter scans
 * one of those arrays linearly. GetScreenName is a separate string helper that reduces a path to
 * its leading word.
 */
using UnityEngine;

namespace Renterix
{
	public partial class RenterixImageData
	{	
		protected string m_json=null;
		
		protected SimpleJSON.JSONNode m_jsonData = null;
		protected SimpleJSON.JSONNode m_imageArray = null;
		protected SimpleJSON.JSONNode m_clipArray = null;
		protected SimpleJSON.JSONNode m_dragNodeArray = null;
		protected SimpleJSON.JSONNode m_dropNodeArray = null;
		protected SimpleJSON.JSONNode m_cuedClipArray = null;
		
		public void SetJson(string json)
		{
			// String == compares by value, so passing identical text skips the re-parse, and a
			// null argument before any JSON is set matches the initial null and parses nothing.
			if(json==m_json) return;
			m_json = json;
			
			ParseJson();
		}
		
		public string GetJson()
		{
			return m_json;
		}
		
		protected void ParseJson()
		{
			m_jsonData = RenterixManager.GetJson(m_json);
			// All five tables are read from element 0 of the root, so the JSON must wrap its
			// tables in an outer array or object.
			m_imageArray = m_jsonData[0]["images"];
			m_clipArray = m_jsonData[0]["clips"];
			m_dragNodeArray = m_jsonData[0]["dragging"];
			m_dropNodeArray = m_jsonData[0]["dropping"];
			m_cuedClipArray= m_jsonData[0]["cued_video_clips"];	
		}
		
		public SimpleJSON.JSONNode GetImageJson(string guid)
		{
			return GetDataFromArray(m_imageArray,guid);	
		}
		
		static public SimpleJSON.JSONNode GetDataFromArray(SimpleJSON.JSONNode array,string guid)
		{
			// Linear scan that returns the first entry whose "guid" equals the argument, or null
			// when nothing matches.
			for(int i=0;i<array.Count;i++)
			{
				if(array[i]["guid"]==guid)
				{
					return array[i];	
				}
			}	
			return null;
		}
		
		public SimpleJSON.JSONNode GetClipData(string guid)
		{
			return GetDataFromArray(m_clipArray,guid);	
		}
		
		public SimpleJSON.JSONNode GetNodeDrag(string guid)
		{
			return GetDataFromArray(m_dragNodeArray,guid);	
		}
		
		public SimpleJSON.JSONNode GetCuedClip(string guid)
		{
			return GetDataFromArray(m_cuedClipArray,guid);	
		}
		
		public SimpleJSON.JSONNode GetNodeDrop(string guid)
		{
			return GetDataFromArray(m_dropNodeArray,guid);	
		}
		
		public string GetScreenName(string path)
		{
			if(path==null) return "";
			string[] parts = path.Split('/');
			// The last path segment is cut at the first underscore: "menus/shop_main_v2" gives
			// "shop_main_v2", then "shop". A path with no slash is used whole.
			string [] words = parts[parts.Length-1].Split('_');
			return words[0];
		}
	}
}
