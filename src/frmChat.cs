/*
 * Hosts a chat conversation window built from two embedded browser controls. One browser fills the
 * form with an HTML skin loaded from a path in the application settings, and the other sits in a
 * panel and shows the transcript. The form acts as the MSHTML UI handler for both documents and
 * turns off their borders and scroll bars. Once setSwitchBoard attaches a connection, its events
 * are routed into NavagateToURL, which adds a timestamped line to FChatText and rewrites the whole
 * chat document. Outgoing text goes through Chat when Enter is pressed in the input box or when
 * the skin follows an "xcm:chat" link.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MsHtmHstInterop;
using mshtml;
using SHDocVw;
using AxSHDocVw;
using MsnClient.SwitchBoardServer;
using System.Configuration;
using System.Net;

namespace MsnClient
{
    public class frmChat : System.Windows.Forms.Form , MsHtmHstInterop.IDocHostUIHandler 
	{
        /// <summary>
        /// Matches DoOnMessageRecieve so that BeginInvoke can post a received message to the UI
        /// thread.
        /// </summary>
        private delegate void OnMessageRecieve(string Message);
        

        private AxSHDocVw.AxWebBrowser FSkinWebBrowser = new AxWebBrowser();
        private AxSHDocVw.AxWebBrowser FChatWebBrowser = new AxWebBrowser();

        /// <summary>
        /// Accumulates every transcript line as an HTML div. It only grows, and each update
        /// rebuilds the chat page from the full text.
        /// </summary>
        private string FChatText = "";

        private System.Windows.Forms.FontDialog dlgFont;
        private System.Windows.Forms.TextBox txtMessageToSend;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem mnuFile;
        private System.Windows.Forms.MenuItem mnuClose;
        private System.Windows.Forms.Panel pnlChat;
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Stays null until setSwitchBoard runs, and both send paths (Enter in the input box and
        /// the skin's CHAT command) call it directly.
        /// </summary>
        private MsnClient.SwitchBoardServer.SwitchBoardConnection FSwitchboard;

        public frmChat()
		{
			// Required for Windows Form Designer support
			this.InitializeComponent();

            //
            // Initialise the Parent webbrowser, Hide Scroll bars and custom document.
            //
            this.FSkinWebBrowser.Parent = this;
            
            this.FSkinWebBrowser.BeginInit();
            this.FSkinWebBrowser.Size = new Size(Width, Height);
            this.FSkinWebBrowser.Dock = DockStyle.Fill;

            this.FSkinWebBrowser.EndInit();

            this.FSkinWebBrowser.RegisterAsBrowser = true;
            this.FSkinWebBrowser.RegisterAsDropTarget = false;
            this.FSkinWebBrowser.Silent = false;     

            //Initialise chat
            this.FChatWebBrowser.Parent = this.pnlChat;

            this.FChatWebBrowser.BeginInit();
            this.FChatWebBrowser.Size = new Size(pnlChat.Width , pnlChat.Height);
            this.FChatWebBrowser.Dock = DockStyle.Fill;
            this.FChatWebBrowser.EndInit();


            this.FChatWebBrowser.RegisterAsBrowser = true;
            this.FChatWebBrowser.RegisterAsDropTarget = false;
            this.FChatWebBrowser.Silent = false;

            object nil = null;
            // A browser's Document exists only after a navigation, so a blank page is loaded first
            // to get a document to attach this form to as UI handler.
            this.FSkinWebBrowser.Navigate("about:blank",ref nil,ref nil,ref nil,ref nil);

            ICustomDoc d = (ICustomDoc)this.FSkinWebBrowser.Document;
            d.SetUIHandler(this);


            this.FSkinWebBrowser.BeforeNavigate2 +=new AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2EventHandler(FSkinWebBrowser_BeforeNavigate2);

            string AppPath = Application.StartupPath.Trim();
            // The path is the startup folder, then the "ChatWindow" setting, then a query string,
            // joined with no separator added between them.
            Uri fSkinPath = new Uri(AppPath + ConfigurationSettings.AppSettings.Get("ChatWindow") + "?Details=Connected,",true);

            this.FSkinWebBrowser.Navigate(fSkinPath.LocalPath , ref nil, ref nil,ref nil,ref nil);
     

            this.FChatWebBrowser.Navigate("about:blank", ref nil, ref nil, ref nil, ref nil);
            d = (ICustomDoc)this.FChatWebBrowser.Document;
            d.SetUIHandler(this);

            // Uses the same path as messages, passed as sent, so the gray Control span appears
            // inside the sent-style line.
            this.NavagateToURL("<span class='Control'>Connecting ...</span>",true);

            this.FChatWebBrowser.BeforeNavigate2 +=new AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2EventHandler(FChatWebBrowser_BeforeNavigate2);
		}

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
		protected override void Dispose( bool disposing )
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.dlgFont = new System.Windows.Forms.FontDialog();
            this.txtMessageToSend = new System.Windows.Forms.TextBox();
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.mnuFile = new System.Windows.Forms.MenuItem();
            this.mnuClose = new System.Windows.Forms.MenuItem();
            this.pnlChat = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // txtMessageToSend
            // 
            this.txtMessageToSend.AcceptsTab = true;
            this.txtMessageToSend.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMessageToSend.BackColor = System.Drawing.Color.WhiteSmoke;
            this.txtMessageToSend.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtMessageToSend.Font = new System.Drawing.Font("Arial Unicode MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtMessageToSend.Location = new System.Drawing.Point(7, 433);
            this.txtMessageToSend.MaxLength = 120;
            this.txtMessageToSend.Multiline = true;
            this.txtMessageToSend.Name = "txtMessageToSend";
            this.txtMessageToSend.Size = new System.Drawing.Size(228, 47);
            this.txtMessageToSend.TabIndex = 8;
            this.txtMessageToSend.Text = "";
            this.txtMessageToSend.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtMessageToSend_KeyPress);
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                this.mnuFile});
            // 
            // mnuFile
            // 
            this.mnuFile.Index = 0;
            this.mnuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
                this.mnuClose});
            this.mnuFile.Text = "&File";
            // 
            // mnuClose
            // 
            this.mnuClose.Index = 0;
            this.mnuClose.Text = "C&lose";
            this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
            // 
            // pnlChat
            // 
            this.pnlChat.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlChat.BackColor = System.Drawing.SystemColors.ControlDark;
            this.pnlChat.Location = new System.Drawing.Point(7, 97);
            this.pnlChat.Name = "pnlChat";
            this.pnlChat.Size = new System.Drawing.Size(292, 309);
            this.pnlChat.TabIndex = 9;
            // 
            // frmChat
            // 
            this.AccessibleRole = System.Windows.Forms.AccessibleRole.TitleBar;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(304, 507);
            this.Controls.Add(this.pnlChat);
            this.Controls.Add(this.txtMessageToSend);
            this.Menu = this.mainMenu1;
            this.Name = "frmChat";
            this.Text = "Conversation window";
            this.Load += new System.EventHandler(this.frmChat_Load);
            this.ResumeLayout(false);

        }
        #endregion

        #region IDocHostUIHandler Members

        void IDocHostUIHandler.FilterDataObject(MsHtmHstInterop.IDataObject pDO, out MsHtmHstInterop.IDataObject ppDORet)
        {
            ppDORet = null;
        }

        void IDocHostUIHandler.GetDropTarget(MsHtmHstInterop.IDropTarget pDropTarget, out MsHtmHstInterop.IDropTarget ppDropTarget)
        {
            ppDropTarget = null;
        }

        void IDocHostUIHandler.GetExternal(out object ppDispatch)
        {
            ppDispatch = null;
        }

        void IDocHostUIHandler.GetHostInfo(ref MsHtmHstInterop._DOCHOSTUIINFO pInfo)
        {
            // OR-ing keeps whatever flags MSHTML already set and adds the no-border and
            // no-scroll-bar flags for both browsers.
            pInfo.dwFlags |= (uint)(_DOCHOSTUIFLAG.DOCHOSTUIFLAG_NO3DBORDER | _DOCHOSTUIFLAG.DOCHOSTUIFLAG_SCROLL_NO);
        }

        void IDocHostUIHandler.GetOptionKeyPath(out string pchKey, uint dw)
        {
            pchKey = null;
        }

        void IDocHostUIHandler.EnableModeless(int fEnable)
        {
           
        }

        void IDocHostUIHandler.HideUI()
        {
            
        }

        void IDocHostUIHandler.OnDocWindowActivate(int fActivate)
        {
            
        }

        void IDocHostUIHandler.OnFrameWindowActivate(int fActivate)
        {
           
        }

        void IDocHostUIHandler.ResizeBorder(ref MsHtmHstInterop.tagRECT prcBorder, MsHtmHstInterop.IOleInPlaceUIWindow pUIWindow, int fRameWindow)
        {
         
        }

        /// <summary>
        /// Returning normally reports S_OK, which tells MSHTML the host has handled the menu, so no
        /// default context menu appears.
        /// </summary>
        void IDocHostUIHandler.ShowContextMenu(uint dwID, ref MsHtmHstInterop.tagPOINT ppt, object pcmdtReserved, object pdispReserved)
        {
        
        }

        void IDocHostUIHandler.ShowUI(uint dwID, MsHtmHstInterop.IOleInPlaceActiveObject pActiveObject, MsHtmHstInterop.IOleCommandTarget pCommandTarget, MsHtmHstInterop.IOleInPlaceFrame pFrame, MsHtmHstInterop.IOleInPlaceUIWindow pDoc)
        {
           
        }

        void IDocHostUIHandler.TranslateAccelerator(ref MsHtmHstInterop.tagMSG lpmsg, ref Guid pguidCmdGroup, uint nCmdID)
        {
            
        }

        void IDocHostUIHandler.TranslateUrl(uint dwTranslate, ref ushort pchURLIn, IntPtr ppchURLOut)
        {
           
        }

        void  IDocHostUIHandler.UpdateUI()
        {

        }
        #endregion
		#region SwitchBoard Events
        /// <summary>
        /// Echoes the current input box text, HTML-encoded, as a sent line in the transcript.
        /// </summary>
        public void FSwitchboard_OnMessageSent(string Message)
        {
            this.NavagateToURL(WebUtility.HtmlEncode(this.txtMessageToSend.Text),true);
        }

        #endregion

        /// <summary>
        /// Applies the chosen font to the input box; cancelling the dialog leaves the font
        /// unchanged.
        /// </summary>
        private void button1_Click(object sender, System.EventArgs e)
        {
            if (this.dlgFont.ShowDialog() == DialogResult.OK)
            {
                this.txtMessageToSend.Font = this.dlgFont.Font;
            }
        }

        private void frmChat_Load(object sender, System.EventArgs e)
        {

        }
        


        /// <summary>
        /// Failure events share the receive handler, so failure text appears in the transcript as a
        /// received line.
        /// </summary>
        public void setSwitchBoard(SwitchBoardConnection Switchboard)
        {
            this.FSwitchboard =Switchboard;
            this.FSwitchboard.OnMessageRecieve +=new SwitchBoardConnection.TriggerOnMessageRecieve(FSwitchboard_OnMessageRecieve);
            this.FSwitchboard.OnMessageSend += new SwitchBoardConnection.TriggerOnMessageSend(FSwitchboard_OnMessageSent);
            this.FSwitchboard.OnMessageFailure +=new SwitchBoardConnection.TriggerOnMessageFailure(FSwitchboard_OnMessageRecieve);
            this.FSwitchboard.OnDisconnect +=new SwitchBoardConnection.TriggerOnDisconnect(FSwitchboard_OnDisconnect);
            this.FSwitchboard.OnLoginCompleated +=new SwitchBoardConnection.TriggerOnLoginCompleated(FSwitchboard_OnLoginCompleated);
            
    
        }

        /// <summary>
        /// The skin page issues commands as "xcm:" links, and the navigation is cancelled so the
        /// skin stays loaded. For example, "xcm:chat" drops its four-character prefix and becomes
        /// "CHAT", which sends and clears the input box. FONT, BOLD, ITALIC and UNDERLINE are
        /// matched but do nothing, other commands are ignored, and URLs without the prefix navigate
        /// normally.
        /// </summary>
        private void FSkinWebBrowser_BeforeNavigate2(object sender, AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2Event e)
        {
            if (e.uRL.ToString().StartsWith("xcm:"))
            {
                e.cancel = true;
                string Command = e.uRL.ToString().Substring(4, e.uRL.ToString().Length - 4).ToUpper();

                switch (Command)
                {
                    case "CHAT":
                        this.FSwitchboard.Chat(this.txtMessageToSend.Text);
                        this.txtMessageToSend.Text = "";
                        break;
                    case "FONT":
                    case "BOLD":
                    case "ITALIC":
                    case "UNDERLINE":
                        break;
                 
                }
            }
        }

        /// <summary>
        /// Switchboard events can arrive off the UI thread, so the message is posted with
        /// BeginInvoke, which returns without waiting. If posting throws, the error text goes to
        /// the console and the message is not shown.
        /// </summary>
        private void FSwitchboard_OnMessageRecieve(string Message)
        {
            try
            {
                this.BeginInvoke(new OnMessageRecieve(this.DoOnMessageRecieve), new object[] { Message });
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message);
            }
            
        }

        private void DoOnMessageRecieve(string Message)
        {
            // Encoding makes markup from the contact display as literal text; for example, "<b>"
            // shows the angle brackets instead of bolding.
            this.NavagateToURL(WebUtility.HtmlEncode(Message),false);
        }
        /// <summary>
        /// Takes an HTML fragment, and Sent chooses the style class: green for sent lines and red
        /// for received ones. Callers must encode any untrusted text first, because the fragment is
        /// inserted as-is.
        /// </summary>
        private void NavagateToURL(string Message,bool Sent)
        {
            // Drops everything before the first blank line when one occurs after index 0. For
            // example, "Header: x\r\n\r\nhi" keeps "\r\n\r\nhi". A separator at index 0, or none
            // at all, leaves the text whole.
            int x = Message.IndexOf("\r\n\r\n");
            if (x > 0)
            {
                Message = Message.Substring(x,Message.Length - x);
            }
            // Text that is empty or only whitespace adds no line and does not redraw.
            if (Message.Trim() !="")
            {
                if (Sent)
                    FChatText += "\t<div class='TimeStampSent' >[ " + DateTime.Now + " ] <font color='black' >" + Message + "</font></div>\r\n";
                else
                    FChatText += "\t<div class='TimeStampRecieved' >[ " + DateTime.Now + " ] <font color='black' >" + Message + "</font></div>\r\n";
        
                    // The whole page is rebuilt on every line. Its onload runs Load, which sets
                    // the TBLChat div's scrollTop to its scrollHeight.
                    string Html = "";

Html +=   "<html>\r\n";
Html +=   "<head>\r\n";
Html +=   "\t<style>\r\n";
Html +=   "\t\tbody{color: Black; font-size: 7pt; font-family: 'Arial Unicode MS'; }\r\n";
Html +=   "\t\t.TimeStampSent{color: Green; font-size: 7pt; font-family: 'Arial Unicode MS'; }\r\n";
Html +=   "\t\t.TimeStampRecieved{color: Red; font-size: 7pt; font-family: 'Arial Unicode MS'; }\r\n";
Html +=   "\t\t.Control{color: Gray; font-size: 7pt; font-family: 'Arial Unicode MS'; }\r\n";
Html +=   "\t</style>\r\n";
Html +=   "\t<Script>\r\n";
Html +=   "\t\tfunction Load(){";
Html +=   "\t\t\tvar objDiv = document.getElementById('TBLChat');";
Html +=   "\t\t\tif(objDiv != null){";
Html +=   "\t\t\t\tobjDiv.scrollTop = objDiv.scrollHeight;";
Html +=   "\t\t\t}";
Html +=   "\t\t}";
Html +=   "\t</Script>\r\n";
Html +=   "</head>\r\n";
Html +=   "<body onload='Load()'>";
Html +=   "\t<div id='TBLChat'>\r\n";
Html +=   "\t\t" + FChatText;
Html +=   "\t</div>";
Html +=   "</body>\r\n";
Html +=   "</html>\r\n";

// Rewrites the already-loaded document in place; close ends the write so the new page finishes
// loading and its onload script runs.
IHTMLDocument2 doc = this.FChatWebBrowser.Document as IHTMLDocument2;
doc.clear();
doc.write(Html);
doc.close();
            }
        }

        /// <summary>
        /// Shows the notice as a gray Control line in the transcript.
        /// </summary>
        private void FSwitchboard_OnDisconnect(SwitchBoardConnection Switchboard)
        {
            this.NavagateToURL("<span class='Control'>Disconnected. please click on the nameof the contact again from the contact list. " +
                "and close this window to continue chatting. </span>",true);
        
        }

        private void FSwitchboard_OnLoginCompleated()
        {
            this.NavagateToURL("<span class='Control'>Conversation Started ..</span>",true);
        
        }

        #region Event Handlers
        private void FChatWebBrowser_BeforeNavigate2(object sender, AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2Event e)
        {
        
        }

        #endregion

        private void txtMessageToSend_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            // Character 13 is the carriage return from Enter. Setting Handled stops the multiline
            // box from inserting a newline after the text is sent and cleared.
            if (e.KeyChar == 13)
            {
                this.FSwitchboard.Chat(this.txtMessageToSend.Text);
                this.txtMessageToSend.Text = "";
                e.Handled = true;
            }
        }

        private void mnuClose_Click(object sender, System.EventArgs e)
        {
            // Closes only this conversation form.
            this.Close();
        }
	}
}
