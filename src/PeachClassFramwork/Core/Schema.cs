using PeachEntityFramework.ContextGenerator.Core;
using Peach.Entity.Framework.Core.Core;

namespace PeachClassFramwork.Core
{
	/// <summary>
	/// One table or view as read from the entity classes.
	/// </summary>
	public class Schema
	{
		public string TABLE_NAME { get; set; }
		public string TABLE_SCHEMA { get; set; }
		/// <summary>"BASE TABLE" or "VIEW".</summary>
		public string TABLE_TYPE { get; set; }
		public string CLASS_NAME { get; set; }
		/// <summary>A view's whole CREATE VIEW statement.</summary>
		public string Definition { get; set; }
		public List<SchemaField> Fields { get; set; }
		public List<SchemaLink> ChildrenLinks { get; set; }
		public List<SchemaIndex> Indexes { get; set; } = new List<SchemaIndex>();
		public List<SchemaTrigger> Triggers { get; set; }
	}
}
