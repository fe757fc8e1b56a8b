/*
 * Pairs a lookup key and number with English and Spanish message text.
 */
namespace EDISDataDefinitions
{
    public class CardMessage
    {
        public string Key { get; set; }
        public int ID { get; set; }
        public string EnglishMsg { get; set; }
        public string SpanishMsg { get; set; }
    }
}
