/*
 * On Awake it creates a helper child holding the image store, downloader, sender and sampler,
 * keeps itself across scene loads, and serializes device details plus a persistent per-install id
 * into a user-info JSON string. Its static members serve the other classes: the ready/fail
 * callback, the global texture cycle index, and small JSON helpers that find a key by substring
 * search and read the value after it. Those helpers assume compact text, with the key's closing
 * quote followed directly by the colon.
 */
using UnityEngine;

namespace Renterix
{
    public class RenterixManager : MonoBehaviour
    {
        public struct UserInfo
        {
            public string uuid;
            public string os;
            public string name;
            public string model;
            public string type;
            public string game;
        }

        public string m_gameKey;
        public bool m_applyAds = true;

        string m_userInfoJson = "";

        public string GetUserInfoJson()
        {
            return m_userInfoJson;
        }

        UserInfo m_userInfo;

        private void Awake()
        {
            //Don't rebuild if if one already exists
            if (GetComponentInChildren<RenterixDownloader>() == null)
            {
                GameObject go = new GameObject("RenterixHelpers");
                go.transform.SetParent(transform);

                go.AddComponent(typeof(RenterixImageData));
                go.AddComponent(typeof(RenterixDownloader));
                go.AddComponent(typeof(RenterixSender));
                go.AddComponent(typeof(RenterixSampler));
            }

            // Keeps this object and its helper child alive across scene loads.
            GameObject.DontDestroyOnLoad(gameObject);

            GetOrCreateAppUserId();

            m_userInfo.model = SystemInfo.deviceModel;
            m_userInfo.type = SystemInfo.deviceType.ToString();
            m_userInfo.os = SystemInfo.operatingSystem;
            m_userInfo.uuid = GetAppUserId();
            m_userInfo.name = SystemInfo.deviceName;
            m_userInfo.game = m_gameKey;

            // m_gameKey is read here in Awake, so it has to be set in the inspector or before this
            // component wakes.
            m_userInfoJson = JsonUtility.ToJson(m_userInfo);
        }

        /// <summary>
        /// Assigned in Start; code that reads s_manager.m_applyAds needs this Start to have run.
        /// </summary>
        public static RenterixManager s_manager = null;

        static string s_appUniqueUserId = "";

        public static string GetAppUserId()
        {
            return GetOrCreateAppUserId();
        }

        /// <summary>
        /// Returns the id from the static cache, else from PlayerPrefs, else creates a new GUID and
        /// saves it. The id therefore stays the same across launches until PlayerPrefs are cleared.
        /// </summary>
        static string GetOrCreateAppUserId()
        {
            if (s_appUniqueUserId != "")
            {
                return s_appUniqueUserId;
            }

            string key = "renterix_db.v1.app_user_id";

            s_appUniqueUserId = PlayerPrefs.GetString(key, "");

            if (s_appUniqueUserId == "")
            {
                s_appUniqueUserId = System.Guid.NewGuid().ToString();
                PlayerPrefs.SetString(key, s_appUniqueUserId);
                PlayerPrefs.Save();
            }

            return s_appUniqueUserId;
        }

        private void Start()
        {
            s_manager = this;
        }

        public static void OnFail()
        {
            if (s_onReadyCallback != null)
            {
                s_onReadyCallback("Connection Failed");
            }
        }

        public static void OnReady()
        {
            if (s_onReadyCallback != null)
            {
                s_onReadyCallback("Success");
            }
        }

        /// <summary>
        /// Only one callback is held. SetOnReadyCallback replaces it, and with none set, OnReady
        /// and OnFail do nothing.
        /// </summary>
        static StatusCallback s_onReadyCallback = null;

        public static void SetOnReadyCallback(StatusCallback pfn)
        {
            s_onReadyCallback = pfn;
        }

        //
        // Returns the parsed json
        public static SimpleJSON.JSONNode GetJson(string json)
        {
            return SimpleJSON.JSONNode.Parse(json);
        }

        //
        // Returns the string following "key" in json from the { to the matching }, including the { }
        // Only handles json entries of type object and simple

        public static string JsonFindJson(string key, string json)
        {
            // Matches the first occurrence of key anywhere in the text and skips the key length
            // plus one for its closing quote. Example: in {"p00":{"key":"a"}} scanning begins at
            // the colon, the brace depth count starts at the first {, and the result is
            // {"key":"a"}.
            int locationOfStart = json.IndexOf(key);
            if (locationOfStart == -1)
            {
                return null;
            }

            locationOfStart = locationOfStart + key.Length + 1;
            int endOfStream = json.Length;
            int locationOfEnd = locationOfStart + endOfStream;
            int n = 0;
            for (int i = locationOfStart; i < endOfStream; i++)
            {
                if (json[i] == '{')
                {
                    if (n == 0)
                    {
                        locationOfStart = i; // if more than one set of { } we want the first one
                    }

                    n++;
                }
                if (json[i] == '}')
                {
                    n--;
                    if (n == 0)
                    {
                        locationOfEnd = i + 1;
                        break;
                    }
                }
            }

            return json.Substring(locationOfStart, locationOfEnd - locationOfStart);
        }

        //
        // Returns the value of key as an int or 0; Only works for key = decimal value
        public static int JsonFindInt(string key, string json)
        {
            int locationOfStart = json.IndexOf(key);
            if (locationOfStart == -1)
            {
                return 0;
            }

            // Example: {"num_placements":3} starts right after the colon and reads up to the } to
            // get "3". A missing key, or no comma or } after it, gives 0, and text that int.Parse
            // rejects throws.
            locationOfStart = locationOfStart + key.Length + 2; // +1 for the |"| and +1 for the |:|
            int endOfStream = json.Length;

            for (int i = locationOfStart; i < endOfStream; i++)
            {
                if (json[i] == ',' || json[i] == '}')
                {
                    string v = json.Substring(locationOfStart, i - locationOfStart);
                    return int.Parse(v);
                }
            }

            return 0;
        }
        //
        // returns the float value of key
        public static float JsonFindFloat(string key, string json)
        {
            int locationOfStart = json.IndexOf(key);
            if (locationOfStart == -1)
            {
                return 0;
            }

            locationOfStart = locationOfStart + key.Length + 2; // +1 for the |"| and +1 for the |:|
            int endOfStream = json.Length;

            for (int i = locationOfStart; i < endOfStream; i++)
            {
                if (json[i] == ',' || json[i] == '}')
                {
                    string v = json.Substring(locationOfStart, i - locationOfStart);
                    // Invariant culture makes '.' the decimal separator whatever the device
                    // locale.
                    return float.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            return 0;
        }

        public static void Warn(string message)
        {
            Debug.Log("Adnimo: Warning -- " + message);
        }

        protected static int s_cycleIndex = 0;

        /// <summary>
        /// Advances the index that GetCurrentPlacementImageData takes modulo each placement's image
        /// count, then reapplies all placements so each shows its next image.
        /// </summary>
        public static void CycleTextures()
        {
            s_cycleIndex++;

            RenterixReplace.ApplyAllTextures();
        }

        public static int GetTextureCycleIndex()
        {
            return s_cycleIndex;
        }

        //
        // returns a json name/value
        //
        public static string GetJsonField(string key, string val, bool bLast=false)
        {
            string endField = bLast ? "" : ",";

            if (val[0] == '{')
            {
                //Assume a valid json dict
                return "\"" + key + "\":" + val + endField;
            }

            return "\"" + key + "\":\"" + val + "\"" + endField;
        }

        //
        //Returns the value for key which should be a single word with no quotation marks and commas
        public static string JsonFindString(string key, string json)
        {
            int locationOfStart = json.IndexOf(key);
            if (locationOfStart == -1)
            {
                return null;
            }

            locationOfStart = locationOfStart + key.Length + 2; // +1 for the |"| and +1 for the |:|
            int endOfStream = json.Length;

            bool bFirst = false;
            for (int i = locationOfStart; i < endOfStream; i++)
            {
                if (json[i] == '"')
                {
                    if (bFirst)
                    {
                        return json.Substring(locationOfStart, i - locationOfStart);
                    }
                    bFirst = true;
                    locationOfStart = i + 1;
                }
            }

            return null;
        }
    }
}
