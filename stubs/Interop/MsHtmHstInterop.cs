// Stand-in for MsHtmHstInterop, the interop assembly of Internet Explorer's MSHTML hosting
// interfaces: only the declarations that MsnClient's forms implement and use.
using System;

namespace MsHtmHstInterop
{
	public interface IDataObject
	{
	}

	public interface IDropTarget
	{
	}

	public interface IOleInPlaceUIWindow
	{
	}

	public interface IOleInPlaceActiveObject
	{
	}

	public interface IOleCommandTarget
	{
	}

	public interface IOleInPlaceFrame
	{
	}

	public struct tagRECT
	{
		public int left;
		public int top;
		public int right;
		public int bottom;
	}

	public struct tagPOINT
	{
		public int x;
		public int y;
	}

	/// <summary>
	/// Only hwnd and message are declared in this stub, whereas the Win32 MSG also carries wParam,
	/// lParam, time and pt.
	/// </summary>
	public struct tagMSG
	{
		public IntPtr hwnd;
		public uint message;
	}

	/// <summary>
	/// The native DOCHOSTUIINFO also ends with the host CSS and namespace string fields, which this
	/// stub leaves out.
	/// </summary>
	public struct _DOCHOSTUIINFO
	{
		public uint cbSize;
		public uint dwFlags;
		public uint dwDoubleClick;
	}

	public enum _DOCHOSTUIFLAG : uint
	{
		DOCHOSTUIFLAG_NO3DBORDER = 4,
		DOCHOSTUIFLAG_SCROLL_NO = 8
	}

	public interface IDocHostUIHandler
	{
		void ShowContextMenu(uint dwID, ref tagPOINT ppt, object pcmdtReserved, object pdispReserved);
		void GetHostInfo(ref _DOCHOSTUIINFO pInfo);
		void ShowUI(uint dwID, IOleInPlaceActiveObject pActiveObject, IOleCommandTarget pCommandTarget, IOleInPlaceFrame pFrame, IOleInPlaceUIWindow pDoc);
		void HideUI();
		void UpdateUI();
		void EnableModeless(int fEnable);
		void OnDocWindowActivate(int fActivate);
		void OnFrameWindowActivate(int fActivate);
		void ResizeBorder(ref tagRECT prcBorder, IOleInPlaceUIWindow pUIWindow, int fRameWindow);
		void TranslateAccelerator(ref tagMSG lpmsg, ref Guid pguidCmdGroup, uint nCmdID);
		void GetOptionKeyPath(out string pchKey, uint dw);
		void GetDropTarget(IDropTarget pDropTarget, out IDropTarget ppDropTarget);
		void GetExternal(out object ppDispatch);
		void TranslateUrl(uint dwTranslate, ref ushort pchURLIn, IntPtr ppchURLOut);
		void FilterDataObject(IDataObject pDO, out IDataObject ppDORet);
	}

	public interface ICustomDoc
	{
		void SetUIHandler(IDocHostUIHandler pUIHandler);
	}
}
