/*
 * Collects coverage samples for each combination of placement key, image guid and campaign guid,
 * and turns them into a JSON fragment for the sender. RenterixReplace.UpdateSampling feeds
 * RecordSample. GetSendJson hex-encodes each group's samples since its last reset into its
 * ViewInfo and serializes the groups that have any. ResetSamples clears the counts and restarts
 * each group's tick clock.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Renterix
{
    public class RenterixSampler : MonoBehaviour
    {
        protected List<PlacementSamples> m_placements;

        public class PlacementSamples
        {
            public struct SingleSample
            {
                public float coverage; // percentage of the view taken up by the ad
                /// <summary>
                /// Stored with each sample but not included in the encoded view info.
                /// </summary>
                public float duration;
                /// <summary>
                /// Whole seconds since the group's last reset.
                /// </summary>
                public int tick;
            }

            public int curSampleIndex;
            public int numInstances;

            public struct ViewInfo
            {
                public string coverages; //hex values for 0-1.0 * 65535
                public string ticks; // hex values for time of view
                public string image_guid;
                public string campaign_guid;
                public string placement_key;
            }

            public ViewInfo viewInfo;
            public string jsonSend;

            public float startTime; // for resetting

            /// <summary>
            /// 256 entries; RecordSample wraps curSampleIndex back to 0 after the last entry,
            /// overwriting older samples.
            /// </summary>
            public SingleSample[] samples; // circular buffer

            public PlacementSamples()
            {
                viewInfo.placement_key = "";
                viewInfo.image_guid = "";
                viewInfo.campaign_guid = "";
                curSampleIndex = 0;
                numInstances = 0;
                jsonSend = "";

                samples = new SingleSample[256];

                ResetSamples();
            }

            public void ResetSamples()
            {
                viewInfo.coverages = "";
                viewInfo.ticks = "";

                curSampleIndex = 0;

                startTime = Time.time;
            }

            public string EncodeCoverage(float coverage)
            {
                // Example: 0.5 gives 32767, "7FFF"; 1.0 gives "FFFF".
                int value = (int)(0xffff * coverage);
                return string.Format("{0:X4}", value);
            }

            public string EncodeTick(int tick)
            {
                // At least two hex digits: 5 gives "05", 300 gives "12C".
                return string.Format("{0:X2}", tick);
            }

            /// <summary>
            /// Rebuilds both strings from the entries below curSampleIndex, each followed by a
            /// comma, and returns false when there are none.
            /// </summary>
            public bool ComputeViewInfo()
            {
                if (curSampleIndex == 0)
                {
                    return false;
                }

                viewInfo.coverages = "";
                viewInfo.ticks = "";

                for (int i = 0; i < curSampleIndex; i++)
                {
                    SingleSample ss = samples[i];

                    viewInfo.coverages += EncodeCoverage(ss.coverage) + ",";
                    viewInfo.ticks += EncodeTick(ss.tick) + ",";
                }

                return true;
            }

            //
            // The number of seconds from the last reset to now
            //
            public int GetCurrentTick()
            {
                return (int)(Time.time - startTime);
            }
        }

        public static RenterixSampler s_sampler;
        void Start()
        {
            s_sampler = this;

            m_placements = new List<PlacementSamples>();
        }

        /// <summary>
        /// Linear search on all three ids. A new combination gets its own group, whose tick clock
        /// starts at creation.
        /// </summary>
        public PlacementSamples GetOrCreatePlacemnt(string placementKey, string imageGuid, string campaignGuid)
        {
            foreach (PlacementSamples ps in m_placements)
            {
                if (ps.viewInfo.placement_key == placementKey && ps.viewInfo.image_guid == imageGuid && ps.viewInfo.campaign_guid == campaignGuid)
                {
                    return ps;
                }
            }

            // all three are the index
            PlacementSamples newPs = new PlacementSamples();

            newPs.viewInfo.image_guid = imageGuid;
            newPs.viewInfo.campaign_guid = campaignGuid;
            newPs.viewInfo.placement_key = placementKey;

            m_placements.Add(newPs);

            return newPs;
        }

        //
        // Called to record a single sample
        //
        public void RecordSample(string placementKey, string imageGuid, string campaignGuid, float coverage, float duration)
        {
            PlacementSamples ps = GetOrCreatePlacemnt(placementKey, imageGuid, campaignGuid);
            int ind = ps.curSampleIndex;

            ps.samples[ind].coverage = coverage;
            ps.samples[ind].duration = duration;
            ps.samples[ind].tick = ps.GetCurrentTick();

            ps.curSampleIndex = (ps.curSampleIndex + 1) % ps.samples.Length;
        }

        public void ResetSamples()
        {
            foreach (PlacementSamples ps in m_placements)
            {
                ps.ResetSamples();
            }
        }

        //
        // Returns a portion of the Json to send to the server
        // only contains data on placements that have been shown
        //
        public string GetSendJson()
        {
            // Example with one group: { "p_0": {...},"num_p": 1}. The numbering counts only groups
            // with samples, and the result is an empty string when there are none.
            string sendJson = "";
            int numP = 0;
            foreach (PlacementSamples ps in m_placements)
            {
                if (ps.ComputeViewInfo())
                {
                    if (numP == 0)
                    {
                        sendJson = "{ ";
                    }

                    string key = @"p_" + numP.ToString();
                    sendJson = sendJson + @"""" + key + @""": " + JsonUtility.ToJson(ps.viewInfo) + ",";
                    numP++;
                }
            }

            if (numP > 0)
            {
                sendJson = sendJson + @"""num_p"": " + numP.ToString() + "}";
            }

            return sendJson;
        }
    }
}
