/*
 * Checks two parsing helpers. SetValuesSyntax.TryValidate accepts only "=" assignments whose
 * values are quoted text, numbers or "@" references, and reports the first bad line.
 * MessageConsumeHelper.ResolveTargetUserId works out a target user id from a message's child
 * object, falling back to the child's nested document.
 */
using Bpmn.Engine.Business.Manager.Utils;
using Bpmn.Engine.Essential.Message;
using Castle.Core.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Bpm.Tests
{
    public class SetValuesAndMessageTests
    {
        [Fact]
        public void SetValuesSyntax_accepts_assignments_and_refuses_other_operators_bare_words_and_empty_text()
        {
            // CRLF and LF line endings are both accepted, and success leaves the reason empty, not
            // null.
            Assert.True(SetValuesSyntax.TryValidate("title = 'B'\r\nowner.name = @customer.name\nqty = 4", out var reason));
            Assert.Equal(string.Empty, reason);

            // An unquoted word that is neither a number nor an "@" reference is refused.
            Assert.False(SetValuesSyntax.TryValidate("state = draft", out reason));
            Assert.Equal("Line 1: value 'draft' is not allowed.", reason);

            // Line numbers in the reason count from 1, and the first line that fails is the one
            // reported.
            Assert.False(SetValuesSyntax.TryValidate("a = 1\na += 1", out reason));
            Assert.Equal("Line 2: operator '+=' is not allowed (only '=').", reason);

            Assert.False(SetValuesSyntax.TryValidate("  ", out reason));
            Assert.Equal("Empty SetValues.", reason);
        }

        [Fact]
        public void ResolveTargetUserId_reads_child_then_document_in_every_form()
        {
            var parent = JObject.Parse("{ \"user_aid\": 7 }");
            // The parent document is registered under "fina_journal", which is the prefix that
            // "@fina_journal.*" references use.
            long? Resolve(string child) =>
                MessageConsumeHelper.ResolveTargetUserId("fina_journal", parent, JObject.Parse(child), NullLogger.Instance);

            Assert.Equal(5L, Resolve("{ \"targetUser_id\": 5 }"));
            Assert.Equal(6L, Resolve("{ \"targetUserId\": \"6\" }"));
            Assert.Equal(7L, Resolve("{ \"targetUser_id\": \"@fina_journal.user_aid\" }"));
            // A reference followed by arithmetic is evaluated: user_aid 7 + 1 gives 8.
            Assert.Equal(8L, Resolve("{ \"targetUser_id\": \"@fina_journal.user_aid + 1\" }"));
            // A reference with no known prefix is looked up in the child's own "document".
            Assert.Equal(8L, Resolve("{ \"targetUser_id\": \"@owner\", \"document\": { \"owner\": 8 } }"));
            // A zero id counts as unset, so the document's targetUserId of 9 is used.
            Assert.Equal(9L, Resolve("{ \"targetUser_id\": 0, \"document\": { \"targetUserId\": 9 } }"));
            // When no source gives a nonzero id, the result is null.
            Assert.Null(Resolve("{ \"targetUser_id\": 0 }"));
            Assert.Null(Resolve("{ \"document\": {} }"));
        }
    }
}
