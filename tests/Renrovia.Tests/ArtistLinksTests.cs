using Renrovia;
using Xunit;

namespace Renrovia.Tests
{
    public class ArtistLinksTests
    {
        [Theory]
        [InlineData("Pelmevo", true)]
        [InlineData("pelmevø", true)]     // the Ø spelling
        [InlineData("PELMEVØ", true)]
        [InlineData("Pelmevo ", false)]
        [InlineData("Zaltavo", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void Links_FollowTheCreditedArtist(string artist, bool guest)
        {
            Assert.Equal(guest, ArtistLinks.IsPelmevo(artist));
            Assert.Equal(guest ? ArtistLinks.PelmevoSpotify : ArtistLinks.ZaltavoSpotify, ArtistLinks.SpotifyFor(artist));
            Assert.Equal(guest ? null : ArtistLinks.ZaltavoInstagram, ArtistLinks.InstagramFor(artist));
        }
    }
}
