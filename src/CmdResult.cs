namespace Velledex.FoundationFieldbus
{
	/// <summary>
	/// Command Result class.  This class contains status of command result.
	/// </summary>
	public class CmdResult
	{
		/// <summary>
		/// status of the command.
		/// </summary>
		private bool bSuccess;

		/// <summary>
		/// Description of the command result.
		/// </summary>
		private string desc;

		/// <summary>
		/// Result of the command.
		/// </summary>
		/// <value>true or false.</value>
		public bool IsSuccess
		{
			get { return bSuccess;}
			// Only code in this assembly can mark a result as successful, while any caller may set
			// Description.
			internal set { bSuccess = value;}
		}

		/// <summary>
		/// Description of result.
		/// </summary>
		/// <value>Description of result.</value>
		public string Description
		{
			get { return desc;}
			set { desc = value;}
		}
	}
}
