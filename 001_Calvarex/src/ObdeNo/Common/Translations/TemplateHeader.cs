namespace Calvarex.ObdeNo.Common.Translations
{
	/// <summary>
	/// This is a very plain bones object which contains the name and id of a template object
	/// </summary>
	public class TemplateHeader
	{
		public int? Id { get; set; }
		public string Name { get; set; }

		public int OrganizationId { get; set; }

		/// <summary>
		/// Holds the revision number of CurrentRevision.
		/// </summary>
		public int CurrentRevisionNumber { get; set; }
		public TemplateRevision CurrentRevision { get; set; }
	}
}
