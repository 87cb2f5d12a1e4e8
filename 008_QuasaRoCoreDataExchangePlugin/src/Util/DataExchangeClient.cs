/*
 * Helpers for category trees, plus a block timer, query-emptiness checks and metadata value
 * conversion. A category tree is nested through each Category's Categories list and linked upward
 * by ParentId, where 0 marks a root. Deflate flattens a tree into unlinked copies kept unique by
 * Id, using CategoryTreeIterate and ToUniqueList. GetParent, RootCategoryOf, AddIfMissing and
 * Inflate all search that flat form. Inflate rebuilds a nested tree from it. GetCategoryRef and
 * GetCategoriesByRef convert between categories and pipe-separated name paths such as
 * "Sport|Football".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using QuasaRo.Client;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib;
using QuasaRo.DataExchange.Common.Configuration;

namespace QuasaRo.Core.DataExchangePlugin.Util
{
	/// <summary>
	/// Times a using block: the clock starts in the constructor and the callback receives the
	/// elapsed time when the block disposes the instance.
	/// </summary>
	public class BlockStopWatch : IDisposable
	{
		readonly Action<TimeSpan> _callback;
		readonly System.Diagnostics.Stopwatch _sw;

		public BlockStopWatch(Action<TimeSpan> callback)
		{
			_callback = callback;
			_sw = new System.Diagnostics.Stopwatch();
			_sw.Start();
		}

		public void Dispose()
		{
			_sw.Stop();
			_callback(_sw.Elapsed);
		}
	}

	public class CategoryInfo
	{
		public Category Category { get; set; }
		public bool Create { get; set; }
	}

	public static class QuasaroUtil
	{
		/// <summary>
		/// Removes duplicates through a HashSet; the first occurrence is kept. Category, Vault and
		/// MetadataDefinition compare by Id; other types use their own Equals and GetHashCode. The
		/// final cast succeeds because, in each special case, T is exactly that type.
		/// </summary>
		public static List<T> ToUniqueList<T>(this IEnumerable<T> source)
		{
			object equalityComparer = new LambdaEqualityComparer<T>((T c1, T c2) => c1.Equals(c2), o => o.GetHashCode());
			if (typeof(T) == typeof(Category))
				equalityComparer = new LambdaEqualityComparer<Category>((c1, c2) => c1.Id.Equals(c2.Id), c => c.Id.GetHashCode());

			if (typeof(T) == typeof(Vault))
				equalityComparer = new LambdaEqualityComparer<Vault>((c1, c2) => c1.Id.Equals(c2.Id), c => c.Id.GetHashCode());

			if (typeof(T) == typeof(MetadataDefinition))
				equalityComparer = new LambdaEqualityComparer<MetadataDefinition>((c1, c2) => c1.Id.Equals(c2.Id), c => c.Id.GetHashCode());
			return new HashSet<T>(source, (LambdaEqualityComparer<T>)equalityComparer).ToList();
		}

		/// <summary>
		/// Treats each inner list as a set, so ["b","a"] equals ["a","b"]. The hash sorts the list
		/// in place and hashes the joined text ("ab" for both), which reorders the caller's lists.
		/// </summary>
		public static List<List<string>> ToUniqueList(this List<List<string>> source)
		{
			LambdaEqualityComparer<List<string>> listEqualityCompar = new LambdaEqualityComparer<List<string>>((l1, l2) => l1.All(l => l2.Contains(l)) && l2.All(l => l1.Contains(l)), o =>
					 {
						 o.Sort();
						 return o.Aggregate("", (s1, s2) => s1 + s2).GetHashCode();
					 });

			return new HashSet<List<string>>(source, listEqualityCompar).ToList();
		}

		public static IEnumerable<Category> Deflate(this IEnumerable<Category> source)
		{
			// CategoryTreeIterate emits children before their parent, so the Id-based dedup keeps
			// the first copy found in that order.
			return source.CategoryTreeIterate(category => new Category(category) { Categories = new List<Category>() }).ToUniqueList();
		}

		/// <summary>
		/// Attaches only three levels (roots, their children and grandchildren); categories nested
		/// deeper are left out of the result. Every node is a fresh copy.
		/// </summary>
		public static IEnumerable<Category> Inflate(this IEnumerable<Category> source, int rootId = 0)
		{
			var list = source.Deflate().ToList();
			var rootCategories = list.Where(c => c.ParentId == rootId).ToList();

			foreach (var cat in rootCategories)
			{
				cat.Categories = list.Where(c => c.ParentId == cat.Id).Select(c => new Category(c)).ToList();

				foreach (var subCat in cat.Categories)
				{
					subCat.Categories = list.Where(c => c.ParentId == subCat.Id).Select(c => new Category(c)).ToList();
				}
			}
			return rootCategories;
		}

		public static List<Category> Prune(this List<Category> source)
		{
			// Clears child lists on the caller's top-level objects in place before deduplicating
			// them by Id.
			foreach (var c in source)
			{
				c.Categories = new List<Category>();
			}
			return source.ToUniqueList();
		}

		public static void AddIfMissing(this List<Category> source, Category newCat)
		{
			// Searches the whole flattened tree by Id, but a new category is appended only at the
			// top level.
			if (source.Deflate().All(c => c.Id != newCat.Id))
			{
				source.Add(newCat);
			}
		}

		public static Category RootCategoryOf(this List<Category> source, Category theCategory)
		{
			var list = source.Deflate().ToList();
			Category previous;
			// GetParent returns a root unchanged, so the loop stops once the Id stops changing.
			// Every ancestor must be present in source.
			do
			{
				previous = theCategory;
				theCategory = list.GetParent(theCategory);
			} while (theCategory.Id != previous.Id);

			return theCategory;
		}

		public static IEnumerable<Category> AddMissingFromRange(this List<Category> source, IEnumerable<Category> range)
		{
			foreach (var cat in range)
			{
				// Only top-level Ids are compared here, and source is changed and then returned.
				if (source.All(c => cat.Id != c.Id))
				{
					source.Add(cat);
				}
			}

			return source;
		}

		public static IEnumerable<Category> RemoveExistingFromRange(this List<Category> source, IEnumerable<Category> range)
		{
			foreach (var cat in range)
			{
				var existing = source.FirstOrDefault(c => cat.Id == c.Id);
				if (existing != null)
				{
					source.Remove(existing);
				}
			}

			return source;
		}

		public static IEnumerable<CategoryInfo> GetCategoriesByRef(this List<Category> source, string categoryRef, bool createIfMissing = false)
		{
			// Empty segments are dropped, so "Sport||Football" gives two names and an empty or
			// all-pipe string returns null. Only the first three names are resolved, each matched
			// case-insensitively under the category found at the previous level.
			var names = categoryRef.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries );

			if (names.Length == 0)
				return null;

			var categories = new List<CategoryInfo>();
			var deflated = source.Deflate();
			var cat0 = new CategoryInfo
			{
				Category = deflated.FirstOrDefault(c => c.Name.ToLower() == names[0].ToLower() && c.ParentId == 0)
			};
			if (cat0.Category == null)
			{
				if (createIfMissing)
				{
					// With createIfMissing, a missing level gets a fixed negative Id and Create =
					// true. The next level is then looked up under that Id, finds nothing and is
					// created too.
					cat0.Category = new Category { Id = -1000001, Name = names[0], ParentId = 0 };
					cat0.Create = true;
				}
				else
					return null;
			}
			categories.Add(cat0);
			if (names.Length == 1)
				return categories;

			var cat1 = new CategoryInfo
			{
				Category = deflated.FirstOrDefault(c => c.Name.ToLower() == names[1].ToLower() && c.ParentId == cat0.Category.Id) 
			};
			if (cat1.Category == null)
			{
				if (createIfMissing)
				{
					cat1.Category = new Category { Id = -1000002, Name = names[1], ParentId = cat0.Category.Id };
					cat1.Create = true;
				}
				else
					return null;
			}
			categories.Add(cat1);

			if (names.Length == 2)
				return categories;

			var cat2 = new CategoryInfo
			{
				Category = deflated.FirstOrDefault(c => c.Name.ToLower() == names[2].ToLower() && c.ParentId == cat1.Category.Id)
			};
			if (cat2.Category == null)
			{
				if (createIfMissing)
				{
					cat2.Category = new Category { Id = -1000003, Name = names[2], ParentId = cat1.Category.Id };
					cat2.Create = true;
				}
				else
					return null;
			}
			categories.Add(cat2);


			return categories;
		}

		public static Category ReplaceCategoryWith(this Category existing, Category replacement)
		{
			// The replacement takes over the existing category's parent and its child list object
			// itself, and those children are re-pointed to the replacement's Id.
			replacement.ParentId = existing.ParentId;
			replacement.Categories = existing.Categories;
			foreach (var c in replacement.Categories)
			{
				c.ParentId = replacement.Id;
			}
			return replacement;
		}

		public static IEnumerable<T> CategoryTreeIterate<T>(this IEnumerable<Category> source, Func<Category, T> foreachFunc)
		{
			var list = new List<T>();
			foreach (var category in source)
			{
				if (category.Categories != null)
				{
					list.AddRange(category.Categories.CategoryTreeIterate(foreachFunc));
				}
				// Children are added before their parent, giving a depth-first, children-first
				// order. A null child list is treated as having no children.
				list.Add(foreachFunc(category));
			}
			return list;
		}

		public static Category GetParent(this IEnumerable<Category> source, Category child)
		{
			// Returns null for a null child, the child itself for a root, and otherwise the first
			// category whose Id equals ParentId; that is null if the parent is absent.
			var list = source.Deflate().ToList();
			if (child == null)
				return null;
			if (child.ParentId == 0)
			{
				return child;
			}
			return list.FirstOrDefault(c => c.Id == child.ParentId);
		}

		public static IEnumerable<Category> GetChildren(this IEnumerable<Category> source, Category parent)
		{
			var list = source.ToList();
			var catId = 0;
			if (parent != null)
				catId = parent.Id;
			// A null parent means roots (ParentId 0). If no top-level category matches, the whole
			// tree is searched at every depth.
			var children = list.Where(c => c.ParentId == catId).ToList();
			if (!children.Any())
			{
				children = list.CategoryTreeIterate(category =>
				{
					if (category.ParentId != catId) return null;
					return category;
				}).Where(c => c != null).ToList();
			}
			
			return children;
		}

		public static IEnumerable<Category> GetLeafs(this Category source)
		{
			if (source.Categories != null && source.Categories.Any())
				return source.Categories.SelectMany(c => c.GetLeafs());
			return new[] { source };
		}

		public static string GetCategoryRef(this IEnumerable<Category> source, Category leaf)
		{
			var inflated = source.Inflate().ToList();
			var root = leaf;
			// Walks up through GetParent, prepending names. For example, Football (ParentId 5)
			// under root Sport (Id 5) gives "Sport|Football"; Trim removes any pipe left by an
			// empty leaf name.
			var path = root.Name ?? "";
			while (root.ParentId != 0)
			{
				root = inflated.GetParent(root);
				path = root.Name + "|" + path;
			}
			return path.Trim('|');
		}

		public static IEnumerable<string> GetCategoryRefs(this IEnumerable<Category> source, bool toLower = false)
		{
			var list = source.ToList();
				list = list.Inflate().ToList();
			// Each leaf of the inflated tree yields one path; the Select is lazy, so paths are
			// built when the result is enumerated.
			return list.SelectMany(c => c.GetLeafs()).ToList().Select(l => toLower ? list.GetCategoryRef(l).ToLower() : list.GetCategoryRef(l));
		}

		/// <summary>
		/// Creates a clone of the source using the provided function to create a new category to put the data into
		/// </summary>
		/// <param name="source"></param>
		/// <param name="createNew"></param>
		/// <returns></returns>
		public static Category Clone(this Category source, Func<Category, Category> createNew)
		{
			// createNew builds the copy of each node, and its children are cloned recursively;
			// every node's Categories must be non-null.
			var cat = createNew(source);
			cat.Categories = source.Categories.Clone(createNew).ToList();
			return cat;
		}

		public static IEnumerable<Category> Clone(this IEnumerable<Category> source, Func<Category, Category> createNew)
		{
			var list = new List<Category>();
			foreach (var c in source)
			{
				list.Add(c.Clone(createNew));
			}
			return list;
		}

		public static bool QueryIsEmpty(this VaultQuery query)
		{
			// True only when no filter value or populate option is set.
			return !query.Filter.Id.HasValue
				&& query.Filter.UserMinAccess == VaultRoles.None
				&& query.Filter.Skip == 0
				&& query.Filter.Take == 0
				&& !query.Populate.AccessList
				&& !query.Populate.CurrentUserRole
				&& !query.Populate.MetadataDefinitions;
		}

		public static bool QueryIsEmpty(this MetadataDefinitionQuery query)
		{
			return query.Filter.Id == null
				&& query.Filter.MetadataDefinitionType == null
				&& query.Filter.MetadataType == null
				&& query.Filter.Skip == 0
				&& query.Filter.Take == 0
				&& !query.Populate.SourceMetadataDefinitions;
		}

		public static bool IsEqual(this MetadataDefinition def1, MetadataDefinition def2)
		{
			// Id is not compared, so definitions from different sources match when name and both
			// types agree.
			return def1.Name == def2.Name &&
				   def1.MetadataType == def2.MetadataType &&
				   def1.MetadataDefinitionType == def2.MetadataDefinitionType;
		}

		public static object GetTypedValue(this Metadata metaData, DataExchangeMemberTypes entityType)
		{
			if (metaData.Value == null) return null;

			object value = metaData.Value;

			switch (entityType)
			{
				case DataExchangeMemberTypes.Category:
				case DataExchangeMemberTypes.CategoryList:
					// Category values are comma-separated, so "a,b" becomes a List<string> of "a"
					// and "b". Boolean and Integer parsing throws on text that does not parse, and
					// other member types return the value unchanged.
					value = value.ToString().Split(',').ToList();
					break;
				case DataExchangeMemberTypes.String:
					value = value.ToString();
					break;
				case DataExchangeMemberTypes.Boolean:
					value = bool.Parse(value.ToString());
					break;
				case DataExchangeMemberTypes.Integer:
					value = int.Parse(value.ToString());
					break;
			}
			return value;
		}
	}
}
