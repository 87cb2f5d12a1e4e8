/*
 * One translated value for a key in one language.
 */
using System;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbTranslation
{
	public string Key { get; set; }

	public string Lang { get; set; }

	public string Value { get; set; }
}
