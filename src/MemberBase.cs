/*
 * Holds one page's export state and its bitmap, if any, with Prev and Next links giving its place
 * in the oldest-to-newest bitmap cache.
 */
using System;
using System.Drawing;
using FlexCel.Render;
namespace FlexCel.Winforms
{	
	internal class MemberBase:IDisposable
	{		
		internal Bitmap Bmp;
		internal TImgExportInfo ExportInfo;

		internal MemberBase Prev;
		internal MemberBase Next;
	
		internal MemberBase(TImgExportInfo exportInfo, Bitmap bmp)
		{
			Bmp = bmp;
			ExportInfo = exportInfo;
		
			Prev = null;
			Next = null;
		}
		
		public void Dispose()
		{					
			// Bmp is null for pages only stepped through, or whose bitmap was already freed.
			if (Bmp != null) Bmp.Dispose();
			GC.SuppressFinalize(this);
		}
	}
}
