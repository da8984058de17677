/*
 * Checks that BiLookup answers the reverse question of which libraries declare a type, and gives
 * nothing for an unknown type.
 */
using System.Linq;
using Xunit;

namespace PrioritizeTypeDependency.Tests
{
    public class BiLookupTests
    {
        [Fact]
        public void FindsTheLibrariesThatDeclareAType()
        {
            var lookup = new BiLookup<string, TypeFqn>();
            lookup.AddMany("First", new[] { new TypeFqn("Ns.Shared", "Ns.Shared"), new TypeFqn("Ns.Own", "Ns.Own") });
            lookup.Add("Second", new TypeFqn("Ns.Shared", "Ns.Shared`1"));

            // The query matches both entries despite differing second names, so the test relies on
            // TypeFqn equality ignoring that argument.
            Assert.Equal(new[] { "First", "Second" }, lookup.GetBySecond(new TypeFqn("Ns.Shared", "other")).OrderBy(n => n));
            Assert.Single(lookup.GetAllSecondToFirst()[new TypeFqn("Ns.Own", "Ns.Own")], "First");
            Assert.Empty(lookup.GetBySecond(new TypeFqn("Ns.Nowhere", "Ns.Nowhere")));
        }
    }
}
