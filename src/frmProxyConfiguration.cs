/*
 * Shows a fixed dialog where the user sets an HTTP proxy and a SOCKS 4 or SOCKS 5 proxy with
 * optional credentials. It also shows an HTML skin in an embedded web browser and acts as that
 * browser's UI handler. The settings are saved with SoapFormatter to ProxySetup.xml, with the
 * password protected for the current Windows user. The constructor builds the controls and loads
 * the skin and the saved settings. Ok saves and hides the dialog, and Cancel reloads the saved
 * file and hides it. getProxyDetails later turns the current control values into a
 * ProxyConnection.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using MsnClient.Utils;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MsnClient
{
    /// <summary>
    /// The host UI handler interface is implemented explicitly, so its members stay off the form's
    /// public surface. The constructor registers the form as the handler for the browser's
    /// document.
    /// </summary>
    public class frmProxyConfiguration : System.Windows.Forms.Form , MsHtmHstInterop.IDocHostUIHandler
	{
        /// <summary>
        /// Holds a copy of the dialog's control values for serialization. SoapFormatter writes
        /// every field by name, so renaming or retyping a field stops existing files from loading.
        /// </summary>
        [Serializable()]
        private class ProxyData  
        { 
            protected string FsSocksProxyServer;
            protected string FsSocksProxyPort;
            protected string FsSocketProxyUserName;
            protected string FsSocketProxyPassword;
            protected string FsHTTPProxyServer;
            protected string FsHTTPProxyPort;
            protected bool   FbAuthenticationRequired;
            /// <summary>
            /// Combo box indices, which are -1 when nothing was selected.
            /// </summary>
            protected int    FiSocketProxySelection;
            protected int    FiSocketHttpSelection;

            /// <summary>
            /// Shares its parameter order with recoverData. All the text boxes have the same type,
            /// so the compiler will not catch two swapped arguments.
            /// </summary>
            public ProxyData(TextBox txtSocksProxy , TextBox txtSocksPort , TextBox txtUser , TextBox txtPassword , TextBox txtHttpPort , TextBox txtHttpProxy, CheckBox chkAuth , ComboBox cmbTcpSetup , ComboBox cmbHTTPSetup)
            { 
                FsSocksProxyServer = txtSocksProxy.Text;
                FsSocksProxyPort = txtSocksPort.Text;
                FsSocketProxyUserName = txtUser.Text;
                // The text is encoded as UTF-8, protected with DPAPI for the current user and
                // stored as Base64, so only the same Windows account can read it back.
                FsSocketProxyPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(txtPassword.Text), null, DataProtectionScope.CurrentUser));
                FsHTTPProxyServer= txtHttpProxy.Text;
                FsHTTPProxyPort = txtHttpPort.Text;
                FbAuthenticationRequired = chkAuth.Checked;
                FiSocketProxySelection = cmbTcpSetup.SelectedIndex;
                FiSocketHttpSelection = cmbHTTPSetup.SelectedIndex;
            }
            /// <summary>
            /// Setting Checked and SelectedIndex here raises the form's change handlers, so the
            /// enabled state of the fields follows the loaded values.
            /// </summary>
            public void recoverData(TextBox txtSocksProxy , TextBox txtSocksPort , TextBox txtUser , TextBox txtPassword , TextBox txtHttpPort , TextBox txtHttpProxy, CheckBox chkAuth ,ComboBox cmbTcpSetup , ComboBox cmbHTTPSetup)
            { 
                txtSocksProxy.Text = FsSocksProxyServer ;
                txtSocksPort.Text =FsSocksProxyPort;
                txtUser.Text =  FsSocketProxyUserName ;
                // Unprotect throws if the file was written by another Windows account. The three
                // boxes above are then already filled, and the ones below keep their old values.
                txtPassword.Text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(FsSocketProxyPassword), null, DataProtectionScope.CurrentUser));
                txtHttpPort.Text =FsHTTPProxyPort ;
                txtHttpProxy.Text=FsHTTPProxyServer;
                chkAuth.Checked =  FbAuthenticationRequired;
                // The saved index must lie between -1 and the item count minus one. A value of 3
                // in the file would make this setter throw.
                cmbTcpSetup.SelectedIndex = FiSocketProxySelection;
                cmbHTTPSetup.SelectedIndex = FiSocketHttpSelection;
            }
        };

        /// <summary>
        /// Limits deserialization to ProxyData and the primitive and string types its fields need.
        /// </summary>
        private sealed class ProxyDataBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // For this nested class the name is MsnClient.frmProxyConfiguration+ProxyData, so
                // moving or renaming the class breaks old files.
                if (typeName == typeof(ProxyData).FullName)
                    return typeof(ProxyData);
                Type t = Type.GetType(typeName + ", " + assemblyName, false);
                if (t != null && (t.IsPrimitive || t == typeof(string)))
                    return t;
                // This exception reaches the catch in LoadFromXml, which leaves the controls
                // unchanged.
                throw new SerializationException("Unexpected type in proxy setup file: " + typeName);
            }
        }

        /// <summary>
        /// This is a relative path, so it resolves against the process's current directory and not
        /// against the application folder.
        /// </summary>
        private const string PROXY_SETUP_FILENAME="ProxySetup.xml"; 
        private System.Windows.Forms.TextBox txtHTTPServer;
        private System.Windows.Forms.TextBox txtHttpPort;
        private System.Windows.Forms.TextBox txtPassword;
        private System.Windows.Forms.CheckBox chkAuth;
        private System.Windows.Forms.TextBox txtUser;
        private System.Windows.Forms.TextBox txtSocksProxy;
        private System.Windows.Forms.TextBox txtSocksPort;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.ComboBox cmbTcpSetup;
        private System.Windows.Forms.ComboBox cmbHTTPSetup;
        private AxSHDocVw.AxWebBrowser FSkinWebBrowser=new AxSHDocVw.AxWebBrowser();
        private System.Windows.Forms.Button btnOk;
        private System.ComponentModel.Container components = null;

		public frmProxyConfiguration()
		{
			// The controls must exist before LoadFromXml below writes into them.
			InitializeComponent();
            //
            // HTML Skin Web Browser
            //
            FSkinWebBrowser.Parent = this; 
            FSkinWebBrowser.BeginInit();
            // Dock Fill makes the browser cover the whole client area, so the size set here only
            // matters until docking applies.
            FSkinWebBrowser.Size = new System.Drawing.Size(this.Width , this.Height);
            FSkinWebBrowser.Dock = System.Windows.Forms.DockStyle.Fill ;
            FSkinWebBrowser.EndInit();
            FSkinWebBrowser.RegisterAsBrowser = true;
            FSkinWebBrowser.RegisterAsDropTarget = false;
            FSkinWebBrowser.Silent = false;
            

            object URLFlags = null;
            String HtmlFilesLocation = System.Windows.Forms.Application.StartupPath.Trim() ;
            // The configured value is appended straight to StartupPath, which has no trailing
            // separator, so the value has to begin with one.
            Uri h = new Uri(HtmlFilesLocation + System.Configuration.ConfigurationSettings.AppSettings.Get("ProxyWindow") , true);
            

            // Loading a blank page first creates a document object that the UI handler can be
            // attached to before the real skin page loads.
            FSkinWebBrowser.Navigate("about:blank", ref URLFlags ,ref URLFlags ,ref URLFlags ,ref URLFlags );
            
            MsHtmHstInterop.ICustomDoc Doc = (MsHtmHstInterop.ICustomDoc)FSkinWebBrowser.Document;
            Doc.SetUIHandler(this);
            // LocalPath turns the file URI back into a plain file system path for the browser.
            FSkinWebBrowser.Navigate(h.LocalPath  , ref URLFlags ,ref URLFlags ,ref URLFlags ,ref URLFlags );

            // Runs once here and again from the Load event.
            LoadFromXml();
		}
        
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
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
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmProxyConfiguration));
            this.btnOk = new System.Windows.Forms.Button();
            this.cmbTcpSetup = new System.Windows.Forms.ComboBox();
            this.txtHTTPServer = new System.Windows.Forms.TextBox();
            this.txtHttpPort = new System.Windows.Forms.TextBox();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.chkAuth = new System.Windows.Forms.CheckBox();
            this.cmbHTTPSetup = new System.Windows.Forms.ComboBox();
            this.txtUser = new System.Windows.Forms.TextBox();
            this.txtSocksProxy = new System.Windows.Forms.TextBox();
            this.txtSocksPort = new System.Windows.Forms.TextBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.BackColor = System.Drawing.Color.Transparent;
            this.btnOk.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnOk.BackgroundImage")));
            this.btnOk.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnOk.Location = new System.Drawing.Point(310, 342);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 21);
            this.btnOk.TabIndex = 19;
            this.btnOk.Text = "&Ok";
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // cmbTcpSetup
            // 
            this.cmbTcpSetup.BackColor = System.Drawing.Color.AliceBlue;
            this.cmbTcpSetup.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTcpSetup.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.cmbTcpSetup.Items.AddRange(new object[] {
                                                             "Direct connection ( No proxy server) ",
                                                             "Connect through Socks 4 proxy server",
                                                             "Connect through Socks 5 proxy server"});
            this.cmbTcpSetup.Location = new System.Drawing.Point(145, 209);
            this.cmbTcpSetup.Name = "cmbTcpSetup";
            this.cmbTcpSetup.Size = new System.Drawing.Size(296, 21);
            this.cmbTcpSetup.TabIndex = 23;
            this.cmbTcpSetup.SelectedIndexChanged += new System.EventHandler(this.cmbTcpSetup_SelectedIndexChanged);
            // 
            // txtHTTPServer
            // 
            this.txtHTTPServer.BackColor = System.Drawing.Color.AliceBlue;
            this.txtHTTPServer.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.txtHTTPServer.Location = new System.Drawing.Point(144, 150);
            this.txtHTTPServer.Name = "txtHTTPServer";
            this.txtHTTPServer.Size = new System.Drawing.Size(192, 20);
            this.txtHTTPServer.TabIndex = 22;
            this.txtHTTPServer.Text = "";
            // 
            // txtHttpPort
            // 
            this.txtHttpPort.BackColor = System.Drawing.Color.AliceBlue;
            this.txtHttpPort.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.txtHttpPort.Location = new System.Drawing.Point(384, 150);
            this.txtHttpPort.Name = "txtHttpPort";
            this.txtHttpPort.Size = new System.Drawing.Size(56, 20);
            this.txtHttpPort.TabIndex = 21;
            this.txtHttpPort.Text = "";
            // 
            // txtPassword
            // 
            this.txtPassword.BackColor = System.Drawing.Color.AliceBlue;
            this.txtPassword.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.txtPassword.Location = new System.Drawing.Point(360, 299);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(80, 20);
            this.txtPassword.TabIndex = 30;
            this.txtPassword.Text = "";
            // 
            // chkAuth
            // 
            this.chkAuth.BackColor = System.Drawing.Color.AliceBlue;
            this.chkAuth.Font = new System.Drawing.Font("Arial Unicode MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.chkAuth.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.chkAuth.Location = new System.Drawing.Point(144, 267);
            this.chkAuth.Name = "chkAuth";
            this.chkAuth.Size = new System.Drawing.Size(11, 11);
            this.chkAuth.TabIndex = 32;
            this.chkAuth.CheckedChanged += new System.EventHandler(this.chkAuth_CheckedChanged);
            // 
            // cmbHTTPSetup
            // 
            this.cmbHTTPSetup.BackColor = System.Drawing.Color.AliceBlue;
            this.cmbHTTPSetup.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbHTTPSetup.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.cmbHTTPSetup.Items.AddRange(new object[] {
                                                              "Direct connection ( No proxy server required )",
                                                              "HTTP / HTTPS Proxy server "});
            this.cmbHTTPSetup.Location = new System.Drawing.Point(143, 122);
            this.cmbHTTPSetup.Name = "cmbHTTPSetup";
            this.cmbHTTPSetup.Size = new System.Drawing.Size(296, 21);
            this.cmbHTTPSetup.TabIndex = 31;
            this.cmbHTTPSetup.SelectedIndexChanged += new System.EventHandler(this.cmbHTTPSetup_SelectedIndexChanged);
            // 
            // txtUser
            // 
            this.txtUser.BackColor = System.Drawing.Color.AliceBlue;
            this.txtUser.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.txtUser.Location = new System.Drawing.Point(208, 299);
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new System.Drawing.Size(80, 20);
            this.txtUser.TabIndex = 29;
            this.txtUser.Text = "";
            // 
            // txtSocksProxy
            // 
            this.txtSocksProxy.BackColor = System.Drawing.Color.AliceBlue;
            this.txtSocksProxy.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.txtSocksProxy.Location = new System.Drawing.Point(144, 235);
            this.txtSocksProxy.Name = "txtSocksProxy";
            this.txtSocksProxy.Size = new System.Drawing.Size(192, 20);
            this.txtSocksProxy.TabIndex = 28;
            this.txtSocksProxy.Text = "";
            // 
            // txtSocksPort
            // 
            this.txtSocksPort.BackColor = System.Drawing.Color.AliceBlue;
            this.txtSocksPort.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.txtSocksPort.Location = new System.Drawing.Point(384, 235);
            this.txtSocksPort.Name = "txtSocksPort";
            this.txtSocksPort.Size = new System.Drawing.Size(56, 20);
            this.txtSocksPort.TabIndex = 27;
            this.txtSocksPort.Text = "";
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.Transparent;
            this.btnCancel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnCancel.BackgroundImage")));
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.btnCancel.Location = new System.Drawing.Point(386, 342);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 21);
            this.btnCancel.TabIndex = 33;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // frmProxyConfiguration
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(468, 370);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.txtUser);
            this.Controls.Add(this.txtSocksProxy);
            this.Controls.Add(this.txtSocksPort);
            this.Controls.Add(this.txtHTTPServer);
            this.Controls.Add(this.txtHttpPort);
            this.Controls.Add(this.chkAuth);
            this.Controls.Add(this.cmbHTTPSetup);
            this.Controls.Add(this.cmbTcpSetup);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "frmProxyConfiguration";
            this.Text = "Proxy Setup";
            this.Load += new System.EventHandler(this.frmProxyConfiguration_Load);
            this.ResumeLayout(false);

        }
		#endregion

          /// <summary>
          /// Reloads the saved settings when the form is first shown. Any edits made between
          /// construction and showing the form are overwritten if the file exists.
          /// </summary>
          private void frmProxyConfiguration_Load(object sender, System.EventArgs e)
          {
              LoadFromXml();
          }

          /// <summary>
          /// Returning null leaves the browser's drag-and-drop data object unchanged.
          /// </summary>
          void MsHtmHstInterop.IDocHostUIHandler.FilterDataObject(MsHtmHstInterop.IDataObject pDO, out MsHtmHstInterop.IDataObject ppDORet)
          {
              ppDORet=null;
          }

          void MsHtmHstInterop.IDocHostUIHandler.GetDropTarget(MsHtmHstInterop.IDropTarget pDropTarget, out MsHtmHstInterop.IDropTarget ppDropTarget)
          {
              ppDropTarget = null;
          }

          /// <summary>
          /// Null gives scripts on the skin page no external object to call.
          /// </summary>
          void MsHtmHstInterop.IDocHostUIHandler.GetExternal(out System.Object ppDispatch)
          {
              ppDispatch = null;
          }

          /// <summary>
          /// Adds the flags that remove the scroll bars and the 3D border from the skin page, while
          /// keeping the flags the browser already set.
          /// </summary>
          void MsHtmHstInterop.IDocHostUIHandler.GetHostInfo(ref MsHtmHstInterop._DOCHOSTUIINFO pInfo)
          {
              pInfo.dwFlags = pInfo.dwFlags |
                  (uint)MsHtmHstInterop._DOCHOSTUIFLAG.DOCHOSTUIFLAG_SCROLL_NO | 
                  (uint)MsHtmHstInterop._DOCHOSTUIFLAG.DOCHOSTUIFLAG_NO3DBORDER;

          }

          void MsHtmHstInterop.IDocHostUIHandler.GetOptionKeyPath(out string pchKey, uint dw)
          {
              pchKey = null;
          }

          /// <summary>
          /// These handlers do nothing, so the browser keeps its default behaviour for these
          /// events.
          /// </summary>
          void MsHtmHstInterop.IDocHostUIHandler.EnableModeless(int fEnable)
          {
          }

          void MsHtmHstInterop.IDocHostUIHandler.HideUI()
          {
          }

          void MsHtmHstInterop.IDocHostUIHandler.OnDocWindowActivate(int fActivate)
          {
          }

          void MsHtmHstInterop.IDocHostUIHandler.OnFrameWindowActivate(int fActivate)
          {
          }

          void MsHtmHstInterop.IDocHostUIHandler.ResizeBorder(ref MsHtmHstInterop.tagRECT prcBorder, MsHtmHstInterop.IOleInPlaceUIWindow pUIWindow, int fRameWindow)
          {
          }

          void MsHtmHstInterop.IDocHostUIHandler.ShowContextMenu(uint dwID, ref MsHtmHstInterop.tagPOINT ppt, object pcmdtReserved, object pdispReserved)
          {
          }

          void MsHtmHstInterop.IDocHostUIHandler.ShowUI(uint dwID, MsHtmHstInterop.IOleInPlaceActiveObject pActiveObject, MsHtmHstInterop.IOleCommandTarget pCommandTarget, MsHtmHstInterop.IOleInPlaceFrame pFrame, MsHtmHstInterop.IOleInPlaceUIWindow pDoc)
          {
          }

          void MsHtmHstInterop.IDocHostUIHandler.TranslateAccelerator(ref MsHtmHstInterop.tagMSG lpmsg, ref System.Guid pguidCmdGroup, uint nCmdID)
          {	
          }

          void MsHtmHstInterop.IDocHostUIHandler.TranslateUrl(uint dwTranslate, ref ushort pchURLIn, IntPtr ppchURLOut)
          {
          }

          void MsHtmHstInterop.IDocHostUIHandler.UpdateUI()
          {
          }

          /// <summary>
          /// Index 0 means a direct connection. Any other index enables the SOCKS server, port and
          /// authentication fields.
          /// </summary>
          private void cmbTcpSetup_SelectedIndexChanged(object sender, System.EventArgs e)
          {
              //direct connection
              if (cmbTcpSetup.SelectedIndex ==0 )
              {
                txtSocksProxy.Enabled = false;
                txtSocksPort.Enabled=false;
                chkAuth.Enabled =false;
              }
              else 
              {
                  chkAuth.Enabled =true;
                  txtSocksPort.Enabled=true;
                  txtSocksProxy.Enabled=true;
              }
              // The user and password boxes depend on chkAuth.Enabled, which may have just
              // changed, so their state is worked out again.
              chkAuth_CheckedChanged(null , null);                           
          }

          private void chkAuth_CheckedChanged(object sender, System.EventArgs e)
          {
              // Both conditions are needed. A checked box that was disabled by choosing a direct
              // connection still keeps the credentials disabled.
              if (chkAuth.Checked && chkAuth.Enabled)
              {
                  txtUser.Enabled = true ;
                  txtPassword.Enabled = true ;
              }
              else 
              {
                  txtUser.Enabled = false ;
                  txtPassword.Enabled = false ;
              }
          }

          /// <summary>
          /// Index 0 means a direct connection, which disables the HTTP server and port.
          /// </summary>
          private void cmbHTTPSetup_SelectedIndexChanged(object sender, System.EventArgs e)
          {
              //direct connection
              if (cmbHTTPSetup.SelectedIndex ==0 )
              {
                  txtHttpPort.Enabled =false;
                  txtHTTPServer.Enabled= false;
              }
              else 
              {
                  txtHttpPort.Enabled =true;
                  txtHTTPServer.Enabled= true;                  
              }
              // Updates the credential boxes again after the connection choice changes.
              chkAuth_CheckedChanged(null , null);                                 
          }

          /// <summary>
          /// Replaces the whole file with a new snapshot of the controls. Errors are logged and
          /// shown to the user, but btnOk_Click still hides the dialog afterwards.
          /// </summary>
          private void SaveToXml()
          {
              try
              {
                  ProxyData pdd=new frmProxyConfiguration.ProxyData(txtSocksProxy , txtSocksPort , txtUser, txtPassword , txtHttpPort , txtHTTPServer , chkAuth , cmbTcpSetup , cmbHTTPSetup);
                  Stream str = File.Create(PROXY_SETUP_FILENAME);                  
                  SoapFormatter s = new SoapFormatter();                
                  s.Serialize(str , pdd);
                  str.Close();
              }
              catch(Exception x)
              {
                  Console.Out.WriteLine("frmProxyConfiguration.cs {private void SaveToXml()} " + "With message :" + x.Message);
                  MessageBox.Show("The proxy setup could not be saved: " + x.Message, "Proxy Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
              }


          }

	  /// <summary>
	  /// Does nothing when no file exists. Any read, type or decryption error is only logged, and
	  /// the controls keep whatever values they already had.
	  /// </summary>
	  private void LoadFromXml()
          {

            try
            {
                if (File.Exists(PROXY_SETUP_FILENAME)==true)
                { 
                   using (FileStream stream = new FileStream(PROXY_SETUP_FILENAME,FileMode.Open))
                   {
                       SoapFormatter q=new SoapFormatter();
                       // The binder must be set before Deserialize so that it checks every type
                       // named in the file.
                       q.Binder = new ProxyDataBinder();
                       ProxyData pdd=(ProxyData) (q.Deserialize(stream));
                       pdd.recoverData(txtSocksProxy , txtSocksPort ,	txtUser , txtPassword , txtHttpPort , txtHTTPServer, chkAuth , cmbTcpSetup , cmbHTTPSetup); 
                   }
                }
            }
            catch(Exception x)
            {
                Console.Out.WriteLine("frmProxyConfiguration.cs {private void LoadFromXml()} " + "With message :" + x.Message);
            }                  

          }


          /// <summary>
          /// Reloading discards unsaved edits. If no file was ever saved, the edits stay in the
          /// controls.
          /// </summary>
          private void btnCancel_Click(object sender, System.EventArgs e)
          {
              LoadFromXml();
              Hide();
          }

          private void btnOk_Click(object sender, System.EventArgs e)
          {
              SaveToXml();
              // The dialog is hidden rather than closed, so its controls keep their values for
              // later calls to getProxyDetails.
              Hide();
              return ;
          }

          /// <summary>
          /// Reads the live control values, not the saved file. User name and password are passed
          /// even when authentication is not checked.
          /// </summary>
          public ProxyConnection getProxyDetails()
          {

            try
            {
                SocksProxyType StsProxyType = SocksProxyType.none ;
                // Maps index 0, 1 and 2 to none, socks4 and socks5. An index of -1 keeps none.
                if (cmbTcpSetup.SelectedIndex ==0)
                {
                    StsProxyType = SocksProxyType.none;
                }
                else if (cmbTcpSetup.SelectedIndex ==1)
                {
                    StsProxyType = SocksProxyType.socks4;
                }
                else if (cmbTcpSetup.SelectedIndex ==2)
                {
                    StsProxyType = SocksProxyType.socks5 ;
                }

                if (cmbHTTPSetup.SelectedIndex==0)
                {
                    // This also writes into the visible text boxes, so the HTTP fields on the form
                    // are cleared as a side effect.
                    txtHttpPort.Text = "0" ;
                    txtHTTPServer.Text="";
                }
                
                int iHttpPort =0 ;
                int iSocketsProxyPort = 0; 
                {
                    try
                    {
                        // A blank, non-numeric or too-large port leaves 0. For example, " 1080 "
                        // gives 1080, while "80a" or "99999999999" throw, are caught and give 0.
                        if (txtSocksPort.Text.Trim() != "")
                        {
                            iSocketsProxyPort = Int32.Parse(txtSocksPort.Text.Trim());
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        if (txtHttpPort.Text.Trim() != "")
                        {

                            iHttpPort = Int32.Parse(txtHttpPort.Text.Trim());
                        }
                    }
                    catch{}
                }
                return new ProxyConnection(txtSocksProxy.Text , iSocketsProxyPort , StsProxyType , txtHTTPServer.Text , iHttpPort , txtUser.Text , txtPassword.Text);
            }
            catch(Exception x)
            {
                 Console.Out.WriteLine("frmProxyConfiguration.cs {public ProxyConnection getProxyDetails()} " + "With message :" + x.Message);
                // Returns a ProxyConnection built with its parameterless constructor if anything
                // above fails.
                return new ProxyConnection();
            }

          }
	

    }
}
