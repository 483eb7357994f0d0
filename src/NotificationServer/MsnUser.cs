/*
 * Plain record of one contact's protocol fields, with two lookups that turn the three-letter
 * OnlineState code into a readable label or a numeric ID.
 */
namespace MsnClient.NotificationServer
{
	/// <summary>
	/// Summary description for MsnUser.
	/// </summary>
	public class MsnUser
	{
		public int Capabalities;
		public string EmailAddress_N;
		public string DisplayName_F;
		public string[] IncludedLists = new string[0];
		/// <summary>
		/// New users count as offline until a state code is set.
		/// </summary>
		public string OnlineState = "FLN"; // assume that they are offline
		public string UserGUID_C;
		public string ClientID;
		public string MSNObject;


		public string getOnlineState()
		{
			switch(OnlineState)
			{
				case "FLN":
					return "Offline";
				case "NLN":
					return "Online";
				case "BSY":
					return "Busy";
				case "AWY":
					return "Away";
				case "BRB":
					return "Be-right-back";
				case "HDN":
					return "Hidden";
					
				case "IDL":
					return "Idle";
				case "PHN":
					return "On-the-phone";
				case "LUN":
					return "Out-For-Lunch";
				default:
					return "No idia";
				
			}
		}
		/// <summary>
		/// Unlisted codes fall to 2, including AWY and LUN; FLN gives 8 and NLN gives 1.
		/// </summary>
		public int getOnlineID()
		{
			switch(OnlineState)
			{
				case "FLN":
					return 8;
				case "NLN":
					return 1;
				case "BSY":
					return 3;
				case "BRB":
					return 6;
				case "HDN":
					return 7;
					
				case "IDL":
					return 4;
				case "PHN":
					return 5;
				default:
					return 2;
				
			}
		}
		
	}
}
