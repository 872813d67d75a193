/*
 * Empties the page cache, freeing every bitmap and forgetting the recently used order.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;
using FlexCel.Render;

namespace FlexCel.Winforms
{
	internal partial class PageImageCache: List<CachedPage>, IDisposable
	{
		public void Reset()
		{
			Dispose();
			// Must follow Dispose, which disposes pages by walking this list.
			Clear();
			iCount = 0;
			fFirst = null;
			fLast = null;
		}
	}
}
