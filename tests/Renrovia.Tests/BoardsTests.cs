/*
 * Tests what Boards.SubmitClear sends by putting a recording backend into the static
 * Boards.Backend and setting it back to null in a finally, so no later test inherits it. The
 * expected values show how a clear is packed. The save id's dots turn into underscores under a
 * renrovia_ prefix. The score is doves × 10000 plus notes. The details array is notes, the fourth
 * argument, and the flag as 1 or 0. Custom ids and null ids send nothing.
 */
using System.Collections.Generic;
using Renrovia;
using Xunit;

namespace Renrovia.Tests
{
    public class BoardsTests
    {
        sealed class RecordingBoards : IBoardBackend
        {
            /// <summary>
            /// Keeps each submission in call order, with its details array as given, so the asserts
            /// can index by position.
            /// </summary>
            public readonly List<(string board, int score, int[] details)> Sent = new List<(string, int, int[])>();
            public void Submit(string board, int score, int[] details) { Sent.Add((board, score, details)); }
        }

        [Fact]
        public void SubmitClear_SendsDovesThenNotesToTheLevelsBoard()
        {
            var backend = new RecordingBoards();
            Boards.Backend = backend;
            try
            {
                Boards.SubmitClear("island.cove.lighthouse", 3, 812, 900, true);
                Boards.SubmitClear("bitrush", 1, 40, 312, false);
            }
            finally { Boards.Backend = null; }

            Assert.Equal(2, backend.Sent.Count);
            Assert.Equal("renrovia_island_cove_lighthouse", backend.Sent[0].board);
            // 3 doves and 812 notes: 3 × 10000 + 812 = 30812.
            Assert.Equal(30812, backend.Sent[0].score);
            Assert.Equal(new[] { 812, 900, 1 }, backend.Sent[0].details);
            Assert.Equal("renrovia_bitrush", backend.Sent[1].board);
            // 1 dove and 40 notes: 10000 + 40 = 10040, and false in the flag slot becomes 0.
            Assert.Equal(10040, backend.Sent[1].score);
            Assert.Equal(new[] { 40, 312, 0 }, backend.Sent[1].details);
        }

        [Theory]
        [InlineData("custom.3f2a")]
        [InlineData(null)]
        public void SubmitClear_SkipsCustomSongsAndEmptyIds(string saveId)
        {
            var backend = new RecordingBoards();
            Boards.Backend = backend;
            try { Boards.SubmitClear(saveId, 2, 100, 200, true); }
            finally { Boards.Backend = null; }
            Assert.Empty(backend.Sent);
        }
    }
}
