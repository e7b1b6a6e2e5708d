/*
 * Serializable shapes for the campaign data: a CampaignData holds an array of WorldData, each with
 * an id, display text, a scene, song id lists, boss and story fields, and flags.
 */
using System;

namespace Renrovia
{
    /// <summary>
    /// One in-game world as stored in the campaign data.
    /// </summary>
    [Serializable]
    public sealed class WorldData
    {
        public string id, name, scene, time, family;
        public string[] songs;
        public string[] hidden;
        public string boss, interlude;
        public string story, letter;
        public bool secret;
        public string genre, blurb;
        public bool calm;
        public string group;
        public string style;

    }

    [Serializable]
    public sealed class CampaignData
    {
        public WorldData[] worlds;
    }
}
