/*
 * Regions that CDNConfiguration entries are tagged with; Unknown, value 0, is the default.
 */
namespace IxvaZo.Localization
{
    public enum ERegion
    {
        Unknown,
        Africa,
        Americas,
        Asia,
        Europe,
        Oceania,
    }
}
