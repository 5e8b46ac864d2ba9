/*
 * Wraps a template with revision metadata; the metadata fields are marked NonSerialized, so
 * serializers that honour it, Json.NET included, write only Template.
 */
using System;

namespace Calvarex.ObdeNo.Common.Translations
{
	public class TemplateRevision
	{
		[NonSerialized]
		public int Revision;
		[NonSerialized]
		public string Username;
		[NonSerialized]
		public DateTime Updated;
		[NonSerialized]
		public string Comments;

		public TranslationTemplate Template { get; set; }

	}
}
