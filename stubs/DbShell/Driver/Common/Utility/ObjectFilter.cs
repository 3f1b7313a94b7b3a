// Stand-in for DbShell's quick-search object filter: FilterableObjectData and ObjectFilterConditionBase.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DbShell.Driver.Common.Utility
{
	/// <summary>What a quick-search filter is tested against: the name, the schema and optionally the object's content.</summary>
	public class FilterableObjectData
	{
		public string Name { get; set; }
		public string Schema { get; set; }
		/// <summary>When set, the content (ContentText, GetContentFunc) is searched as well.</summary>
		public bool AllowContent { get; set; }
		public string ContentText { get; set; }
		public Func<List<string>> GetContentFunc { get; set; }
	}

	/// <summary>
	/// Quick-search filter. Words separated by spaces must all match (AND); "|" separates alternatives (OR).
	/// A word matches case-insensitively as a part of the name or of "schema.name", or, when content is allowed,
	/// as a part of the content text or of one of the content items.
	/// </summary>
	public abstract class ObjectFilterConditionBase
	{
		public abstract bool Match(FilterableObjectData obj);

		/// <summary>Parsed filter, or null for an empty filter (matches everything).</summary>
		public static ObjectFilterConditionBase Parse(string filter)
		{
			if (String.IsNullOrWhiteSpace(filter))
				return null;
			var alternatives = filter.Split('|')
				.Select(alt => alt.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
				.Where(words => words.Length > 0)
				.Select(words => (ObjectFilterConditionBase)new AndCondition(words.Select(w => new WordCondition(w))))
				.ToList();
			if (alternatives.Count == 0)
				return null;
			return alternatives.Count == 1 ? alternatives[0] : new OrCondition(alternatives);
		}

		class WordCondition : ObjectFilterConditionBase
		{
			readonly string _word;

			public WordCondition(string word)
			{
				_word = word;
			}

			bool Contains(string text)
			{
				return text != null && text.IndexOf(_word, StringComparison.OrdinalIgnoreCase) >= 0;
			}

			public override bool Match(FilterableObjectData obj)
			{
				if (Contains(obj.Name))
					return true;
				if (!String.IsNullOrEmpty(obj.Schema) && Contains(obj.Schema + "." + obj.Name))
					return true;
				if (!obj.AllowContent)
					return false;
				if (Contains(obj.ContentText))
					return true;
				var content = obj.GetContentFunc?.Invoke();
				return content != null && content.Any(Contains);
			}
		}

		class AndCondition : ObjectFilterConditionBase
		{
			readonly List<ObjectFilterConditionBase> _items;

			public AndCondition(IEnumerable<ObjectFilterConditionBase> items)
			{
				_items = items.ToList();
			}

			public override bool Match(FilterableObjectData obj)
			{
				return _items.All(x => x.Match(obj));
			}
		}

		class OrCondition : ObjectFilterConditionBase
		{
			readonly List<ObjectFilterConditionBase> _items;

			public OrCondition(IEnumerable<ObjectFilterConditionBase> items)
			{
				_items = items.ToList();
			}

			public override bool Match(FilterableObjectData obj)
			{
				return _items.Any(x => x.Match(obj));
			}
		}
	}
}
