/*
 * Describes a key-sound scheme whose snake_case properties match the JSON keys that Newtonsoft
 * fills on deserialization. The key_audio_map setter converts string keys to ints through
 * KeyMapper into a private map. GetSoundIndex reads that map and falls back to a modulo of the key
 * for keys it does not list.
 */
using DortaRa.I18N;

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace DortaRa.TickeysMac
{
	public class Scheme
	{
		string _name;
		public string name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		string _displayName;
		public string display_name
		{
			get
			{
				return _displayName;
			}
			set
			{
				_displayName = value;
			}
		}

		string[] _files;
		public string[] files
		{
			get
			{
				return _files;
			}
			set
			{
				_files = value;
			}
		}

		int _nonUniqueCount;
		public int non_unique_count
		{
			get
			{
				return _nonUniqueCount;
			}
			set
			{
				_nonUniqueCount = value;
			}
		}

		Dictionary<int, int> _keyAudioMap;
		public Dictionary<string, int> key_audio_map
		{
			//used for deserialization only..
			get
			{
				return null;
			}
			set
			{
				// Each key goes through KeyMapper, which is int.Parse unless replaced. Two keys
				// that map to the same int make the Dictionary constructor throw; for example, "1"
				// and "01" both give 1.
				_keyAudioMap = new Dictionary<int, int>(value.Select(kv => new KeyValuePair<int, int>(KeyMapper(kv.Key), kv.Value)));
				}
		}

		public int GetSoundIndex(int key)
		{
			// Requires key_audio_map to have been set first. Otherwise the map is null and this
			// call throws.
			if (_keyAudioMap.TryGetValue(key, out int val))
				return val;

			// Unmapped keys cycle through the first non_unique_count sounds: key 37 with a count
			// of 10 gives 7. A count of zero throws DivideByZeroException, and a negative key
			// gives a negative index.
			return key % non_unique_count;
		}

		/// <summary>
		/// Replaceable converter. Set it before deserializing, because the setter applies it
		/// immediately.
		/// </summary>
		public static Func<string, int> KeyMapper = int.Parse;
	}
}
