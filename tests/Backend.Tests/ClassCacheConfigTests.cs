/*
 * Feeds ClassCacheConfigHandler XML sections built in memory and checks the ClassCacheConfig it
 * returns. A class with no cached attribute, or one not listed at all, counts as cached. A view
 * without the attribute counts as not cached. A class or view without a name is refused. A config
 * built with a parent keeps the parent's classes in a new object.
 */
using System.Configuration;
using System.Xml;
using Torretra.MWS.Server.Data;
using Xunit;

namespace Backend.Tests
{
	public class ClassCacheConfigTests
	{
		private static XmlNode Section(string classes)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<ClassCache><Classes>" + classes + "</Classes></ClassCache>");
			return doc.DocumentElement;
		}

		private static ClassCacheConfig Create(object parent, string classes)
		{
			// The configuration context argument is passed as null; only the parent object and the
			// section node are supplied.
			return (ClassCacheConfig)new ClassCacheConfigHandler().Create(parent, null, Section(classes));
		}

		[Fact]
		public void SectionGivesClassAndViewFlags()
		{
			ClassCacheConfig cfg = Create(null, "<Class name=\"Order\" cached=\"false\"><Views><View name=\"List\" cached=\"true\"/><View name=\"Card\"/></Views></Class><Class name=\"Item\"/>");

			Assert.False(cfg["Order"].Cached);
			Assert.True(cfg["Order"]["List"]);
			Assert.False(cfg["Order"]["Card"]);
			Assert.True(cfg["Item"].Cached);
			// "Unlisted" appears nowhere in the section, yet it still reports cached.
			Assert.True(cfg["Unlisted"].Cached);
		}

		[Fact]
		public void ClassOrViewWithoutNameIsRefused()
		{
			Assert.Throws<ConfigurationErrorsException>(() => Create(null, "<Class cached=\"true\"/>"));
			Assert.Throws<ConfigurationErrorsException>(() => Create(null, "<Class name=\"Order\"><Views><View cached=\"true\"/></Views></Class>"));
		}

		[Fact]
		public void ChildConfigKeepsParentClasses()
		{
			ClassCacheConfig parent = Create(null, "<Class name=\"Order\" cached=\"false\"/>");
			ClassCacheConfig child = Create(parent, "<Class name=\"Item\" cached=\"false\"/>");

			Assert.False(child["Order"].Cached);
			Assert.False(child["Item"].Cached);
			Assert.NotSame(parent, child);
		}
	}
}
