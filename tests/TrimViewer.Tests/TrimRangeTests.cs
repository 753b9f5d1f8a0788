/*
 * Checks that setting IsChange sets Status to "*Change" or "" and raises PropertyChanged for
 * Status before IsChange.
 */
using System.Collections.Generic;
using Xunit;

namespace TrimViewer.Tests
{
    public class TrimRangeTests
    {
        [Fact]
        public void IsChange_SetsStatusAndRaisesStatusThenIsChange()
        {
            TrimRange range = new TrimRange();
            List<string> raised = new List<string>();
            range.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            range.IsChange = true;
            Assert.Equal("*Change", range.Status);
            range.IsChange = false;
            Assert.Equal("", range.Status);

            // Two sets give four events, each Status before IsChange.
            Assert.Equal(new[] { "Status", "IsChange", "Status", "IsChange" }, raised);
        }
    }
}
