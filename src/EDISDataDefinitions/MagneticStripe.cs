/*
 * Holds one track of a magnetic stripe: its number and its data.
 */
namespace EDISDataDefinitions
{
    public class MagneticStripe
    {
        public int TrackNumber { get; set; }
        public string TrackData { get; set; }
    }
}
