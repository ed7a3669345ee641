namespace PeachClassFramwork.Core
{
	public class SchemaTrigger
	{
		public string Name { get; set; }
		/// <summary>A whole CREATE TRIGGER statement.</summary>
		public string Definition { get; set; }
	}
}
