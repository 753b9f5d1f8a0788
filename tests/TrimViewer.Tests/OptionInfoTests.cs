/*
 * Checks that DeepCopy makes a target that Equals reports equal to the source, and that changing
 * one int or string property afterwards makes them unequal.
 */
using Xunit;

namespace TrimViewer.Tests
{
    public class OptionInfoTests
    {
        [Fact]
        public void DeepCopy_GivesAnEqualObject_AndOneChangedPropertyMakesItUnequal()
        {
            OptionInfo shown = new OptionInfo();
            shown.FrameNum3 = 1234;
            shown.BgColorOtherTrim = "#FF112233";
            shown.TsMoveDir = "D:\\ts";
            shown.ThumbBufferNum = 5;

            OptionInfo copy = new OptionInfo();
            shown.DeepCopy(copy);
            Assert.True(shown.Equals(copy));

            copy.FrameNum3 = 1235;
            Assert.False(shown.Equals(copy));

            // Copies again first, so the string check starts from an equal pair and does not pass
            // just because FrameNum3 still differs.
            shown.DeepCopy(copy);
            copy.BgColorOtherTrim = "#FF112234";
            Assert.False(shown.Equals(copy));
        }
    }
}
