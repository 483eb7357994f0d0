/*
 * Builds one fixed-height row for a contact: a status icon at the left, the display name, and the
 * state text in grey after it. The constructor lays all of these out from the given user's fields.
 * The owner then calls PositionControlAt to stack rows by a 1-based position, 19 pixels apart, and
 * can read that position back with GetPos.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using MsnClient.NotificationServer;

namespace MsnClient.Controls
{
	public class ItemPanel : Panel
	{
		/// <summary>
		/// Row pitch: PositionControlAt multiplies by this, so the rows touch without a gap.
		/// </summary>
		const int TOTAL_HEIGHT = 19;
		const int IMAGE_HEIGHT = 17;
		const int LABLE_TOP = 4;
		const int NAME_LABLE_TOP = 2;
		const int SPACING = 2;
		const int LABLE_LEFT = 10;

		PictureBox picStatusIcon;
		Label lblUserName;
		Label lblStatus;

		int fPosition;

		public ItemPanel(MsnUser CurrentUser): base()
		{
			BorderStyle = BorderStyle.None;
			this.Height = TOTAL_HEIGHT;

			picStatusIcon = new PictureBox();
			picStatusIcon.Parent = this;
			picStatusIcon.BorderStyle = BorderStyle.None;
			picStatusIcon.BackColor = Color.SlateBlue ;
			picStatusIcon.Top = 0;
			picStatusIcon.Left = LABLE_LEFT;
			picStatusIcon.Width = IMAGE_HEIGHT;
			picStatusIcon.Height = IMAGE_HEIGHT;
			// A picture named after the user's address wins over one named after the state code,
			// such as NLN.png. The paths are relative to the working directory, and if neither
			// file exists the icon keeps only its SlateBlue background.
			if(File.Exists("../../Resources/" + CurrentUser.EmailAddress_N + ".png"))
			{
				picStatusIcon.Image = Image.FromFile("../../Resources/" + CurrentUser.EmailAddress_N + ".png");
			}
			else
				if(File.Exists("../../Resources/" + CurrentUser.OnlineState  + ".png"))
			{
				picStatusIcon.Image = Image.FromFile("../../Resources/" + CurrentUser.OnlineState  + ".png");
			}
			picStatusIcon.SizeMode = PictureBoxSizeMode.StretchImage;


			lblUserName = new Label();
			lblUserName.Font = new Font("Arial unicode ms", 8);
			lblUserName.Top = NAME_LABLE_TOP;
			// The name starts at 31 pixels, which leaves the icon at 10 to 27 plus a small gap.
			lblUserName.Left = LABLE_LEFT * 3 + 1;
			lblUserName.Parent = this;
			lblUserName.ForeColor = Color.SlateBlue;			
			lblUserName.Text = CurrentUser.DisplayName_F;
			lblUserName.Click += new EventHandler(this.lblUserName_Click);
			lblUserName.DoubleClick += new EventHandler(this.lblUserName_DoubleClick);
			lblUserName.MouseEnter += new EventHandler(this.lblUserName_MouseEnter);
			lblUserName.MouseLeave += new EventHandler(this.lblUserName_MouseLeave);

			lblUserName.AutoSize = true;

			lblStatus = new Label();
			lblStatus.ForeColor = Color.Silver ;
			lblStatus.Top = LABLE_TOP;
			// This reads the name label's width after AutoSize was turned on, so the state text
			// follows the measured name; a 60-pixel name puts it at 91.
			lblStatus.Left = LABLE_LEFT * 3 + 1 + lblUserName.Width;
			lblStatus.Text = "(" + CurrentUser.getOnlineState() + ")";
			lblStatus.Parent = this;
			lblStatus.AutoSize = true;

			this.Width = LABLE_LEFT * 3 + 5 + lblUserName.Width + lblStatus.Width;

		}

		public void PositionControlAt(int Position, int ParentWidth)
		{
			fPosition = Position;

			// Top is (Position - 1) * 19, so position 1 sits at 0 and position 3 at 38; GetPos
			// returns 0 until this runs.
			this.Top = (Position - 1) * TOTAL_HEIGHT;

			this.Width = ParentWidth - 2;
			this.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
				| AnchorStyles.Right)));


		}
		private void lblUserName_Click(object sender, EventArgs e)
		{
			
		}

		private void lblUserName_DoubleClick(object sender, EventArgs e)
		{
			MessageBox.Show("hellp");
		}

		private void lblUserName_MouseEnter(object sender, EventArgs e)
		{
			lblUserName.ForeColor = Color.Navy; 
		}
  
		private void InitializeComponent()
		{
			this.Font = new System.Drawing.Font("Arial Unicode MS", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

		}

		private void lblUserName_MouseLeave(object sender, EventArgs e)
		{
			lblUserName.ForeColor = Color.SlateBlue; 
		}

		public int GetPos()
		{
			return fPosition;
		}

	}

}
