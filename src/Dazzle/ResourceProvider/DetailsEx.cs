/*
 * Expands a Details bitmask into each named non-None enum value whose bits are all present in it,
 * including combined values such as AllIcons.
 */
using System;
using System.Collections.Generic;

namespace Dazzle.ResourceProvider
{
	public static class DetailsEx
	{
		public static IEnumerable<Details> Flags(this Details details)
		{
			foreach(Details det in Enum.GetValues(typeof(Details)))
				if (det != Details.None && (details | det) == details)
					yield return det;
		}
	}
}
