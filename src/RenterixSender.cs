/*
 * A MonoBehaviour that fetches the server config once and then posts impression reports on a
 * timer. Awake builds the defaults and overlays any cached config. Start sets the singleton and
 * schedules the first send, and each Update may start the config download and runs UpdateSending,
 * which posts the sampler's JSON about every sendRate seconds. Until a download succeeds, reports
 * are saved through RenterixSaver instead of posted. After a success with reports still saved,
 * they go out in one batch. If the download fails, the cached config and its downloads table are
 * used instead, or RenterixManager.OnFail is called when none exists.
 */
using UnityEngine;
using System.Collections;
using System;
using UnityEngine.Networking;

namespace Renterix
{
	public delegate void StatusCallback(string message);
	
	public class RenterixSender : MonoBehaviour
	{
		/// <summary>
		/// JsonUtility fills these fields by name, so the server's JSON keys must match the field
		/// names exactly. sendRate and imageCacheMaxAge are in seconds, and imageCacheSize is
		/// compared against the summed PNG byte counts.
		/// </summary>
		public class ServerConfig
		{
			// server based config
			public float sendRate;
			public float sampleRate;
			public int timeout;
			public int minClientVersion;
	        public int maxSavedSummaries;
			public int enableImageCache;
			public int enableImpressionCache;
			public int imageCacheMaxAge;
			public int imageCacheSize;
			public string payloadKey;
			public string impressionURL;
			public string savedImpressionURL;
			public string settingsEcho;
			public string impressionEcho;
	
			public ServerConfig()
			{
				// defaults in local memory
				sendRate = 60;
				sampleRate = 5;
				minClientVersion = 3;
				maxSavedSummaries = 32;
				enableImageCache = 1;
				enableImpressionCache = 1;
				imageCacheMaxAge = 2592000; // 30 days
				imageCacheSize = 5242880; // 5 MB
				timeout = 7;
				payloadKey = "MessageBody";
				impressionURL = "https://sqs.us-east-1.amazonaws.com/YOUR_ACCOUNT_ID/renterix_iq_00?Version=2011-10-01&Action=SendMessage";
				savedImpressionURL = "https://sqs.us-east-1.amazonaws.com/YOUR_ACCOUNT_ID/renterix_sq_00?Version=2011-10-01&Action=SendMessage";
				settingsEcho = "{}";
				impressionEcho = "{}";
			}
		}
		
		ServerConfig m_serverConfig;
		RenterixSaver m_saver;
		string m_commonImpressionInfo;
		/// <summary>
		/// MaxValue keeps UpdateSending from sending anything until Start schedules a real time.
		/// </summary>
		DateTime m_nextSendImpressionTime=DateTime.MaxValue;
		bool m_queueSendSavedImpressions=false;
		
		/// <summary>
		/// Only GetServerConfig sets these three flags, and UpdateConfig starts a download only
		/// while all three are false. So once a download succeeds or fails, no further download is
		/// tried for this component.
		/// </summary>
		bool m_configWait = false;
		bool m_configSuccess = false;
		bool m_configFail = false;
		
		bool m_bIsDev = false;
		
		public static RenterixSender s_sender = null;     // singleton reference
		
		public static string s_settingsURL = "https://player.adserver.example/ads/settings/";
		
		int m_clientVersion = 5;		// hard coded version in local memory
		string m_build = "3000";
		
		bool IsOnline()
		{
			return m_configSuccess;
		}
		
		public ServerConfig GetConfig()
		{
			return m_serverConfig;	
		}
		
		void Awake()
		{
			m_bIsDev = Debug.isDebugBuild;
			
			m_saver = new RenterixSaver();
			
			m_serverConfig = new ServerConfig();
			// false skips the downloads table here; it is parsed only when the cached config is
			// used as a fallback in OnServerFail.
			ReadCachedConfig(false);
		}
		
		bool ReadCachedConfig(bool bReadDownloadTable)
		{
			string json = m_saver.GetCachedConfig();
			if(json!=null)
			{
				// Replaces the whole object, so fields missing from the cached JSON take their
				// type defaults, not the constructor defaults. The cached reply may hold it in a
				// "config" wrapper, as ParseDownloadJson reads it.
				string header = RenterixManager.JsonFindJson("config",json);
				m_serverConfig = JsonUtility.FromJson<ServerConfig>(header!=null ? header : json);
				
				if(bReadDownloadTable)
				{
					ParseDownloadJson(json);
				}
				
				return true;
			}
			
			return false;
		}
		
		public float GetSampleRate()
		{
			return m_serverConfig.sampleRate;	
		}
		
		void Start()
		{
			s_sender = this;
			ComputeNextSendImpressionTime();
		}
		
		void Update()
		{
			UpdateSending();	
			UpdateConfig();
		}
		
		void UpdateConfig()
		{
			if(!m_configSuccess && !m_configFail && !m_configWait)
			{
			     StartCoroutine(GetServerConfig());
			}
		}
		
		public int GetVersion()
		{
			return m_clientVersion;	
		}
		
		public void OnApplicationQuit()
		{
			UpdateSending();
		}
		
		string GetCommonImpressionInfo(string viewInfo)
		{
			if(m_commonImpressionInfo==null)
			{
				// Built once and then reused; view_info and dev_env are added on each call.
				m_commonImpressionInfo = "{\"impression_echo\":"+m_serverConfig.impressionEcho+","
										+ RenterixManager.GetJsonField("version",GetVersion()+"",false)
										+ RenterixManager.GetJsonField("user_info",RenterixManager.s_manager.GetUserInfoJson(),false)
										+ RenterixManager.GetJsonField("device_id",RenterixManager.GetAppUserId(),false);
			}	
			// The cached prefix has no closing brace, so each call appends view_info and dev_env,
			// with dev_env flagged last, and then closes the object.
			return m_commonImpressionInfo
										+ RenterixManager.GetJsonField("view_info",viewInfo,false)
										+ RenterixManager.GetJsonField("dev_env",m_bIsDev?"1":"0",true)+"}";
		}
		
		IEnumerator GetServerConfig()
		{
			m_configFail = false;
			m_configWait = true;
			m_configSuccess=false;
			
			WWWForm form = new WWWForm();
            form.AddField("version",GetVersion());
            form.AddField("user_info",RenterixManager.s_manager.GetUserInfoJson());
            form.AddField("device_id",RenterixManager.GetAppUserId());
            form.AddField("game_key",RenterixManager.s_manager.m_gameKey);
            form.AddField("settings_echo",m_serverConfig.settingsEcho);
			form.AddField("build",m_build);

			string url = s_settingsURL+"get_game_settings";
			UnityWebRequest www = UnityWebRequest.Post(url,form);

			www.chunkedTransfer = false;
						
		    yield return www.Send();
			
			m_configWait = false;
			
			if(www==null)
			{
				RenterixManager.Warn("WWW Abort caught by null check");
				OnServerFail();
			}
			else if(!String.IsNullOrEmpty(www.error))
			{
				string w = www.error;
				// Errors whose text mentions "java.net" are reported with a generic connection
				// message instead.
				if(www.error.ToLower().Contains("java.net"))
				{
					w = "Renterix Network Connection Unavailable";	
				}
				
				RenterixManager.Warn("Info Download Failure = "+w);
				OnServerFail();
			}
	        else
			{
				string text = www.downloadHandler.text;
				try
				{
					// Parsing runs before caching, so a reply that throws is never cached. A reply
					// that parses but fails VerifyConfig is still cached.
					ParseDownloadJson(text);
	
					m_saver.CacheConfig(text);
					
					if(VerifyConfig())
					{
						OnServerSuccess();
					}
					else
					{
						OnServerFail();	
					}
				}
				catch
				{
					RenterixManager.Warn("Problem Reading JSON from Server: "+text);
					OnServerFail();
				}
			}
			
			www.Dispose();
		}
	        
	      
		public RenterixSaver GetSaver()
		{
			return m_saver;	
		}
		
		protected void OnServerSuccess()
		{
			m_configSuccess = true;
			
			// The batch is only flagged here; the next UpdateSending starts it.
			if(m_saver.GetNumSaved()>0)
			{
				m_queueSendSavedImpressions=true;	
			}
		}
		
		protected void OnServerFail()
		{
			m_configFail = true;
			
			// When there is no cached config to fall back on, the whole library is told it failed.
			if(!ReadCachedConfig(true))
			{
				RenterixManager.OnFail();	
			}
		}
		
		public bool IsClientOutOfDate()
		{
			return m_clientVersion<m_serverConfig.minClientVersion;	
		}
		
		protected bool VerifyConfig()
		{
			bool success = true;
			
			if(IsClientOutOfDate())
			{
				RenterixManager.Warn("Library out of date.  Client version= "+m_clientVersion+" Min supported version= "+m_serverConfig.minClientVersion);
				
				// An out-of-date client pushes the next send about 100000000 seconds away, which
				// in practice stops reporting while the rest keeps running.
				m_serverConfig.sendRate=100000000;
				m_serverConfig.sampleRate=10000000;
				success = false;	
			}
			
			ComputeNextSendImpressionTime();
			
			return success;
		}
		
		void ComputeNextSendImpressionTime()
		{
			// Adds up to one second of jitter either way: the default sendRate of 60 gives a delay
			// between 59 and 61 seconds.
			float offset = UnityEngine.Random.Range(-1f,1f);
			float when = m_serverConfig.sendRate+offset;
			
			m_nextSendImpressionTime = System.DateTime.UtcNow+System.TimeSpan.FromSeconds(when);	
		}

	    UnityWebRequest SendCommonImpression(string url,string json)
		{
			Debug.Log(url);
			Debug.Log(json);
			
		    WWWForm form = new WWWForm();
			CreateEndpointSpecificForm(form,GetCommonImpressionInfo(json));
			
			UnityWebRequest www = UnityWebRequest.Post(url,form);
            www.chunkedTransfer = false;
			return www;
		}
	    
	    IEnumerator SendImpressions(string json)
	    {
			UnityWebRequest www = SendCommonImpression(m_serverConfig.impressionURL,json);
			yield return www.Send();
			// A report that could not be sent is saved, as when offline.
			if(!String.IsNullOrEmpty(www.error))
			{
				m_saver.SaveImpressions(json);
			}
			www.Dispose();
		}
	
	    IEnumerator SendSavedImpressions()
		{
			string json = m_saver.GetSavedImprssionJson();
			UnityWebRequest www = SendCommonImpression(m_serverConfig.savedImpressionURL,json);
			yield return www.Send();
			www.Dispose();
		}
		
		public void CreateEndpointSpecificForm(WWWForm form,string payload)
		{
			Debug.Log(payload);
			// The payload's form field name comes from the config and defaults to "MessageBody".
			form.AddField(m_serverConfig.payloadKey,payload);
			form.AddField("Version","2011-10-01");
			form.AddField("Action","SendMessage");
		}
			
	    public void UpdateSending()
	    {
			// The saved batch is checked before the timer, so it starts on the first Update after
			// a successful download.
			if(m_queueSendSavedImpressions)
			{
				m_queueSendSavedImpressions=false;
				StartCoroutine(SendSavedImpressions());
			}
			
			if(System.DateTime.UtcNow<m_nextSendImpressionTime) return;

			string json = RenterixSampler.s_sampler.GetSendJson();
			if(json!="")
			{
				SubmitImpressions(json);	
			}
			
			// The timer is rescheduled and the samples reset even when the sampler had nothing to
			// send.
			ComputeNextSendImpressionTime();
			
			RenterixSampler.s_sampler.ResetSamples();	
		}
	
		public void ParseDownloadJson(string json)
		{
			string header = RenterixManager.JsonFindJson("config",json);
			
			if(header==null)
			{
				// Text without a "config" wrapper is read whole as the config, and no downloads
				// table is parsed.
				m_serverConfig=JsonUtility.FromJson<ServerConfig>(json);
				return;
			}
			
			m_serverConfig=JsonUtility.FromJson<ServerConfig>(header);
			
			string downloadsJson = RenterixManager.JsonFindJson("downloads",json);
			if(downloadsJson!=null)
			{
				RenterixDownloader.s_downloader.ParseJson(downloadsJson);
			}
		}
		
		public void SubmitImpressions(string json)
		{
			// Online means the config download succeeded in this run; a config taken from the
			// cache still counts as offline.
			if(IsOnline())
			{
				StartCoroutine(SendImpressions(json));
			}
			else
			{
				m_saver.SaveImpressions(json);
			}
		}
	}
}
