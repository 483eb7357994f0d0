/*
 * Runs the main window of a chat client: a web browser control fills the form and shows HTML skin
 * pages, with login fields, a status link and a contact tree laid over it. Signing in checks the
 * email and password, builds a new NotificationServerConnection with the proxy form's details,
 * wires its events and starts its connection sequence. Those events are passed to the UI thread
 * with BeginInvoke or Invoke, where handlers swap which controls are visible and which skin page
 * is loaded. FNS, FStatusToChange, FSendInitialStatusCode and fSelectedUser are shared between
 * these handlers. Two timers add a connection warning after 2 s and a 1 s delay before the login
 * view returns after a disconnect.
 */
namespace MsnClient 
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Text.RegularExpressions;
	using System.IO;
	using MsnClient.NotificationServer;
	using MsnClient.SwitchBoardServer;
	using MsnClient.Utils;
	using MsnClient.Controls;

	public class frmContacts : System.Windows.Forms.Form, MsHtmHstInterop.IDocHostUIHandler
	{
		/// <summary>
		/// Skin host: it is created here rather than in InitializeComponent, so Dispose releases it
		/// separately, and this form acts as its IDocHostUIHandler.
		/// </summary>
		private AxSHDocVw.AxWebBrowser FSkinWebBrowser = new AxSHDocVw.AxWebBrowser();
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.ImageList imgItems;
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.TreeView trvContacts;
		private System.Windows.Forms.MenuItem mnuConnect;
		private System.Windows.Forms.MenuItem mnuProxy;
		private System.Windows.Forms.Button btnConnect;
		private System.Windows.Forms.MainMenu mnuMain;
		private System.Windows.Forms.MenuItem mnuFile;
		private System.Windows.Forms.MenuItem mnuLogin;
		private System.Windows.Forms.MenuItem mnuDisconnect;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem mnuProxySetup;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.MenuItem mnuExit;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.TextBox txtLogin;
		private System.Windows.Forms.ContextMenu mnuStatus;
		private System.Windows.Forms.LinkLabel lnkOnlineStatus;
		private System.Windows.Forms.Timer tmrDisconnectTimer;
		private System.Windows.Forms.MenuItem mnuOnline;
		private System.Windows.Forms.MenuItem mnuBusy;
		private System.Windows.Forms.MenuItem mnuHidden;
		private System.Windows.Forms.MenuItem mnuPhone;
		private System.Windows.Forms.MenuItem mnuLunch;
		private System.Windows.Forms.MenuItem mnuAway;
		private System.Windows.Forms.MenuItem mnuIdle;
		private System.Windows.Forms.Timer tmrInitialConnection;

		/// <summary>
		/// Contact whose tree node was last clicked; the owner-drawn chat menu item and its click
		/// handler both read it.
		/// </summary>
		private MsnUser fSelectedUser = new MsnUser();
		/// <summary>
		/// Replaced on every sign-in attempt. The instance created here only ever receives the
		/// unsubscribes and StopConnectionSequence call from the first attempt.
		/// </summary>
		private NotificationServerConnection FNS = new NotificationServerConnection();
		private frmProxyConfiguration FProxyConfiguration = new frmProxyConfiguration();
		/// <summary>
		/// Set on each sign-in so that DoUserLoggedOn sends the chosen status once and then clears
		/// it.
		/// </summary>
		private bool FSendInitialStatusCode = false;
		/// <summary>
		/// The three skin values are relative page paths read from app settings; NavagateTo appends
		/// them to the startup folder.
		/// </summary>
		private string FappSkin_MainWindowBeforeConnectingToMSN;
		private string FappSkin_MainWindowAfterConnectingToMSN;
		private System.Windows.Forms.ContextMenu mnuChatMenu;
		private System.Windows.Forms.MenuItem menuItem2;
		private string FappSkin_MainWindowWhileConnectingToMSN;

		public frmContacts()
		{
			InitializeComponent();
			try
			{
				this.FappSkin_MainWindowBeforeConnectingToMSN = System.Configuration.ConfigurationSettings.AppSettings.Get("MainWindowBeforeConnectingToMSN");
				this.FappSkin_MainWindowAfterConnectingToMSN = System.Configuration.ConfigurationSettings.AppSettings.Get("MainWindowAfterConnectingToMSN");
				this.FappSkin_MainWindowWhileConnectingToMSN = System.Configuration.ConfigurationSettings.AppSettings.Get("MainWindowWhileConnectingToMSN");
			}
			catch ( Exception ex )
			{
				MessageBox.Show( "Missing configuration file, Please re-install Application. Sorry " + ex.Message );
				Application.Exit();
			}

			// Setting Parent appends the browser after the designer controls, so it sits behind
			// them in z-order and the login fields stay visible over the skin.
			this.FSkinWebBrowser.Parent = this;
			this.FSkinWebBrowser.BeginInit();
			this.FSkinWebBrowser.Size = new System.Drawing.Size(this.Width, this.Height);
			this.FSkinWebBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
			this.FSkinWebBrowser.EndInit();
			this.FSkinWebBrowser.RegisterAsBrowser = true;
			this.FSkinWebBrowser.RegisterAsDropTarget = false;
			this.FSkinWebBrowser.Silent = false;
			object None = null;
			// A first navigation to about:blank makes Document available, so it can be cast to
			// ICustomDoc and this form registered as UI handler before the real skin loads.
			this.FSkinWebBrowser.Navigate("about:blank",ref None,ref None,ref None,ref None) ;
			MsHtmHstInterop.ICustomDoc Doc = (MsHtmHstInterop.ICustomDoc)this.FSkinWebBrowser.Document ;
			Doc.SetUIHandler(this);
			// Every navigation, including clicks on skin links, passes through
			// FSkinWebBrowser_BeforeNavigate2.
			this.FSkinWebBrowser.BeforeNavigate2 += new AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2EventHandler(FSkinWebBrowser_BeforeNavigate2);
			this.NavagateTo(this.FappSkin_MainWindowBeforeConnectingToMSN);
		}

		#region "IDocHostUIHandler"

		/// <summary>
		/// Most members below are empty or return null, which leaves the browser's default
		/// behaviour in place.
		/// </summary>
		void MsHtmHstInterop.IDocHostUIHandler.FilterDataObject(MsHtmHstInterop.IDataObject pDO, out MsHtmHstInterop.IDataObject ppDORet)
		{
			ppDORet = null;
		}

		void MsHtmHstInterop.IDocHostUIHandler.GetDropTarget(MsHtmHstInterop.IDropTarget pDropTarget, out MsHtmHstInterop.IDropTarget ppDropTarget)
		{
			ppDropTarget = null;
		}

		void MsHtmHstInterop.IDocHostUIHandler.GetExternal(out object ppDispatch)
		{
			ppDispatch = null;
		}

		void MsHtmHstInterop.IDocHostUIHandler.GetHostInfo(ref MsHtmHstInterop._DOCHOSTUIINFO pInfo)
		{
			// Adds flags to what the browser already set, removing its 3D border and scrollbars so
			// the skin looks like part of the form.
			pInfo.dwFlags |= (uint)(MsHtmHstInterop._DOCHOSTUIFLAG.DOCHOSTUIFLAG_NO3DBORDER | MsHtmHstInterop._DOCHOSTUIFLAG.DOCHOSTUIFLAG_SCROLL_NO);
		}

		void MsHtmHstInterop.IDocHostUIHandler.GetOptionKeyPath(out string pchKey, uint dw)
		{
			pchKey = null;
		}

		void MsHtmHstInterop.IDocHostUIHandler.EnableModeless(int   fEnable)
		{
		}

		void MsHtmHstInterop.IDocHostUIHandler.HideUI()
		{
		}

		void MsHtmHstInterop.IDocHostUIHandler.OnDocWindowActivate(int   fActivate)
		{
		}

		void MsHtmHstInterop.IDocHostUIHandler.OnFrameWindowActivate(int   fActivate)
		{
		}

		void MsHtmHstInterop.IDocHostUIHandler.ResizeBorder(ref MsHtmHstInterop.tagRECT prcBorder,
			MsHtmHstInterop.IOleInPlaceUIWindow pUIWindow,
			int   fRameWindow)
		{
		}

		/// <summary>
		/// Returning normally reports S_OK, which tells the browser the host handled the menu, so
		/// its own context menu is not shown.
		/// </summary>
		void MsHtmHstInterop.IDocHostUIHandler.ShowContextMenu(uint dwID,
			ref MsHtmHstInterop.tagPOINT ppt,
			object pcmdtReserved,
			object pdispReserved)
		{
		
		}

		void MsHtmHstInterop.IDocHostUIHandler.ShowUI(uint dwID,
			MsHtmHstInterop.IOleInPlaceActiveObject pActiveObject,
			MsHtmHstInterop.IOleCommandTarget pCommandTarget,
			MsHtmHstInterop.IOleInPlaceFrame pFrame,
			MsHtmHstInterop.IOleInPlaceUIWindow pDoc)
		{
		}

		void MsHtmHstInterop.IDocHostUIHandler.TranslateAccelerator(ref MsHtmHstInterop.tagMSG lpmsg,
			ref Guid pguidCmdGroup,
			uint   nCmdID)
		{
		}

		void MsHtmHstInterop.IDocHostUIHandler.TranslateUrl(uint  dwTranslate,
			ref ushort  pchURLIn,
			System.IntPtr ppchURLOut)
		{
		}

		void MsHtmHstInterop.IDocHostUIHandler.UpdateUI()
		{
		}

		#endregion
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) components.Dispose();
				// The browser is not in components, so it has to be disposed on its own here.
				this.FSkinWebBrowser.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmContacts));
			this.mnuMain = new System.Windows.Forms.MainMenu();
			this.mnuFile = new System.Windows.Forms.MenuItem();
			this.mnuLogin = new System.Windows.Forms.MenuItem();
			this.mnuDisconnect = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.mnuProxySetup = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.mnuExit = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.trvContacts = new System.Windows.Forms.TreeView();
			this.mnuChatMenu = new System.Windows.Forms.ContextMenu();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.imgItems = new System.Windows.Forms.ImageList(this.components);
			this.mnuConnect = new System.Windows.Forms.MenuItem();
			this.mnuProxy = new System.Windows.Forms.MenuItem();
			this.txtLogin = new System.Windows.Forms.TextBox();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.btnConnect = new System.Windows.Forms.Button();
			this.mnuStatus = new System.Windows.Forms.ContextMenu();
			this.mnuOnline = new System.Windows.Forms.MenuItem();
			this.mnuBusy = new System.Windows.Forms.MenuItem();
			this.mnuHidden = new System.Windows.Forms.MenuItem();
			this.mnuPhone = new System.Windows.Forms.MenuItem();
			this.mnuLunch = new System.Windows.Forms.MenuItem();
			this.mnuAway = new System.Windows.Forms.MenuItem();
			this.mnuIdle = new System.Windows.Forms.MenuItem();
			this.lnkOnlineStatus = new System.Windows.Forms.LinkLabel();
			this.tmrDisconnectTimer = new System.Windows.Forms.Timer(this.components);
			this.tmrInitialConnection = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// mnuMain
			// 
			this.mnuMain.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.mnuFile});
			// 
			// mnuFile
			// 
			this.mnuFile.Index = 0;
			this.mnuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.mnuLogin,
																					this.mnuDisconnect,
																					this.menuItem4,
																					this.mnuProxySetup,
																					this.menuItem6,
																					this.mnuExit});
			this.mnuFile.Text = "&File";
			// 
			// mnuLogin
			// 
			this.mnuLogin.Index = 0;
			this.mnuLogin.Text = "&Sign In";
			this.mnuLogin.Click += new System.EventHandler(this.mnuConnect_Click);
			// 
			// mnuDisconnect
			// 
			this.mnuDisconnect.Index = 1;
			this.mnuDisconnect.Text = "&Disconnect";
			this.mnuDisconnect.Click += new System.EventHandler(this.mnuDisconnect_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 2;
			this.menuItem4.Text = "-";
			// 
			// mnuProxySetup
			// 
			this.mnuProxySetup.Index = 3;
			this.mnuProxySetup.Text = "&Proxy Setup";
			this.mnuProxySetup.Click += new System.EventHandler(this.mnuProxy_Click);
			// 
			// menuItem6
			// 
			this.menuItem6.Index = 4;
			this.menuItem6.Text = "-";
			// 
			// mnuExit
			// 
			this.mnuExit.Index = 5;
			this.mnuExit.Text = "E&xit";
			this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Index = -1;
			this.menuItem1.Text = "";
			// 
			// trvContacts
			// 
			this.trvContacts.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.trvContacts.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.trvContacts.ContextMenu = this.mnuChatMenu;
			this.trvContacts.Font = new System.Drawing.Font("Arial Unicode MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.trvContacts.ForeColor = System.Drawing.Color.DarkBlue;
			this.trvContacts.ImageList = this.imgItems;
			this.trvContacts.Location = new System.Drawing.Point(8, 114);
			this.trvContacts.Name = "trvContacts";
			this.trvContacts.ShowLines = false;
			this.trvContacts.ShowPlusMinus = false;
			this.trvContacts.ShowRootLines = false;
			this.trvContacts.Size = new System.Drawing.Size(272, 444);
			this.trvContacts.TabIndex = 5;
			this.trvContacts.Visible = false;
			this.trvContacts.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.trvContacts_BeforeSelect);
			// 
			// mnuChatMenu
			// 
			this.mnuChatMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.menuItem2});
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 0;
			this.menuItem2.Text = "hello";
			// 
			// imgItems
			// 
			this.imgItems.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
			this.imgItems.ImageSize = new System.Drawing.Size(17, 17);
			this.imgItems.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgItems.ImageStream")));
			this.imgItems.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// mnuConnect
			// 
			this.mnuConnect.Index = -1;
			this.mnuConnect.Text = "";
			// 
			// mnuProxy
			// 
			this.mnuProxy.Index = -1;
			this.mnuProxy.Text = "";
			// 
			// txtLogin
			// 
			this.txtLogin.BackColor = System.Drawing.Color.AliceBlue;
			this.txtLogin.Location = new System.Drawing.Point(140, 174);
			this.txtLogin.Name = "txtLogin";
			this.txtLogin.Size = new System.Drawing.Size(130, 20);
			this.txtLogin.TabIndex = 3;
			this.txtLogin.Text = "";
			// 
			// txtPassword
			// 
			this.txtPassword.BackColor = System.Drawing.Color.AliceBlue;
			this.txtPassword.Location = new System.Drawing.Point(140, 201);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(130, 20);
			this.txtPassword.TabIndex = 4;
			this.txtPassword.Text = "";
			// 
			// btnConnect
			// 
			this.btnConnect.BackColor = System.Drawing.Color.AliceBlue;
			this.btnConnect.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnConnect.BackgroundImage")));
			this.btnConnect.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnConnect.Font = new System.Drawing.Font("Arial Unicode MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.btnConnect.Location = new System.Drawing.Point(140, 231);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.Size = new System.Drawing.Size(78, 21);
			this.btnConnect.TabIndex = 0;
			this.btnConnect.Text = "&Connect";
			this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
			// 
			// mnuStatus
			// 
			this.mnuStatus.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.mnuOnline,
																					  this.mnuBusy,
																					  this.mnuHidden,
																					  this.mnuPhone,
																					  this.mnuLunch,
																					  this.mnuAway,
																					  this.mnuIdle});
			this.mnuStatus.Popup += new System.EventHandler(this.mnuStatus_Popup);
			// 
			// mnuOnline
			// 
			this.mnuOnline.Index = 0;
			this.mnuOnline.Text = "Online";
			this.mnuOnline.Click += new System.EventHandler(this.mnuOnline_Click);
			// 
			// mnuBusy
			// 
			this.mnuBusy.Index = 1;
			this.mnuBusy.Text = "Busy";
			this.mnuBusy.Click += new System.EventHandler(this.mnuBusy_Click);
			// 
			// mnuHidden
			// 
			this.mnuHidden.Index = 2;
			this.mnuHidden.Text = "Hidden";
			this.mnuHidden.Click += new System.EventHandler(this.mnuHidden_Click);
			// 
			// mnuPhone
			// 
			this.mnuPhone.Index = 3;
			this.mnuPhone.Text = "On the phone";
			this.mnuPhone.Click += new System.EventHandler(this.mnuPhone_Click);
			// 
			// mnuLunch
			// 
			this.mnuLunch.Index = 4;
			this.mnuLunch.Text = "Out for lunch";
			this.mnuLunch.Click += new System.EventHandler(this.mnuLunch_Click);
			// 
			// mnuAway
			// 
			this.mnuAway.Index = 5;
			this.mnuAway.Text = "Away";
			this.mnuAway.Click += new System.EventHandler(this.mnuAway_Click);
			// 
			// mnuIdle
			// 
			this.mnuIdle.Index = 6;
			this.mnuIdle.Text = "Idle";
			this.mnuIdle.Click += new System.EventHandler(this.mnuIdle_Click);
			// 
			// lnkOnlineStatus
			// 
			this.lnkOnlineStatus.AutoSize = true;
			this.lnkOnlineStatus.BackColor = System.Drawing.Color.White;
			this.lnkOnlineStatus.Font = new System.Drawing.Font("Arial Unicode MS", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lnkOnlineStatus.Location = new System.Drawing.Point(206, 77);
			this.lnkOnlineStatus.Name = "lnkOnlineStatus";
			this.lnkOnlineStatus.Size = new System.Drawing.Size(40, 20);
			this.lnkOnlineStatus.TabIndex = 7;
			this.lnkOnlineStatus.TabStop = true;
			this.lnkOnlineStatus.Tag = "NLN";
			this.lnkOnlineStatus.Text = "Online";
			this.lnkOnlineStatus.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkOnlineStatus_LinkClicked);
			// 
			// tmrDisconnectTimer
			// 
			this.tmrDisconnectTimer.Interval = 1000;
			this.tmrDisconnectTimer.Tick += new System.EventHandler(this.tmrDisconnectTimer_Tick);
			// 
			// tmrInitialConnection
			// 
			this.tmrInitialConnection.Interval = 2000;
			this.tmrInitialConnection.Tick += new System.EventHandler(this.tmrInitialConnection_Tick);
			// 
			// frmContacts
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(285, 561);
			this.Controls.Add(this.lnkOnlineStatus);
			this.Controls.Add(this.txtLogin);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.btnConnect);
			this.Controls.Add(this.trvContacts);
			this.Menu = this.mnuMain;
			this.Name = "frmContacts";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Load += new System.EventHandler(this.frmContacts_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Last URL seen by BeforeNavigate2, in upper case; it is updated after every event,
		/// cancelled ones included.
		/// </summary>
		private string FoldURL = "";
		private void FSkinWebBrowser_BeforeNavigate2(object sender, AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2Event e)
		{
			// A navigation equal to the previous one, ignoring case, is cancelled. For example,
			// clicking "xcm:bsy" and then "xcm:BSY" stops the second click here, before it can
			// act.
			if (e.uRL.ToString().ToUpper()==FoldURL.ToUpper())
			{
				e.cancel = true;
			} 
			else if (e.uRL.ToString().StartsWith("xcm:"))
			{
				e.cancel = true;
				// Strips the four-character "xcm:" prefix and upper-cases the rest, so "xcm:awy"
				// becomes "AWY".
				string ButtonClicked = (e.uRL.ToString().Substring(4, e.uRL.ToString().Length-4)).ToUpper();
				// These status codes go straight to the connection; the status menu sets seven of
				// them, and BRB can come only from a skin link.
				if (ButtonClicked == "NLN" || ButtonClicked == "BSY" || ButtonClicked == "AWY" || ButtonClicked == "IDL" || ButtonClicked == "PHN" || ButtonClicked == "BRB" || ButtonClicked == "HDN" || ButtonClicked == "LUN")
				{
					this.FNS.ChangeOnlineState (ButtonClicked);
				} 
				else
				{
					// Any other xcm: action opens a separate visible browser window at a fixed web
					// address.
					SHDocVw.InternetExplorer CommonDocument = new SHDocVw.InternetExplorer();
					object noArg = null;
					CommonDocument.Visible = true;
					CommonDocument.Navigate("www.hotmail.com",ref noArg,ref noArg,ref noArg,ref noArg );
				}
			}
			FoldURL = e.uRL.ToString().ToUpper();
		}
		
		/// <summary>
		/// Removes every child node whose contact has the same EmailAddress_N, so re-adding a
		/// contact after a state change moves it instead of duplicating it.
		/// </summary>
		private void RemovePreviousNodes(MsnUser user)
		{
			for (int rootCounter = 0; rootCounter < trvContacts.Nodes.Count; rootCounter++)
			{
				if (trvContacts.Nodes[0].Parent == null)
				{
					for (int childCounter=0; childCounter < trvContacts.Nodes[rootCounter].Nodes.Count; childCounter++)
					{
						if (((MsnTreeNode)trvContacts.Nodes[rootCounter].Nodes[childCounter]).User.EmailAddress_N == user.EmailAddress_N)
						{
							trvContacts.Nodes[rootCounter].Nodes.RemoveAt(childCounter);
						}
					}
				}
			}
		}
		/// <summary>
		/// Returns an index into imgItems: a picture named after the contact's email first,
		/// otherwise one named after OnlineState, otherwise -1. Every hit adds a new image, so the
		/// list grows with each update. The Bitmap copy lets the using block release the file.
		/// </summary>
		private int LoadImagesFromDisk(MsnUser user)
		{
			int ImageKey = -1;
			if (System.IO.File.Exists("../../Resources/" + user.EmailAddress_N + ".png"))
			{
				using (System.Drawing.Image img = System.Drawing.Image.FromFile("../../Resources/" + user.EmailAddress_N + ".png"))
					ImageKey = this.imgItems.Images.Add(new Bitmap(img), Color.White);
			}
			else if (System.IO.File.Exists("../../Resources/" + user.OnlineState + ".png"))
			{
				using (System.Drawing.Image img = System.Drawing.Image.FromFile("../../Resources/" + user.OnlineState + ".png"))
					ImageKey = this.imgItems.Images.Add(new Bitmap(img), System.Drawing.Color.Transparent);
			}
			return ImageKey;
		}
		/// <summary>
		/// Groups are root nodes whose Tag equals getOnlineState(); a missing group is created in
		/// light gray and appended after the existing ones.
		/// </summary>
		private TreeNode GetParentNode(MsnUser user)
		{
			TreeNode parentNode=null;
			for (int rootCounter = 0; rootCounter < trvContacts.Nodes.Count; rootCounter++)
			{
				if (trvContacts.Nodes[rootCounter].Parent == null && (string) trvContacts.Nodes[rootCounter].Tag == user.getOnlineState())
				{
					parentNode = trvContacts.Nodes[rootCounter];
				}
			}
			if (parentNode == null)
			{
				parentNode = new TreeNode(user.getOnlineState());
				parentNode.Tag = user.getOnlineState();
				parentNode.ForeColor = Color.LightGray;
				this.trvContacts.Nodes.Add(parentNode);
			}
			return parentNode;
		}
		/// <summary>
		/// Rebuilds one contact's node: it removes the old entry, loads an image, places the node
		/// under its state group, then tidies and relabels every group.
		/// </summary>
		public void AddUser(MsnUser user)
		{
			RemovePreviousNodes(user);
			int ImageKey = LoadImagesFromDisk(user);
			MsnTreeNode msnContact = new MsnTreeNode(user, ImageKey);
			TreeNode parentNode = GetParentNode(user);
			// True when the group had no children before this add, meaning it was just created.
			bool bNewGroup = parentNode.Nodes.Count <= 0;
			parentNode.Nodes.Add(msnContact);
			// Drops groups left empty, such as the one a contact just moved out of, and relabels
			// the rest from their Tag. For example, "BSY [ 1 contact ]" becomes "BSY [ 2 contacts
			// ]". The decrement keeps the index on the node that shifted into the removed slot.
			for (int rootCounter = 0; rootCounter < trvContacts.Nodes.Count; rootCounter++)
			{
				if (trvContacts.Nodes[rootCounter].Parent == null)
				{
					if (trvContacts.Nodes[rootCounter].Nodes.Count == 0)
					{
						trvContacts.Nodes.RemoveAt(rootCounter);
						rootCounter--;
					}
					else 
					{
						if (trvContacts.Nodes[rootCounter].Nodes.Count == 1)
						{
							trvContacts.Nodes[rootCounter].Text = trvContacts.Nodes[rootCounter].Tag + " [ " + trvContacts.Nodes[rootCounter].Nodes.Count + " contact ]";
						}
						else 
						{
							trvContacts.Nodes[rootCounter].Text = trvContacts.Nodes[rootCounter].Tag + " [ " + trvContacts.Nodes[rootCounter].Nodes.Count + " contacts ]";
						}
					}
				}
			}
			// Only a new group gets expanded or collapsed, so existing groups keep the user's
			// choice. Groups for FLN start collapsed.
			if (bNewGroup)
			{
				if (user.OnlineState == "FLN")
				{
					parentNode.Collapse();
				} else {
					parentNode.Expand();
				}
			}
		}

		/// <summary>
		/// Selection is always cancelled, so nodes never stay selected. Clicking a contact instead
		/// rebuilds the context menu with one owner-drawn item and pops it up beside the node.
		/// Clicking a group node only empties the menu.
		/// </summary>
		private void trvContacts_BeforeSelect(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{
			this.mnuChatMenu.MenuItems.Clear();
			if (e.Node is MsnTreeNode)
			{
				fSelectedUser = ((MsnTreeNode)e.Node).User;
				MenuItem mnuItem = new System.Windows.Forms.MenuItem("Start a covnversation");
				mnuItem.OwnerDraw = true;
				mnuItem.DrawItem += new DrawItemEventHandler(this.mnuChatWithUsr_DrawItem);
				mnuItem.MeasureItem += new MeasureItemEventHandler(this.mnuChatWithUsr_MeasureItem);
				mnuItem.Click += new EventHandler(this.mnuChatWithUsr_Click);
				this.mnuChatMenu.MenuItems.Add(mnuItem);
				// The menu opens at the node's top-left corner, shifted 4 px to the right.
				Point menuPoint = e.Node.Bounds.Location;
				menuPoint.X += 4;
				mnuChatMenu.Show(this.trvContacts, menuPoint);
			}
			e.Cancel = true;
		}

		/// <summary>
		/// Paints a contact card: a 36×36 picture found the same way as in LoadImagesFromDisk,
		/// three hint lines at y 4, 18 and 32, and name, email and status rows at y 46, 60 and 74.
		/// </summary>
		private void mnuChatWithUsr_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
		{
			MsnUser user = fSelectedUser;
			e.Graphics.Clear(Color.GhostWhite);
			Font font = new Font("Arial unicode ms", 8);

			if (System.IO.File.Exists("../../Resources/" + user.EmailAddress_N + ".png"))
			{
				using (System.Drawing.Image img = System.Drawing.Image.FromFile("../../Resources/" + user.EmailAddress_N + ".png"))
					e.Graphics.DrawImage(img, new Rectangle(2, 2, 36, 36));
			}
			else if (System.IO.File.Exists("../../Resources/" + user.OnlineState + ".png"))
			{
				using (System.Drawing.Image img = System.Drawing.Image.FromFile("../../Resources/" + user.OnlineState + ".png"))
					e.Graphics.DrawImage(img, new Rectangle(2, 2, 36, 36));
			}
			e.Graphics.DrawString("Name   ", font, Brushes.Green, new Rectangle(4, 46, 40, 15));
			e.Graphics.DrawString("Email  ", font, Brushes.Red, new Rectangle(4, 60, 40, 15));
			e.Graphics.DrawString("Status ", font, Brushes.Blue, new Rectangle(4, 74, 40, 15));

			e.Graphics.DrawString("Click inside the window to chat", font, Brushes.Gray, new Rectangle(40, 4, 200, 40));
			e.Graphics.DrawString("Click outside this window to close", font, Brushes.Gray, new Rectangle(40, 18, 200, 40));
			e.Graphics.DrawString("Contact details", font, Brushes.Black, new Rectangle(40, 32, 200, 40));

			e.Graphics.DrawString(": " + user.DisplayName_F, font, Brushes.Green, new Rectangle(38, 46, 175, 15));
			e.Graphics.DrawString(": " + user.EmailAddress_N, font, Brushes.Red, new Rectangle(38, 60, 175, 15));
			e.Graphics.DrawString(": " + user.getOnlineState(), font, Brushes.Blue, new Rectangle(38, 74, 175, 15));
			font.Dispose();

		}

		private void mnuChatWithUsr_MeasureItem(object sender, System.Windows.Forms.MeasureItemEventArgs e)
		{
			// A height of 94 fits the last row, which ends at 74 + 15 = 89, plus a small margin.
			e.ItemHeight = 94;
			e.ItemWidth = 200;
		}

		private void mnuChatWithUsr_Click(object sender, EventArgs e)
		{

			// Uses the contact stored by the last BeforeSelect.
			FNS.ChatWith(fSelectedUser.EmailAddress_N);
		}

		/// <summary>
		/// Shared by the Sign In menu item and the Connect button.
		/// </summary>
		private void mnuConnect_Click(object sender, System.EventArgs e)
		{
			if (Regex.IsMatch(this.txtLogin.Text, @"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$", RegexOptions.Singleline) && this.txtPassword.Text.Trim() != "")
			{
				FSendInitialStatusCode = true;
				ProxyConnection urlProxy = this.FProxyConfiguration.getProxyDetails();
				// Unhooks the old connection before stopping it, so none of its later events reach
				// this form.
				FNS.OnDataRecieve -=new NotificationServerConnection.TriggerOnIncomming(ns_OnDataRecieve);
				FNS.OnDataSent -=new NotificationServerConnection.TriggerOnOutgoing(ns_OnDataSent);
				FNS.OnDisconnected -=new NotificationServerConnection.TriggerOnDisconnecting(ns_OnDisconnected);
				FNS.OnOnlineState -=new NotificationServerConnection.TriggerOnContactOnlineState(ns_OnUserStateChange);
				FNS.OnConnected -=new NotificationServerConnection.TriggerConnected(FNS_OnConnected);
				FNS.OnLoginCompleated -=new NotificationServerConnection.TriggerOnLoggedIn(FNS_OnLoginCompleated);
				FNS.OnSwitchboardIssues-=new NotificationServerConnection.TriggerOnSwitchboardIssues(FNS_OnSwitchboardIssues);
				FNS.StopConnectionSequence();
				// Starts the 2000 ms warning timer; only DoConnectedUser, reached through
				// OnConnected, turns it off before it fires.
				this.tmrInitialConnection.Enabled = true;
				
				FNS = new NotificationServerConnection(urlProxy);
				FNS.OnDataRecieve +=new NotificationServerConnection.TriggerOnIncomming(ns_OnDataRecieve);
				FNS.OnDataSent +=new NotificationServerConnection.TriggerOnOutgoing(ns_OnDataSent);
				FNS.OnDisconnected +=new NotificationServerConnection.TriggerOnDisconnecting(ns_OnDisconnected);
				FNS.OnOnlineState +=new NotificationServerConnection.TriggerOnContactOnlineState(ns_OnUserStateChange);
				FNS.OnConnected +=new NotificationServerConnection.TriggerConnected(FNS_OnConnected);
				FNS.OnLoginCompleated +=new NotificationServerConnection.TriggerOnLoggedIn(FNS_OnLoginCompleated);
				FNS.OnSwitchboardIssues+=new NotificationServerConnection.TriggerOnSwitchboardIssues(FNS_OnSwitchboardIssues);
				// The events are wired before the sequence starts, so early events are not missed.
				FNS.StartConnectionSequence(this.txtLogin.Text, this.txtPassword.Text);
			}
			else
			{
				MessageBox.Show("Please check your Email address and password", "Enter Email address and password", MessageBoxButtons.OK, MessageBoxIcon.Information);			
			}
		}

		/// <summary>
		/// Logs incoming traffic to the console with a "&gt;" prefix; outgoing traffic gets "&lt;".
		/// </summary>
		private void ns_OnDataRecieve(string DataRecieved)
		{
			Console.Out.WriteLine("> " + DataRecieved);
		}

		private void ns_OnDataSent(string DataSent)
		{
			Console.WriteLine("< " + DataSent);
		}

		private void ns_OnDisconnected()
		{
			DoDisconnect();
		}

		delegate void UpdateTreeDelegate(MsnUser userToUpdate);
		/// <summary>
		/// Runs on the UI thread, queued by ns_OnUserStateChange.
		/// </summary>
		private void ns_OnAddToUserListTree(MsnUser UserToChange)
		{
			AddUser(UserToChange);
		}
		private void ns_OnUserStateChange(MsnUser UserToChange)
		{
			try
			{
				// BeginInvoke returns without waiting; a failure to queue, for example when the
				// window handle is gone, is only logged.
				this.BeginInvoke(new UpdateTreeDelegate(ns_OnAddToUserListTree), new Object[] { UserToChange });
			}
			catch(Exception ex) 
			{
				Console.Out.WriteLine (ex.Message);
			}
		}

		private void mnuProxy_Click(object sender, System.EventArgs e)
		{
			this.FProxyConfiguration.Show();
		}

		private void mnuExit_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		/// <summary>
		/// Unhooks first so that stopping raises no ns_OnDisconnected, then calls the tick handler
		/// directly to restore the login view at once instead of after 1 s.
		/// </summary>
		private void mnuDisconnect_Click(object sender, System.EventArgs e)
		{
			FNS.OnDataRecieve -=new NotificationServerConnection.TriggerOnIncomming(ns_OnDataRecieve);
			FNS.OnDataSent -=new NotificationServerConnection.TriggerOnOutgoing(ns_OnDataSent);
			FNS.OnDisconnected -=new NotificationServerConnection.TriggerOnDisconnecting(ns_OnDisconnected);
			FNS.OnOnlineState -=new NotificationServerConnection.TriggerOnContactOnlineState(ns_OnUserStateChange);
			FNS.OnConnected -=new NotificationServerConnection.TriggerConnected(FNS_OnConnected);
			FNS.OnLoginCompleated -=new NotificationServerConnection.TriggerOnLoggedIn(FNS_OnLoginCompleated);
			FNS.OnSwitchboardIssues-=new NotificationServerConnection.TriggerOnSwitchboardIssues(FNS_OnSwitchboardIssues);
			FNS.StopConnectionSequence();
			this.tmrInitialConnection.Enabled = false;
			tmrDisconnectTimer_Tick(null, null);
		}

		private void frmContacts_Load(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// No separator is added, so each configured path must start with one, for example
		/// "\skin\main.htm" giving "&lt;startup&gt;\skin\main.htm". LocalPath turns the Uri back
		/// into a file path for Navigate.
		/// </summary>
		private void NavagateTo(string URL)
		{
			object dummyObject = null;
			string StartupURL = Application.StartupPath.Trim();
			Uri pageToLoad = new Uri( StartupURL + URL, true);
			this.FSkinWebBrowser.Navigate(pageToLoad.LocalPath, ref dummyObject, ref dummyObject, ref dummyObject, ref dummyObject);			
		}

		private void btnConnect_Click(object sender, System.EventArgs e)
		{
			this.mnuConnect_Click(null, null);
		}

		delegate void ConnectUser();
		private void FNS_OnConnected()
		{
			try
			{
				// Does not wait; DoConnectedUser runs later on the UI thread.
				this.BeginInvoke(new ConnectUser(DoConnectedUser));
			}
			catch(Exception ex)
			{
				Console.Out.WriteLine (ex.Message);
			}
		}

		/// <summary>
		/// Runs on the UI thread once login completes. It shows the tree, hides the login controls
		/// and passes "email,name [state]" to the after-connect skin in a Details query.
		/// </summary>
		private void DoUserLoggedOn(MsnUser user)
		{
			this.trvContacts.Visible = true;
			this.txtLogin.Visible = false;
			this.txtPassword.Visible = false;
			this.lnkOnlineStatus.Visible = false;
			this.btnConnect.Visible = false;
			this.NavagateTo(this.FappSkin_MainWindowAfterConnectingToMSN + "?Details=" + user.EmailAddress_N + "," + user.DisplayName_F + " [" + user.getOnlineState() + "]");
			if (FSendInitialStatusCode)
			{
				FSendInitialStatusCode = false;
				FNS.ChangeOnlineState(FStatusToChange);
			}
		}

		delegate void UserLoggedOn(MsnUser user);
		private void onUserLoggedOn(MsnUser user)
		{
			try
			{
				this.BeginInvoke(new UserLoggedOn(DoUserLoggedOn), new Object[] { user });
			}
			catch (Exception ex)
			{
				Console.Out.WriteLine (ex.Message);
			}
		}
		private void FNS_OnLoginCompleated(MsnUser UserDetails)
		{
			onUserLoggedOn(UserDetails);
		}

		/// <summary>
		/// Stops both timers, which cancels the connection warning and any pending switch back to
		/// the login view. It then clears the previous session's tree and shows the connecting skin
		/// until login completes.
		/// </summary>
		private void DoConnectedUser()
		{
			tmrDisconnectTimer.Enabled = false;
			tmrInitialConnection.Enabled = false;
			Console.Out.WriteLine("disconnection rejected");
			trvContacts.Nodes.Clear();
			trvContacts.Visible = false;
			txtLogin.Visible = false;
			txtPassword.Visible = false;
			lnkOnlineStatus.Visible = false;
			btnConnect.Visible = false;
			NavagateTo(FappSkin_MainWindowWhileConnectingToMSN);
		}

		/// <summary>
		/// Restoring the login view waits 1000 ms; if a connection arrives in that time,
		/// DoConnectedUser disables the timer and the restore never happens.
		/// </summary>
		private void onDisconnectUser()
		{
			tmrDisconnectTimer.Enabled = true;
			Console.Out.WriteLine("disconnection accepted");
		}

		delegate void DisconnectUser();
		private void DoDisconnect()
		{
			try
			{
				this.BeginInvoke(new DisconnectUser(onDisconnectUser));
			}
			catch (Exception ex)
			{
				Console.Out.WriteLine (ex.Message);
			}
		}

		/// <summary>
		/// Shared by the timer and mnuDisconnect_Click. It shows the login controls and the
		/// before-connect skin again. The tree's nodes stay until DoConnectedUser clears them.
		/// </summary>
		private void tmrDisconnectTimer_Tick(object sender, System.EventArgs e)
		{
			tmrDisconnectTimer.Enabled = false;
			trvContacts.Visible = false;
			txtLogin.Visible = true;
			txtPassword.Visible = true;
			lnkOnlineStatus.Visible = true;
			btnConnect.Visible = true;
			NavagateTo(FappSkin_MainWindowBeforeConnectingToMSN);
		}
 
		/// <summary>
		/// The ActiveX browser control needs a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new frmContacts());
		}

		private void lnkOnlineStatus_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Opens the status menu at the link's top-left corner.
			mnuStatus.Show(this.lnkOnlineStatus, new Point(0,0));
		}

		private void mnuStatus_Popup(object sender, System.EventArgs e)
		{

		}
		/// <summary>
		/// Chosen status code. Its default, NLN, matches the link's designer Tag. Menu clicks only
		/// record it; DoUserLoggedOn sends it after login.
		/// </summary>
		private string FStatusToChange = "NLN";
		private void mnuOnline_Click(object sender, System.EventArgs e)
		{
			FStatusToChange = "NLN";
			// The link shows the clicked item's text, for example "Out for lunch" for LUN.
			this.lnkOnlineStatus.Text = ((sender as MenuItem).Text);
		}

		private void mnuBusy_Click(object sender, System.EventArgs e)
		{
			FStatusToChange = "BSY";
			this.lnkOnlineStatus.Text = ((sender as MenuItem).Text);
		}

		private void mnuHidden_Click(object sender, System.EventArgs e)
		{
			FStatusToChange = "HDN";
			this.lnkOnlineStatus.Text = ((sender as MenuItem).Text);
		}

		private void mnuPhone_Click(object sender, System.EventArgs e)
		{
			FStatusToChange = "PHN";
			this.lnkOnlineStatus.Text = ((sender as MenuItem).Text);
		}

		private void mnuLunch_Click(object sender, System.EventArgs e)
		{
			FStatusToChange = "LUN";
			this.lnkOnlineStatus.Text = ((sender as MenuItem).Text);
		}

		private void mnuAway_Click(object sender, System.EventArgs e)
		{
			FStatusToChange = "AWY";
			this.lnkOnlineStatus.Text = ((sender as MenuItem).Text);
		}

		private void mnuIdle_Click(object sender, System.EventArgs e)
		{
			FStatusToChange = "IDL";
			this.lnkOnlineStatus.Text = ((sender as MenuItem).Text);
		}

		private void tmrInitialConnection_Tick(object sender, System.EventArgs e)
		{
			// Disabling first keeps this a one-time warning.
			this.tmrInitialConnection.Enabled = false;
			MessageBox.Show("Please check if you are connected to internet \nand your proxy details (if applicable)", "Unable to communicate with MSN network", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		delegate void SwitchboardIssues(SwitchBoardConnection Switchboard);
		private void FNS_OnSwitchboardIssues(SwitchBoardConnection Switchboard)
		{
			try
			{
				// Invoke blocks the calling thread until the chat window has been created and
				// shown.
				this.Invoke(new SwitchboardIssues(DoSwitchboardIssues), new Object[] { Switchboard });
			}
			catch(Exception ex)
			{
				Console.Out.WriteLine (ex.Message);
			}
		}

		/// <summary>
		/// Opens a separate chat window for each switchboard it receives.
		/// </summary>
		private void DoSwitchboardIssues(SwitchBoardConnection Switchboard)
		{
			MsnClient.frmChat chat = new MsnClient.frmChat();
			chat.setSwitchBoard(Switchboard);
			chat.Show();
		}
	}
}
