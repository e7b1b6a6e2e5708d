using UnityEngine;

namespace Renrovia
{
    // Maps a song's artist credit to its profile links. The credit is matched
    // by name, and this is the one place the mapping lives.
    public static class ArtistLinks
    {
        public const string ZaltavoSpotify = "https://artist-one.example/spotify";
        public const string ZaltavoInstagram = "https://artist-one.example/instagram";
        public const string PelmevoSpotify = "https://artist-two.example/spotify";

        public static readonly Color SpotifyGreen = new Color(0.114f, 0.725f, 0.329f);
        public static readonly Color InstagramPink = new Color(0.95f, 0.55f, 0.85f);

        // Tolerates the Ø spelling of the name.
        public static bool IsPelmevo(string artist)
        {
            // Matching ignores case and maps Ø to O after upper-casing. Null or empty credits
            // never match.
            return !string.IsNullOrEmpty(artist)
                && artist.ToUpperInvariant().Replace("Ø", "O") == "PELMEVO";
        }

        // Spotify is the link every song offers; Instagram only for the default artist.
        public static string SpotifyFor(string artist)
        {
            // Any credit that does not match, including null, falls through to the Zaltavo link.
            return IsPelmevo(artist) ? PelmevoSpotify : ZaltavoSpotify;
        }

        public static string InstagramFor(string artist)
        {
            // A null return means no Instagram link, and Open ignores null.
            return IsPelmevo(artist) ? null : ZaltavoInstagram;
        }

        // The single door out — logged, because "link doesn't work" reports are
        // otherwise unfalsifiable.
        public static void Open(string url)
        {
            // Empty links are dropped before they are logged, so the log only shows attempts that
            // were actually made.
            if (string.IsNullOrEmpty(url)) return;
            Debug.Log("RENROVIA open link: " + url);
            Application.OpenURL(url);
        }
    }
}
