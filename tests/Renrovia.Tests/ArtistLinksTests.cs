/*
 * Checks how ArtistLinks tells the credited artist apart and picks links for it. A name that
 * IsPelmevo accepts, in any case and spelled with Ø, gets the Pelmevo Spotify link and no
 * Instagram link. Any other name, and null, gets both Zaltavo links.
 */
using Renrovia;
using Xunit;

namespace Renrovia.Tests
{
    public class ArtistLinksTests
    {
        [Theory]
        [InlineData("pelmevø", true)]     // any case, and the Ø spelling
        [InlineData("Zaltavo", false)]
        [InlineData(null, false)]
        public void Links_FollowTheCreditedArtist(string artist, bool guest)
        {
            Assert.Equal(guest, ArtistLinks.IsPelmevo(artist));
            Assert.Equal(guest ? ArtistLinks.PelmevoSpotify : ArtistLinks.ZaltavoSpotify, ArtistLinks.SpotifyFor(artist));
            Assert.Equal(guest ? null : ArtistLinks.ZaltavoInstagram, ArtistLinks.InstagramFor(artist));
        }
    }
}
