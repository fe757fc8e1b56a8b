/*
 * Separate contract for reading magnetic stripe data as a list of records.
 */
using System.Collections.Generic;
using EDISDataDefinitions;

namespace EDISCardReaders
{
    public interface IEDISCardReaderMagneticStripe
    {
        List<MagneticStripe> ReadMagneticStripe();
    }
}
