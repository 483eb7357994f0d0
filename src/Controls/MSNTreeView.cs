/*
 * User control that fills itself with a sorted, non-scrolling tree whose 16-pixel node icons come
 * from the image list stored in the control's resources, with a three-entry context menu and a
 * tooltip attached to the tree.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
namespace MsnClient.Controls
{
	/// <summary>
	/// Summary description for MsnTreeView.
	/// </summary>
	public class msnTreeView : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.TreeView trvMSNContactList;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem3;
		/// <summary>
		/// Container for the image list and tooltip, which are created with it; Dispose releases
		/// them through it.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public msnTreeView()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Components are released only on an explicit Dispose, not when called with false from
			// finalization.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(msnTreeView));
			this.trvMSNContactList = new System.Windows.Forms.TreeView();
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.SuspendLayout();
			// 
			// trvMSNContactList
			// 
			this.trvMSNContactList.AllowDrop = true;
			this.trvMSNContactList.ContextMenu = this.contextMenu1;
			this.trvMSNContactList.Cursor = System.Windows.Forms.Cursors.Hand;
			this.trvMSNContactList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.trvMSNContactList.Font = new System.Drawing.Font("Arial Unicode MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.trvMSNContactList.FullRowSelect = true;
			this.trvMSNContactList.HotTracking = true;
			this.trvMSNContactList.ImageList = this.imageList1;
			this.trvMSNContactList.Location = new System.Drawing.Point(0, 0);
			this.trvMSNContactList.Name = "trvMSNContactList";
			this.trvMSNContactList.Scrollable = false;
			this.trvMSNContactList.ShowLines = false;
			this.trvMSNContactList.ShowRootLines = false;
			this.trvMSNContactList.Size = new System.Drawing.Size(150, 150);
			this.trvMSNContactList.Sorted = true;
			this.trvMSNContactList.TabIndex = 0;
			this.toolTip1.SetToolTip(this.trvMSNContactList, "hello");
			this.trvMSNContactList.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.trvMSNContactList_AfterSelect);
			this.trvMSNContactList.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.trvMSNContactList_BeforeSelect);
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						  this.menuItem1,
																						  this.menuItem2,
																						  this.menuItem3});
			this.contextMenu1.Popup += new System.EventHandler(this.contextMenu1_Popup);
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.Text = "delete";
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 1;
			this.menuItem2.Text = "chat";
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 2;
			this.menuItem3.Text = "whatever";
			// 
			// imageList1
			// 
			this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// msnTreeView
			// 
			this.Controls.Add(this.trvMSNContactList);
			this.Name = "msnTreeView";
			this.Load += new System.EventHandler(this.msnTreeView_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void msnTreeView_Load(object sender, System.EventArgs e)
		{
		
		}

		private void trvMSNContactList_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
		
		}

		private void contextMenu1_Popup(object sender, System.EventArgs e)
		{
		}

		private void trvMSNContactList_BeforeSelect(object sender, System.Windows.Forms.TreeViewCancelEventArgs e)
		{

		}

	}
}
