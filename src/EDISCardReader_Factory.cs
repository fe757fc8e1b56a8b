/*
 * Names the XML file, element and attributes the factory reads, and the separator joining
 * namespace and type name.
 */
using System;

namespace EDISCardReaders
{
    public static class EDISCardReader_Factory
    {
        public const String CARD_READER_FILE = "CardReaders.xml";
        public const String ATTRIB_NAME = "name";
        public const String ATTRIB_PRIORITY = "priority";
        public const String XMLDOC_DESCENDANT = "cardreader";
        public const String DOT = ".";
    }
}
