/*
 * Chooses a card reader implementation from an XML list. A lazily created single factory records
 * its own namespace. GetActiveCardReader then orders the listed names by ascending priority and
 * instantiates each as a type in that namespace by reflection. It stops at the first reader whose
 * terminal check succeeds or sets its out flag, and otherwise returns whatever the last loop pass
 * left in the field.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace EDISCardReaders
{
    public sealed class EDISCardReaderFactory
    {
        static String _nameSpace = String.Empty;
        static EDISCardReaderFactory _EDISCardReaderFactory = null;
        private IEDISCardReader _cardReader;

        private EDISCardReaderFactory() { }
        public static EDISCardReaderFactory GetEDISCardReaderFactory()
        {
            if (_EDISCardReaderFactory == null)
            {
                _EDISCardReaderFactory = new EDISCardReaderFactory();
                _nameSpace = _EDISCardReaderFactory.GetType().Namespace;
            }
            return _EDISCardReaderFactory;
        }
        public IEDISCardReader GetActiveCardReader()
        {

            XDocument readers = XDocument.Load(EDISCardReader_Factory.CARD_READER_FILE);
            var items = (from c in readers.Descendants(EDISCardReader_Factory.XMLDOC_DESCENDANT)
                         select new { name = c.Attribute(EDISCardReader_Factory.ATTRIB_NAME).Value, priority = (int)c.Attribute(EDISCardReader_Factory.ATTRIB_PRIORITY) }).ToList();
            foreach (var i in items.OrderBy(a => a.priority).Select(a => a.name))
            {
                try
                {
                    // An unknown type name yields a null Type, so creation throws and is caught.
                    _cardReader = (IEDISCardReader)Activator.CreateInstance(Type.GetType(_nameSpace + EDISCardReader_Factory.DOT + i));
                }
                catch (Exception)
                {
                    _cardReader = null;
                }
                bool dunzel = false;
                if (_cardReader != null && ((_cardReader.IsTerminalOperational(out dunzel)) || dunzel))
                {
                    break;
                }
            }
            return _cardReader;
        }      
    }
}
