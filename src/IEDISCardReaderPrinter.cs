/*
 * Separate contract for readers that take category/subcategory lists and produce a receipt string.
 */
using System;
using System.Collections.Generic;
using EDISDataDefinitions;

namespace EDISCardReaders
{
    public interface IEDISCardReaderPrinter
    {
        Boolean SetCatSubCat(List<CatSubcat> catSubcats);
        String PrintReceipt();
    }
}
