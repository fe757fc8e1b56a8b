/*
 * Holds category and subcategory codes with their descriptions, plus a UofM text.
 */
namespace EDISDataDefinitions
{
    public class CatSubcat
    {
        public string Cat { get; set; }
        public string SubCat { get; set; }
        public string CatDesc { get; set; }
        public string SubCatDesc { get; set; }
        public string UofM { get; set; }
    }
}
