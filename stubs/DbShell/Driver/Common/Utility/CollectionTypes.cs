// Stand-in for DbShell's HashSetEx and NullableKeysDictionary collections.
using System.Collections;
using System.Collections.Generic;

namespace DbShell.Driver.Common.Utility
{
	/// <summary>
	/// Adds nothing to HashSet, and keeps a dictionary whose null key lives in two fields beside an
	/// inner Dictionary and is enumerated first.
	/// </summary>
	public class HashSetEx<T> : HashSet<T>
	{
	}

	/// <summary>Dictionary that also accepts null as a key.</summary>
	public class NullableKeysDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
		where TKey : class
	{
		readonly Dictionary<TKey, TValue> _dict = new Dictionary<TKey, TValue>();
		bool _hasNull;
		TValue _nullValue;

		public TValue this[TKey key]
		{
			get
			{
				if (key != null)
					return _dict[key];
				if (!_hasNull)
					throw new KeyNotFoundException();
				return _nullValue;
			}
			set
			{
				if (key != null)
				{
					_dict[key] = value;
				}
				else
				{
					_nullValue = value;
					_hasNull = true;
				}
			}
		}

		public bool ContainsKey(TKey key)
		{
			return key == null ? _hasNull : _dict.ContainsKey(key);
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			if (key != null)
				return _dict.TryGetValue(key, out value);
			value = _hasNull ? _nullValue : default(TValue);
			return _hasNull;
		}

		public void Clear()
		{
			_dict.Clear();
			_hasNull = false;
			_nullValue = default(TValue);
		}

		public IEnumerable<TValue> Values
		{
			get
			{
				if (_hasNull)
					yield return _nullValue;
				foreach (var v in _dict.Values)
					yield return v;
			}
		}

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			if (_hasNull)
				yield return new KeyValuePair<TKey, TValue>(null, _nullValue);
			foreach (var pair in _dict)
				yield return pair;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
