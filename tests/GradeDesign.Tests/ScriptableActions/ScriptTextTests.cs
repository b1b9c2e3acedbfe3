/*
 * Round-trip checks on scripting helpers: an array item that contains a comma must survive
 * formatting and parsing, and the static IdHandler name lookup must follow a name that a second
 * object has taken over.
 */
using ScriptableActions;
using Xunit;

namespace GradeDesign.Tests.ScriptableActions
{
    public class ScriptTextTests
    {
        [Fact]
        public void ArrayItemWithACommaSurvivesFormatAndParse()
        {
            var text = ParameterDictionary.FormatArray(new[] { "1,5", "2" });

            Assert.Equal(new[] { "1,5", "2" }, ParameterDictionary.ParseArray(text));
        }

        [Fact]
        public void RenamingAnObjectWhoseNameWasTakenOverLeavesTheNewOwnerFindable()
        {
            var first = new IdHandler { Name = "Paddock 7" };
            var second = new IdHandler { Name = "Paddock 7" };

            // Renaming the first object must not remove the name entry, which now points at the
            // second object.
            first.Name = "Paddock 8";

            Assert.Same(second, IdHandler.GetObject("Paddock 7"));
        }
    }
}
