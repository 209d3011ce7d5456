/*
 * Checks DomainCatalog: display names looked up by id after trimming and ignoring case, and the
 * certification code each of two Domain values maps to.
 */
using MileLix.Contracts;
using MileLix.Contracts.Enums;
using Xunit;

namespace MileLix.Tests.Contracts
{
    public class DomainCatalogTests
    {
        /// <summary>
        /// An id that matches nothing comes back as given, and null gives "Unknown".
        /// </summary>
        [Theory]
        [InlineData("  managecharts ", "Manage Charts")]
        [InlineData("NoSuchDomain", "NoSuchDomain")]
        [InlineData(null, "Unknown")]
        public void DisplayName_LooksUpTrimmedIdIgnoringCase(string id, string expected)
        {
            Assert.Equal(expected, DomainCatalog.DisplayName(id));
        }

        [Fact]
        public void Certification_SplitsExpertFromAssociateDomains()
        {
            Assert.Equal("MO-211", DomainCatalog.Certification(Domain.ManageWorkbookOptions));
            Assert.Equal("MO-210", DomainCatalog.Certification(Domain.ManageWorksheetsAndWorkbooks));
        }
    }
}
