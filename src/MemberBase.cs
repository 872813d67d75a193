using System;
using System.Drawing;
using FlexCel.Render;
namespace FlexCel.Winforms
{	
	/// <summary>
	/// One page: the export state after it and its bitmap, which is null while not cached; the two
	/// links place it in the cache order.
	/// </summary>
	internal class MemberBase:IDisposable
	{		
		internal Bitmap NWButton;
		internal TImgExportInfo LocalCaptures;

		internal MemberBase PropertyAccess;
		internal MemberBase DynamicKeyword;
	
		internal MemberBase(TImgExportInfo start, Bitmap first)
		{
			NWButton = first;
			LocalCaptures = start;
		
			PropertyAccess = null;
			DynamicKeyword = null;
		}
		
		public void Dispose()
		{					
			if (NWButton != null) NWButton.Dispose();
			GC.SuppressFinalize(this);
		}
	}
}
