/*
 * Tree node that carries its user: the display name becomes the node text and the email address
 * the Tag.
 */
using System;
using System.Windows.Forms;
using MsnClient.NotificationServer;

namespace MsnClient.Controls
{
	/// <summary>
	/// Summary description for MsnTreeNode.
	/// </summary>
	public class MsnTreeNode : TreeNode
	{
		MsnUser FCurrentUser;

		public MsnUser User
		{
			get
			{
				return FCurrentUser;
			}
			set
			{
				FCurrentUser = value;
			}
		}

		public override string ToString()
		{
			return "" + (new Random(10)).Next();

		}
		public MsnTreeNode(MsnUser CurrentUser, int CurrImageIndex):base(CurrentUser.DisplayName_F)
		{
			FCurrentUser = CurrentUser;
			// The same index is used for both states so the icon does not change when the node is
			// selected.
			this.ImageIndex = CurrImageIndex;
			this.SelectedImageIndex = CurrImageIndex;
		
			this.Tag = CurrentUser.EmailAddress_N;
		}
	}
}
