/*
 * Turns the placement JSON into tables of images, then downloads those images in steps triggered
 * from Update, using memory or a local cache before the network. ParseJson fills m_tables and
 * raises m_bStartNextDownload. Update sees the flag, clears it and calls DownloadNextImage, which
 * either starts one DownloadImage coroutine or, when nothing is pending, finishes up. Each
 * coroutine raises the flag again when it ends, so only one download is in flight at a time.
 * Textures are stored in RenterixImageData by guid, and GetCurrentPlacementImageData serves them
 * to placements by key and the global cycle index.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Renterix
{
    /// <summary>
    /// Fetches the placement images one at a time, driven from Update through m_bStartNextDownload,
    /// and calls RenterixManager.OnReady once every image has either downloaded or failed.
    /// </summary>
    public class RenterixDownloader : MonoBehaviour
    {
        /// <summary>
        /// One image slot of a placement. guid keys it in RenterixImageData and the texture cache,
        /// and url is the remote source. When both done flags are false, the image is still
        /// pending.
        /// </summary>
        public class ReplacementImage
        {
            public string guid;
            public string url;
            public string campaign;
            public string color;
            public bool cached;               //loaded from the local cache, so it only has to be downloaded once

            public bool downloaded;           //done
            public bool downloadFailed;       //done but failed

            public ReplacementImage()
            {
                guid = null;
                url = null;
                downloaded = false;
                downloadFailed = false;
                cached = false;
                campaign = "";
                // Comma-separated 0-255 channels that RenterixImageData.SetTexture parses into the
                // border color; this default gives white.
                color = "255,255,255";
            }
        }

        /// <summary>
        /// One placement parsed from a "pNN" object. images holds nImages slots when nImages is
        /// positive and stays null otherwise. A slot stays null when its "iN" object is missing.
        /// </summary>
        public class PlacementTable
        {
            public int nImages;
            public ReplacementImage[] images;
            /// <summary>
            /// The -1 default only survives when the placement object is missing; otherwise
            /// JsonFindInt yields 0 for an absent "group".
            /// </summary>
            public int group;
            public string key;
            public string aspectRatio;

            /// <summary>
            /// lastShown and bReady are never read or written.
            /// </summary>
            public int lastShown;

            public bool bReady;

            public PlacementTable()
            {
                nImages = 0;
                images = null;

                key = "";
                group = -1;
                aspectRatio = "";
                bReady = false;
            }
        }

        /// <summary>
        /// Set in Start, so it is null until this component's Start has run; RenterixReplace.Init
        /// checks for that.
        /// </summary>
        public static RenterixDownloader s_downloader;
        PlacementTable[] m_tables;
        /// <summary>
        /// Requests one DownloadNextImage step on the next Update; ParseJson raises it and so does
        /// each finished DownloadImage.
        /// </summary>
        bool m_bStartNextDownload;

        /// <summary>
        /// Rotating start offset for the round-robin scan; it only grows, and the modulo in
        /// DownloadNextImage maps it onto a table.
        /// </summary>
        int m_nextPlacementToDownload;

        private void Start()
        {
            s_downloader = this;
        }

        /// <summary>
        /// Builds m_tables from keys "p00", "p01" and so on (two digits) and, within each, "i0",
        /// "i1" and so on (at least one digit), using the substring helpers on RenterixManager.
        /// With no placements it reports ready at once, without applying textures or purging the
        /// cache.
        /// </summary>
        public void ParseJson(string json)
        {
            int numTables = RenterixManager.JsonFindInt("num_placements", json);
            if (numTables == 0)
            {
                RenterixManager.OnReady();
                return;
            }

            m_tables = new PlacementTable[numTables];
            for (int i = 0; i < numTables; i++)
            {
                m_tables[i] = new PlacementTable();

                // Example: i = 3 gives key "p03". A missing object leaves the table at its
                // defaults, with nImages 0 and images null.
                string table = RenterixManager.JsonFindJson(string.Format("p{0:D2}", i), json);
                if (table != null)
                {
                    m_tables[i].key = RenterixManager.JsonFindString("key", table);
                    m_tables[i].nImages = RenterixManager.JsonFindInt("num_images", table);

                    m_tables[i].group = RenterixManager.JsonFindInt("group", table);
                    m_tables[i].aspectRatio = RenterixManager.JsonFindString("ar", table);

                    if (m_tables[i].nImages > 0)
                    {
                        m_tables[i].images = new ReplacementImage[m_tables[i].nImages];
                        for (int j = 0; j < m_tables[i].nImages; j++)
                        {
                            string image = RenterixManager.JsonFindJson(string.Format("i{0:D1}", j), table);
                            if (image != null)
                            {
                                m_tables[i].images[j] = new ReplacementImage();

                                m_tables[i].images[j].campaign = RenterixManager.JsonFindString("campaign", image);
                                m_tables[i].images[j].guid = RenterixManager.JsonFindString("guid", image);
                                m_tables[i].images[j].url = RenterixManager.JsonFindString("url", image);
                                m_tables[i].images[j].color = RenterixManager.JsonFindString("color", image);
                            }
                        }
                    }
                }
            }

            // Downloads start from the next Update rather than here.
            m_bStartNextDownload = true;
        }

        /// <summary>
        /// DebugDownload has an empty body, so these calls produce no output as shown.
        /// </summary>
        void PrintTables()
        {
            if (m_tables == null)
            {
                return;
            }

            for (int i = 0; i < m_tables.Length; i++)
            {
                DebugDownload("p" + i.ToString() + ": key= " + m_tables[i].key);
                for (int j = 0; j < m_tables[i].nImages; j++)
                {
                    DebugDownload("   i" + j.ToString() + ": c=" + m_tables[i].images[j].campaign + "  g=" + m_tables[i].images[j].guid);
                }
            }
        }

        /// <summary>
        /// Scans the tables starting at m_nextPlacementToDownload modulo the table count, and takes
        /// the first slot in a table that is neither null, downloaded nor failed. Example: 3 tables
        /// and an offset of 4 scan tables 1, 2, 0. It starts at most one coroutine per call, and
        /// only a full scan with nothing pending reaches OnAllImagesDownloaded.
        /// </summary>
        void DownloadNextImage()
        {
            //Round robin download one image for each placement until all have been downloaded
            int numTables = m_tables.Length;

            for (int t = 0; t < numTables; t++)
            {
                int index = (t + m_nextPlacementToDownload) % numTables;
                PlacementTable table = m_tables[index];

                for (int i = 0; i < table.nImages; i++)
                {
                    ReplacementImage ri = table.images[i];
                    if (ri == null || ri.downloaded || ri.downloadFailed)
                    {
                        continue;
                    }

                    //if we already have it into memory there is no reason to download it at all
                    if (RenterixImageData.s_imageData.GetImageData(ri.guid) != null)
                    {
                        DebugDownload("Already downloaded " + ri.guid);
                        // Marked done without a fetch; the scan moves on to this table's next slot
                        // in the same call.
                        m_tables[index].images[i].downloaded = true;
                        continue;
                    }

                    //If cached version exists, use it
                    string url = RenterixSender.s_sender.GetSaver().GetTextureCacheURL(ri.guid);
                    if (url == null)
                    {
                        url = ri.url;
                    }
                    else
                    {
                        // Recorded so the success path does not write a texture that was loaded
                        // from the cache back into the cache.
                        m_tables[index].images[i].cached = true;
                    }

                    StartCoroutine(DownloadImage(url, index, i));
                    // Advancing the offset makes the next call begin at the following table, so
                    // the tables take turns.
                    m_nextPlacementToDownload++;

                    return;
                }
            }

            OnAllImagesDownloaded();
        }

        /// <summary>
        /// Fetches one image with WWW and records the outcome in its slot. A failed slot is not
        /// tried again, because DownloadNextImage skips it. On success the texture and parsed
        /// border color go to RenterixImageData under the slot's guid.
        /// </summary>
        IEnumerator DownloadImage(string url, int placement, int image)
        {
            WWW www = new WWW(url);

            // Wait until download is done
            yield return www;

            // assign texture
            if (www.error != null)
            {
                RenterixManager.Warn("Can't download texture from " + url);

                m_tables[placement].images[image].downloadFailed = true;

                OnDownloadFail(placement, image);
            }
            else
            {
                DebugDownload("Success: " + url);
                RenterixImageData.ImageData id = RenterixImageData.s_imageData.SetTexture(
                    m_tables[placement].images[image].guid,
                    m_tables[placement].images[image].campaign,
                    m_tables[placement].images[image].color,
                    www.texture
                );

                m_tables[placement].images[image].downloadFailed = false;
                m_tables[placement].images[image].downloaded = true;

                if (!m_tables[placement].images[image].cached)
                {
                    RenterixSender.s_sender.GetSaver().CacheTexture(m_tables[placement].images[image].guid, id.texture);
                }

                OnDownloadSuccess(placement, image);
            }

            www.Dispose();

            // Raised only after the outcome is recorded, so the scan on the next Update no longer
            // treats this slot as pending.
            m_bStartNextDownload = true;
        }

        /// <summary>
        /// Finds the first table whose key matches and picks slot (cycle index mod nImages).
        /// Example: cycle 5 with 3 images picks slot 2. Returns null for an empty key, no tables,
        /// no match, no images, a null slot, or an image not yet stored in RenterixImageData.
        /// </summary>
        public RenterixImageData.ImageData GetCurrentPlacementImageData(string placementKey)
        {
            if (placementKey == "")
            {
                return null;
            }

            if (m_tables == null)
            {
                return null;
            }

            for (int i = 0; i < m_tables.Length; i++)
            {
                if (m_tables[i].key == placementKey)
                {
                    if (m_tables[i].nImages == 0)
                    {
                        return null;
                    }

                    int cycle = RenterixManager.GetTextureCycleIndex();
                    int v = cycle % m_tables[i].nImages;
                    ReplacementImage ri = m_tables[i].images[v];

                    return ri == null ? null : RenterixImageData.s_imageData.GetImageData(ri.guid);
                }
            }

            return null;
        }

        /// <summary>
        /// Looks only at each placement's first image and treats a failure as ready. Nothing calls
        /// it.
        /// </summary>
        bool CheckAllPlacementsReady()
        {
            for (int i = 0; i < m_tables.Length; i++)
            {
                if (m_tables[i].nImages == 0)
                {
                    continue;
                }

                if (!m_tables[i].images[0].downloaded)
                {
                    if (!m_tables[i].images[0].downloadFailed)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public void OnAllPlacementsReady()
        {
            RenterixReplace.ApplyAllTextures();
        }

        /// <summary>
        /// Runs when a scan finds nothing pending. It reapplies textures to all registered
        /// placements, asks the saver to purge old images, then reports success through
        /// RenterixManager.OnReady.
        /// </summary>
        void OnAllImagesDownloaded()
        {
            OnAllPlacementsReady(); // in case they weren't ready the fist time due to mapping of placements to placement frames
            RenterixSender.s_sender.GetSaver().PurgeOldImages();
            RenterixManager.OnReady();
        }

        public void DebugDownload(string msg)
        {
        }

        void OnDownloadFail(int placement, int image)
        {
        }
        
        void OnDownloadSuccess(int placement, int image)
        {
        }

        /// <summary>
        /// Clearing the flag after the call still works, because a started coroutine only raises it
        /// again after its download has yielded.
        /// </summary>
        void Update()
        {
            if (m_bStartNextDownload)
            {
                DownloadNextImage();
                m_bStartNextDownload = false;
            }
        }
    }
}
