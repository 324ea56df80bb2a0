/*
 * The generation cache of one template: the folder AppData\<template>\cache that holds the
 * generated JSON and scripts, and a record of (group, key) -> file date and size kept in a JSON
 * file there, read back on creation and saved by WriteCacheFile. Dates are stored as ticks, so
 * they compare exactly. Groups and keys ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace EW
{
    public class AGPCache
    {
        private const string CacheFileName = "cache.dat";
        private readonly Dictionary<string, AGCacheItem> m_Items = new Dictionary<string, AGCacheItem>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One cached entry; Date is in ticks.</summary>
        public class AGCacheItem
        {
            public string Group = string.Empty;
            public string Key = string.Empty;
            public long Date = 0;
            public long Size = 0;
        }

        /// <summary>AppDataFolder\&lt;template name&gt;\cache, created when missing.</summary>
        public string CacheFolder { get; private set; }

        /// <summary>
        /// Opens the cache of a template (name without extension) and reads its record. A failure
        /// is reported in the project's ProjErr.
        /// </summary>
        public AGPCache(string sTemplateName)
        {
            CacheFolder = common.CombinePath(common.CombinePath(AGPVars.AppDataFolder, sTemplateName), "cache");
            try
            {
                common.ForceFolder(CacheFolder);
                string file = common.CombinePath(CacheFolder, CacheFileName);
                if (File.Exists(file))
                {
                    foreach (AGCacheItem item in JsonConvert.DeserializeObject<List<AGCacheItem>>(File.ReadAllText(file)) ?? new List<AGCacheItem>())
                        m_Items[Id(item.Group, item.Key)] = item;
                }
            }
            catch (Exception ex)
            {
                if (AGPVars.PROJ != null)
                    AGPVars.PROJ.ProjErr = "Load cache " + CacheFolder + " failed: " + ex.Message;
            }
        }

        private static string Id(string sGroup, string sKey)
        {
            return sGroup + "|" + sKey;
        }

        /// <summary>0 when date and size match the entry, 1 when they differ, 2 when not cached yet.</summary>
        public int CheckCache(string sGroup, string sKey, DateTime dt, long iSize)
        {
            AGCacheItem item;
            if (!m_Items.TryGetValue(Id(sGroup, sKey), out item))
                return 2;
            return (item.Date == dt.Ticks && item.Size == iSize) ? 0 : 1;
        }

        /// <summary>Adds or replaces an entry.</summary>
        public void AddCache(string sGroup, string sKey, DateTime dt, long iSize)
        {
            m_Items[Id(sGroup, sKey)] = new AGCacheItem { Group = sGroup, Key = sKey, Date = dt.Ticks, Size = iSize };
        }

        /// <summary>Records a template file (date and size) under its template-relative id; each copy is kept by path.</summary>
        public void AddFileCache(string sFile, string sId)
        {
            var fi = new FileInfo(sFile);
            AddCache(sId, sFile, fi.LastWriteTime, fi.Length);
        }

        public void DeleteCache(string sGroup, string sKey)
        {
            m_Items.Remove(Id(sGroup, sKey));
        }

        public void DeleteCacheGroup(string sGroup)
        {
            foreach (string id in m_Items.Where(kv => string.Equals(kv.Value.Group, sGroup, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList())
                m_Items.Remove(id);
        }

        /// <summary>True when the group holds exactly these keys (in any order).</summary>
        public bool MatchCacheGroup(string sGroup, List<string> keys)
        {
            var cached = new HashSet<string>(m_Items.Values.Where(i => string.Equals(i.Group, sGroup, StringComparison.OrdinalIgnoreCase)).Select(i => i.Key), StringComparer.OrdinalIgnoreCase);
            return cached.SetEquals(keys);
        }

        /// <summary>The stored date of an entry, DateTime.MinValue when there is none.</summary>
        public DateTime GetCacheDate(string sGroup, string sKey)
        {
            AGCacheItem item;
            return m_Items.TryGetValue(Id(sGroup, sKey), out item) ? new DateTime(item.Date) : DateTime.MinValue;
        }

        /// <summary>Saves the record in the cache folder. A failure is reported in ProjErr.</summary>
        public void WriteCacheFile()
        {
            try
            {
                common.ForceFolder(CacheFolder);
                File.WriteAllText(common.CombinePath(CacheFolder, CacheFileName), JsonConvert.SerializeObject(m_Items.Values.ToList(), Formatting.Indented));
            }
            catch (Exception ex)
            {
                if (AGPVars.PROJ != null)
                    AGPVars.PROJ.ProjErr = "Write cache file in " + CacheFolder + " failed: " + ex.Message;
            }
        }
    }
}
