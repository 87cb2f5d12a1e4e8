using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;

namespace QuasaRo.Import.Core
{
	/// <summary>
	/// Turns category paths such as "Products/Shoes" into categories, creating the missing ones. A
	/// sheet cell holds several paths separated by ';'.
	/// </summary>
	public class CategoryHelper
	{
		private const char ListSeparator = ';';
		private const char PathSeparator = '/';

		private readonly ICategoryService _categoryService;

		/// <summary>
		/// Every known category, the server's tree flattened; categories created here are added.
		/// </summary>
		public List<Category> Categories { get; }

		public CategoryHelper(ICategoryService categoryService)
		{
			_categoryService = categoryService;
			Categories = new List<Category>();
			Flatten(_categoryService.GetCategories());
		}

		private void Flatten(IEnumerable<Category> categories)
		{
			if (categories == null)
				return;
			foreach (var category in categories)
			{
				Categories.Add(category);
				Flatten(category.Categories);
			}
		}

		/// <summary>
		/// Null for an empty cell.
		/// </summary>
		public IEnumerable<Category> ParseCategories(string categories)
		{
			if (string.IsNullOrWhiteSpace(categories))
				return null;

			return GetOrCreateCategoriesFromList(categories.Split(ListSeparator), PathSeparator);
		}

		public string FormatCategories(IEnumerable<Category> categories)
		{
			if (categories == null)
				return "";

			return string.Join(ListSeparator.ToString(), categories.Select(GetPath));
		}

		private string GetPath(Category category)
		{
			var names = new List<string>();
			for (var c = category; c != null; c = c.ParentId == 0 ? null : Categories.FirstOrDefault(p => p.Id == c.ParentId))
			{
				names.Insert(0, c.Name);
			}
			return string.Join(PathSeparator.ToString(), names);
		}

		/// <summary>
		/// Returns the last category of each path; names match case-insensitively.
		/// </summary>
		public IEnumerable<Category> GetOrCreateCategoriesFromList(IEnumerable<string> paths, char separator)
		{
			var result = new List<Category>();
			foreach (var path in paths)
			{
				Category category = null;
				foreach (var name in path.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).Where(n => n.Length > 0))
				{
					var parentId = category?.Id ?? 0;
					var found = Categories.FirstOrDefault(c => c.ParentId == parentId && string.Equals(c.Name, name, StringComparison.CurrentCultureIgnoreCase));
					if (found == null)
					{
						found = _categoryService.Save(new Category { Name = name, ParentId = parentId });
						Categories.Add(found);
					}
					category = found;
				}
				if (category != null && !result.Contains(category))
					result.Add(category);
			}
			return result;
		}
	}
}
