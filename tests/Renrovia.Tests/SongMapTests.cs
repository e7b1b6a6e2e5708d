/*
 * Checks SongMap's section lookup by bar. A bar before the first section maps to section 0, and a
 * bar past the last maps to the last. A bar equal to a section's end belongs to the next section.
 */
using System;
using Renrovia;
using Xunit;

namespace Renrovia.Tests
{
    public class SongMapTests
    {
        /// <summary>
        /// Consecutive bounds become sections, so (0, 8, 16, 24) gives three: [0,8), [8,16) and
        /// [16,24).
        /// </summary>
        static SongMap Sections(params int[] bounds)
        {
            var secs = new SectionData[bounds.Length - 1];
            for (int i = 0; i < secs.Length; i++)
                secs[i] = new SectionData { name = "S" + i, startBar = bounds[i], endBar = bounds[i + 1], style = "verse" };
            return new SongMap { bpm = 120, sections = secs };
        }

        [Theory]
        [InlineData(-3.0, 0)]    // pre-roll
        [InlineData(8.0, 1)]     // endBar is exclusive
        [InlineData(500.0, 2)]   // past the last section
        public void SectionIndexAtBar_FindsTheSectionAndClampsOutside(double bar, int expected)
        {
            SongMap map = Sections(0, 8, 16, 24);
            Assert.Equal(expected, map.SectionIndexAtBar(bar));
            Assert.Same(map.sections[expected], map.SectionAtBar(bar));
        }
    }
}
