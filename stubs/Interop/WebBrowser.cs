// Stand-in for Internet Explorer's ActiveX browser control and its interop assemblies
// (AxSHDocVw, SHDocVw, mshtml). A renderer can't be had under Mono: this control shows the
// address it last went to and its document's text, tags, style and script left out, with the
// page's links clickable. Navigate raises BeforeNavigate2 as the real control does.
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Windows.Forms;

namespace mshtml
{
	public interface IHTMLDocument2
	{
		void clear();
		void write(params object[] psarray);
		void close();
	}

	/// <summary>
	/// The browser's one document: both the page's HTML and the custom document of MSHTML hosting.
	/// </summary>
	public class HTMLDocumentClass : IHTMLDocument2, MsHtmHstInterop.ICustomDoc
	{
		private StringBuilder FHtml = new StringBuilder();
		private MsHtmHstInterop.IDocHostUIHandler FUIHandler;

		public delegate void TriggerOnChanged();
		public event TriggerOnChanged OnChanged;

		public string Html
		{
			get { return FHtml.ToString(); }
		}

		public void clear()
		{
			FHtml.Length = 0;
		}

		public void write(params object[] psarray)
		{
			foreach (object o in psarray)
			{
				FHtml.Append(o);
			}
		}

		/// <summary>
		/// Raises OnChanged, which redraws the whole control from the buffered text; write only
		/// appends, unlike MSHTML, which parses as text is written.
		/// </summary>
		public void close()
		{
			if (OnChanged != null) OnChanged();
		}

		public void SetUIHandler(MsHtmHstInterop.IDocHostUIHandler pUIHandler)
		{
			// The handler is only stored and none of its methods is ever called, unlike MSHTML,
			// which asks it for host info, context menus and UI.
			FUIHandler = pUIHandler;
		}
	}
}

namespace SHDocVw
{
	/// <summary>
	/// Stand-in for Internet Explorer itself: writes the address it is asked to open to the console.
	/// </summary>
	public class InternetExplorer
	{
		public bool Visible;

		public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			// Only prints the address: no window opens and Flags, TargetFrameName, PostData and
			// Headers are ignored, unlike Internet Explorer.
			Console.Out.WriteLine("InternetExplorer: opening " + URL);
		}
	}
}

namespace AxSHDocVw
{
	public class DWebBrowserEvents2_BeforeNavigate2Event
	{
		public object pDisp;
		public object uRL;
		public object flags;
		public object targetFrameName;
		public object postData;
		public object headers;
		public bool cancel;

		public DWebBrowserEvents2_BeforeNavigate2Event(object pDisp, object uRL, object flags, object targetFrameName, object postData, object headers, bool cancel)
		{
			this.pDisp = pDisp;
			this.uRL = uRL;
			this.flags = flags;
			this.targetFrameName = targetFrameName;
			this.postData = postData;
			this.headers = headers;
			this.cancel = cancel;
		}
	}

	public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object sender, DWebBrowserEvents2_BeforeNavigate2Event e);

	public class AxWebBrowser : Control, ISupportInitialize
	{
		private mshtml.HTMLDocumentClass FDocument = new mshtml.HTMLDocumentClass();
		private LinkLabel FView = new LinkLabel();
		private string FLocation = "";

		public bool RegisterAsBrowser;
		public bool RegisterAsDropTarget;
		public bool Silent;

		public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;

		public AxWebBrowser()
		{
			FView.Dock = DockStyle.Fill;
			FView.LinkClicked += new LinkLabelLinkClickedEventHandler(FView_LinkClicked);
			Controls.Add(FView);
			FDocument.OnChanged += new mshtml.HTMLDocumentClass.TriggerOnChanged(Render);
		}

		public object Document
		{
			get { return FDocument; }
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
		{
			// Runs synchronously and reads URL, minus its query, as a local file path; post data
			// and headers only reach BeforeNavigate2, where the real control fetches the page
			// asynchronously.
			DWebBrowserEvents2_BeforeNavigate2Event e = new DWebBrowserEvents2_BeforeNavigate2Event(this, URL, Flags, TargetFrameName, PostData, Headers, false);
			if (BeforeNavigate2 != null) BeforeNavigate2(this, e);
			if (e.cancel) return;

			FLocation = URL;
			FDocument.clear();
			string path = URL.Split('?')[0];
			if (URL != "about:blank")
			{
				try
				{
					FDocument.write(File.ReadAllText(path));
				}
				catch (Exception ex)
				{
					Console.Out.WriteLine("AxWebBrowser: cannot load " + path + " : " + ex.Message);
				}
			}
			FDocument.close();
		}

		private void FView_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			object nil = null;
			Navigate((string)e.Link.LinkData, ref nil, ref nil, ref nil, ref nil);
		}

		/// <summary>
		/// Shows the address and the document's text; the page's links stay clickable.
		/// </summary>
		private void Render()
		{
			if (IsHandleCreated && InvokeRequired)
			{
				BeginInvoke(new mshtml.HTMLDocumentClass.TriggerOnChanged(Render));
				return;
			}
			string html = Regex.Replace(FDocument.Html, "<(style|script|head)\\b.*?</\\1\\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			StringBuilder text = new StringBuilder(FLocation + "\n\n");
			ArrayList links = new ArrayList();
			int linkStart = -1;
			string href = null;
			foreach (Match m in Regex.Matches(html, "<(/?)(\\w+)([^>]*)>|[^<]+"))
			{
				string tag = m.Groups[2].Value.ToLower();
				if (!m.Groups[2].Success)
				{
					string words = Regex.Replace(WebUtility.HtmlDecode(m.Value), "\\s+", " ");
					text.Append(text[text.Length - 1] == '\n' ? words.TrimStart() : words);
				}
				else if (tag == "a" && m.Groups[1].Value == "")
				{
					linkStart = text.Length;
					href = Regex.Match(m.Groups[3].Value, "href\\s*=\\s*['\"]?([^'\" ]+)").Groups[1].Value;
				}
				else if (tag == "a" && linkStart >= 0)
				{
					links.Add(new LinkLabel.Link(linkStart, text.Length - linkStart, href));
					linkStart = -1;
				}
				else if (Regex.IsMatch(tag, "^(br|p|div|tr|li|h\\d|table)$"))
				{
					text.Append('\n');
				}
			}
			Text = text.ToString();
			FView.Text = Text;
			FView.Links.Clear();
			foreach (LinkLabel.Link link in links)
			{
				FView.Links.Add(link);
			}
		}
	}
}
