/*
 * Checks the text that the prolog helpers build: atom quotes its input and doubles quotes and
 * tildes, term joins arguments with commas, and lst wraps items in brackets.
 */
using System.Collections.Generic;
using executeLPA;
using Xunit;

namespace executeLPA.Tests
{
    public class PrologTests
    {
        [Fact]
        public void GoalTextIsBuiltFromQuotedAtomsTermsAndLists()
        {
            Assert.Equal("'it''s ~~5'", prolog.atom("it's ~5"));
            Assert.Equal("load_model('a', 1)", prolog.term("load_model", new List<string> { "'a'", "1" }));
            Assert.Equal("[x, y]", prolog.lst(new List<string> { "x", "y" }));
            Assert.Equal("[]", prolog.lst(new List<string>()));
        }
    }
}
