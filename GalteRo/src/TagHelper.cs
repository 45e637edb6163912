/*
 * The organisation's tags: each tag item gives a tag to a value (a path, name or IP address). Items
 * are downloaded incrementally from the tag item id kept in Reg.TagItemId, kept in tags.json beside
 * the service, and looked up by ThreatOps conditions that name a tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using CALTADEX.Service.Common;
using CALTADEX.Service.Logger;
using CALTADEX.Service.Utilities;
using CALTADEX.Service.Utilities.Helpers;
using Newtonsoft.Json;

namespace GalteRo
{
	public static class TagHelper
	{
		public class TagItem
		{
			public long TagItemId;
			public Guid TagId;
			public string Value;
			public TransactionType TransactionType;
		}

		private static readonly object _lock = new object();
		private static List<TagItem> _tagItems = new List<TagItem>();
		private static string TagsFile => Path.Combine(SysInfo.AssemblyPath, "tags.json");

		public static void ReadTagsFromDisk()
		{
			try
			{
				if (!File.Exists(TagsFile))
					return;
				List<TagItem> items = JsonConvert.DeserializeObject<List<TagItem>>(File.ReadAllText(TagsFile));
				lock (_lock)
					_tagItems = items ?? new List<TagItem>();
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		/// <summary>Fetches the items changed since the last one held, applies them and saves the whole list.</summary>
		public static void DownloadTags()
		{
			try
			{
				List<TagItem> changes = Rest.Get(TargetApi.Api, "Tag?tagItemId=" + Reg.TagItemId, null, 10000, new List<TagItem>());
				if (changes == null || changes.Count == 0)
					return;
				lock (_lock)
				{
					var items = _tagItems.ToList();
					foreach (TagItem change in changes.OrderBy(x => x.TagItemId))
					{
						items.RemoveAll(x => x.TagItemId == change.TagItemId);
						if (change.TransactionType != TransactionType.Delete)
							items.Add(change);
					}
					File.WriteAllText(TagsFile, JsonConvert.SerializeObject(items));
					_tagItems = items;
				}
				Reg.TagItemId = changes.Max(x => x.TagItemId);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		/// <summary>Drops the stored items and downloads them all again.</summary>
		public static void RecoverTags()
		{
			lock (_lock)
			{
				_tagItems = new List<TagItem>();
				if (File.Exists(TagsFile))
					File.Delete(TagsFile);
			}
			Reg.TagItemId = 0;
			DownloadTags();
		}

		public static IEnumerable<Guid> GetTags(string value, IPAddress ipAddress = null)
		{
			string key = ipAddress?.ToString() ?? value;
			if (string.IsNullOrEmpty(key))
				return Enumerable.Empty<Guid>();
			lock (_lock)
				return _tagItems.Where(x => string.Equals(x.Value, key, StringComparison.OrdinalIgnoreCase)).Select(x => x.TagId).Distinct().ToList();
		}
	}
}
